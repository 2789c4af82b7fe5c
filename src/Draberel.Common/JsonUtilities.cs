using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draberel.Common
{
    /// <summary>
    /// Populates an existing .NET instance with JSON data
    /// Much like JsonConvert.PopulateObject()
    /// </summary>
    public static class JsonUtilities
    {
        /// <summary>
        /// Populates an object an existing object instance with JSON data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target"></param>
        /// <param name="jsonSource"></param>
        /// <param name="options"></param>
        public static void PopulateObject<T>(T target, string jsonSource,
            JsonSerializerOptions options = null) where T : class
        {
            // Properties are looked up on T, not on the runtime type of target.
            PopulateObject(target, jsonSource, typeof(T), options);
        }

        /// <summary>
        /// Populates an object an existing object instance with JSON data
        /// </summary>
        /// <param name="target"></param>
        /// <param name="jsonSource"></param>
        /// <param name="type"></param>
        /// <param name="options"></param>
        public static void PopulateObject(object target, string jsonSource, Type type,
            JsonSerializerOptions options = null)
        {
            // The root must be a JSON object; EnumerateObject throws for arrays and scalars.
            var doc = JsonDocument.Parse(jsonSource);
            var obj = doc.RootElement;

            foreach (var prop in obj.EnumerateObject())
            {
                OverwriteProperty(target, prop, type, options);
            }
        }

        public static void OverwriteProperty<T>(T target, JsonProperty updatedProperty,
            JsonSerializerOptions options = null) where T : class
        {
            // Properties are looked up on T, not on the runtime type of target.
            OverwriteProperty(target, updatedProperty, typeof(T), options);
        }

        private static void OverwriteProperty(object target, JsonProperty updatedProperty, Type type,
            JsonSerializerOptions options = null)
        {
            // Matching is by exact, case-sensitive property name; JSON members with no matching
            // property are skipped.
            var propInfo = type.GetProperty(updatedProperty.Name);
            if (propInfo == null)
                return;

            object value;

            var propType = propInfo.PropertyType;
            // Value types and strings are replaced wholesale from the member's raw JSON.
            if (propType.IsValueType || propType == typeof(string))
            {
                value = JsonSerializer.Deserialize(updatedProperty.Value.GetRawText(), propType, options);
            }
            else
            {
                // Other reference types are filled in place by recursion, and that same instance
                // is written back afterwards. A null current value, or JSON that is no object
                // (null, an array), is deserialized whole instead.
                value = propInfo.GetValue(target);
                if (value == null || updatedProperty.Value.ValueKind != JsonValueKind.Object)
                    value = JsonSerializer.Deserialize(updatedProperty.Value.GetRawText(), propType, options);
                else
                    PopulateObject(value, updatedProperty.Value.GetRawText(), propType, options);
            }

            propInfo.SetValue(target, value);
        }
    }
}
