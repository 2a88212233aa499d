/*
 * Pairs a configuration property with its setting attribute, cached for reads.
 */
using System.Reflection;

namespace Skype.Azure.ConfigReader
{
    internal struct PropertyAttributePair
    {
        public PropertyInfo PropertyInfo;
        public ConfigurationSettingAttribute Attribute;
    }
}
