/*
 * Turns a setting string into a value of the requested type, dispatching on that type. Scalars are
 * optionally decrypted and go to PrimitiveTypeValueConverter. IList<T> and IDictionary<K,V> types
 * are read from JSON arrays and objects. Any other type is created with its parameterless
 * constructor and filled property by property from a JSON object. The collection and object
 * readers call ReadValue again for each element, so nesting works and decryption happens only at
 * scalar leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Skype.CallingApps.Logging;
using Newtonsoft.Json.Linq;

namespace Skype.Azure.ConfigReader
{
    internal class ConfigurationValueParser<TConfigurationType>
    {
        private readonly IDecryptor decryptor;
        private readonly PrimitiveTypeValueConverter<TConfigurationType> primitiveTypeValueConverter;

        public ConfigurationValueParser(IDecryptor decryptor)
        {
            this.decryptor = decryptor;
            this.primitiveTypeValueConverter = new PrimitiveTypeValueConverter<TConfigurationType>();
        }

        /// <summary>
        ///     Reads type name (JObject.type property), gets the corresponding type and then parses the remaining string into
        ///     expected object
        /// </summary>
        /// <param name="isEncrypted">If true then property setting holds encrypted value and decryptor was provided</param>
        /// <param name="property">Information about configuration object property</param>
        /// <param name="strValue">String value from configuration provider (e.g. app.ini)</param>
        /// <param name="typeOfValue">The type of the expected value</param>
        public object ReadValue(bool isEncrypted, PropertyInfo property, string strValue, Type typeOfValue)
        {
            if (TypeUtils.IsValidPrimitiveType(typeOfValue))
            {
                return this.ReadPrimitiveValue(isEncrypted, property, strValue, typeOfValue);
            }
            // Matches any closed type implementing IList<>, such as IList<int> or List<int>, but
            // the reader always builds a List<T> using the property type's first generic argument.
            if (TypeUtils.CheckTypeIsGeneric(typeOfValue, typeof(IList<>)))
            {
                var innerType = typeOfValue.GetGenericArguments()[0];
                return this.ReadList(isEncrypted, property, strValue, innerType);
            }
            if (TypeUtils.CheckTypeIsGeneric(typeOfValue, typeof(IDictionary<,>)))
            {
                var genericArguments = typeOfValue.GenericTypeArguments;
                var typeOfKey = genericArguments[0];
                var innerTypeArgument = genericArguments[1];
                return this.ReadDictionary(isEncrypted, property, strValue, typeOfKey, innerTypeArgument);
            }

            // Every type that is neither a supported scalar nor a list or dictionary is treated as
            // a JSON object.
            return this.ReadObject(isEncrypted, property, strValue, typeOfValue);
        }

        private object ReadPrimitiveValue(bool isEncrypted, PropertyInfo property,
            string strValue, Type typeOfValue)
        {
            // Null and empty strings skip decryption. Null later fails for every type except
            // string, and empty parses only as a string.
            if (isEncrypted
                && !string.IsNullOrEmpty(strValue))
            {
                strValue = this.decryptor.DecryptString(strValue);
            }

            // The filter below applies only to decrypted input. Other parse failures propagate
            // with the converter's original message.
            try
            {
                return this.primitiveTypeValueConverter.ConvertSettingValueToRightType(strValue, typeOfValue, property);
            }
            catch (BadConfigurationTypeException) when (isEncrypted && !string.IsNullOrEmpty(strValue))
            {
                // the decrypted value is a secret: keep it, and the parser's message that may hold it, out of the exception
                throw new BadConfigurationTypeException($"Failed to parse decrypted value for setting. It is not a valid {typeOfValue.FullName}");
            }
        }

        private object ReadList(bool isEncrypted, PropertyInfo property,
            string strValue, Type typeOfValue)
        {
            // Empty input yields an empty List<T> instead of failing.
            if (string.IsNullOrEmpty(strValue))
            {
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(typeOfValue));
            }

            // Each array element is turned back into text with ToString and parsed again as T.
            // Example: "[1,2]" for IList<int> yields the elements "1" and "2", giving a list
            // holding 1 and 2.
            var jTokens = JToken.Parse(strValue);
            var collection = jTokens.Select(token => this.ReadValue(isEncrypted, property, token.ToString(), typeOfValue));
            // Select is lazy, so elements are parsed while ToList enumerates them, and a bad
            // element throws from here.
            return TypeUtils.ToList(collection, typeOfValue);
        }

        private object ReadDictionary(bool isEncrypted, PropertyInfo property,
            string strValue, Type typeOfKey, Type typeOfInnerValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeOfKey, typeOfInnerValue));
            }

            // JSON keys are always strings and are parsed as TKey without decryption; only values
            // honour isEncrypted. Example: {"3":"a"} for IDictionary<int,string> maps 3 to "a".
            var jTokens = JObject.Parse(strValue);
            var collection = ((IEnumerable<KeyValuePair<string, JToken>>)jTokens).Select(token => new Tuple<object, object>(
                this.ReadValue(false, property, token.Key, typeOfKey),
                this.ReadValue(isEncrypted, property, token.Value.ToString(), typeOfInnerValue)));
            return TypeUtils.ToDictionary(collection, typeOfKey, typeOfInnerValue);
        }

        private object ReadObject(bool isEncrypted, PropertyInfo property,
            string strValue, Type typeOfObject)
        {
            // Needs a parameterless constructor. Empty input returns the object exactly as
            // constructed.
            var currentObject = Activator.CreateInstance(typeOfObject);
            if (!string.IsNullOrEmpty(strValue))
            {
                // Member names must match public properties case-sensitively. An unknown name
                // makes GetProperty return null, and the read fails.
                var collection = ((IEnumerable<KeyValuePair<string, JToken>>)JObject.Parse(strValue))
                    .Select(token => new { key = token.Key, value = this.ReadValue(isEncrypted, property, token.Value.ToString(), typeOfObject.GetProperty(token.Key).PropertyType) });
                // Enumerating the lazy query here parses and assigns one member at a time.
                foreach (var valueTuple in collection)
                {
                    typeOfObject.GetProperty(valueTuple.key).SetValue(currentObject, valueTuple.value);
                }
            }

            return currentObject;
        }
    }
}
