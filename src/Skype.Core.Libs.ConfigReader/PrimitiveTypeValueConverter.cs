/*
 * Converts one setting string into a supported scalar type by testing the destination type against
 * a fixed chain of checks. Each match hands a parser lambda to ParseValueType, which rejects null
 * and turns format, argument and overflow errors into BadConfigurationTypeException. A type
 * outside the chain is rejected with the property name in the message.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace Skype.Azure.ConfigReader
{
    internal class PrimitiveTypeValueConverter<TConfigurationType>
    {
        public object ConvertSettingValueToRightType(string stringValue, Type destinationType, PropertyInfo property)
        {
            // Strings are returned as they are, including null and empty, before ParseValueType's
            // null check can reject them.
            if (destinationType == typeof(string))
            {
                return stringValue;
            }
            else if (destinationType == typeof(int))
            {
                // int.Parse uses the current culture and NumberStyles.Integer, so "12" gives 12,
                // while "1,000" and "1e3" fail.
                return ParseValueType(stringValue, destinationType, s => int.Parse(s));
            }
            else if (destinationType == typeof(bool))
            {
                return ParseValueType(stringValue, destinationType, s => bool.Parse(s));
            }
            else if (destinationType == typeof(TimeSpan))
            {
                return ParseValueType(stringValue, destinationType, s => TimeSpan.Parse(s));
            }
            else if (destinationType == typeof(DateTime))
            {
                // Parsed with the current culture, so the same text can produce different values
                // on machines with different culture settings.
                return ParseValueType(stringValue, destinationType, s => DateTime.Parse(s));
            }
            else if (destinationType == typeof(uint))
            {
                return ParseValueType(stringValue, destinationType, s => uint.Parse(s));
            }
            else if (destinationType == typeof(long))
            {
                return ParseValueType(stringValue, destinationType, s => long.Parse(s));
            }
            else if (destinationType == typeof(ulong))
            {
                return ParseValueType(stringValue, destinationType, s => ulong.Parse(s));
            }
            else if (destinationType == typeof(short))
            {
                return ParseValueType(stringValue, destinationType, s => short.Parse(s));
            }
            else if (destinationType == typeof(ushort))
            {
                return ParseValueType(stringValue, destinationType, s => ushort.Parse(s));
            }
            else if (destinationType == typeof(Uri))
            {
                // Relative or malformed text throws UriFormatException, which derives from
                // FormatException and is therefore converted in ParseValueType.
                return ParseValueType(stringValue, destinationType, s => new Uri(s));
            }
            else if (destinationType == typeof(float))
            {
                // Uses the invariant culture with NumberStyles.Float, so "1.5" parses as 1.5 under
                // any machine culture, and thousands separators are rejected.
                return ParseValueType(stringValue, destinationType, s => Single.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            else if (destinationType == typeof(double))
            {
                return ParseValueType(stringValue, destinationType, s => Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            else if (destinationType.IsEnum)
            {
                // Enum.Parse is case-sensitive and also accepts numeric text, even for undefined
                // values, and comma-separated names. An unknown name raises ArgumentException,
                // which is converted below.
                return ParseValueType(stringValue, destinationType, s => Enum.Parse(destinationType, s));
            }

            // TypeUtils.IsValidPrimitiveType lists the same types as this chain, so a type added
            // there but not here ends up at this throw.
            throw new BadConfigurationTypeException($"Configuration setting property type is not supported. " +
                $"Property name: {property.Name}, property type: {destinationType}, configuration type: {typeof(TConfigurationType)}");
        }

        private object ParseValueType(string strValue, Type type, Func<string, object> parser)
        {
            // Null is rejected for every type except string, which returned earlier.
            if (strValue == null)
            {
                throw new BadConfigurationTypeException("Configuration setting can not be null");
            }

            try
            {
                return parser(strValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                throw new BadConfigurationTypeException($"Failed to parse value '{strValue}' for setting. It is not a valid {type.FullName}", ex);
            }
        }
    }
}
