/*
 * Defines the base type for logged objects and attributes that mark which of their public
 * properties get special handling. LogObjectProperty keeps a per-type cache, filled by reflection
 * on first use, that maps property names to their attribute, and ForEach and ForEachAsync walk
 * that map to call a caller's action for each marked property. LogObjectStreamProperty adds
 * content type, folder, extension and compression settings and builds a file name from a Guid and
 * a property name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Draberel.Common.Logging
{
    //keep in mind that all classes derived from LogObject must implement Clone() method otherwise exception will be thrown
    public class LogObject : ICloneable
    {
        //dictionary to remember stream file names
        Dictionary<string, string> streamInfo;
        /// <summary>
        /// Null until AddStreamInfo is first called, so readers must handle a null map.
        /// </summary>
        public IReadOnlyDictionary<string, string> StreamInfo => streamInfo;

        public string Message { set; get; }
        public Exception Exception { set; get; }

        public override string ToString()
        {
            return Message;
        }

        public void AddStreamInfo(string propertyName, string streamName)
        {
            if (streamInfo == null)
            {
                streamInfo = new Dictionary<string, string>();
            }
            // Dictionary.Add throws ArgumentException if the same property name is recorded twice.
            streamInfo.Add(propertyName, streamName);
        }

        /// <summary>
        /// Must be overridden by every subclass that is cloned; ICloneable.Clone calls this with
        /// false, so without an override cloning throws.
        /// </summary>
        public virtual LogObject Clone(bool withoutContent) => throw new Exception("Missing log object clone implementation");

        object ICloneable.Clone()
        {
            return Clone(false);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LogObjectProperty : Attribute
    {

        /// <summary>
        /// Shared across threads; a type with no marked properties is stored with a null value, so
        /// it is reflected over only once.
        /// </summary>
        static ConcurrentDictionary<Type, Dictionary<string, LogObjectProperty>> logObjectsAttributesCache = new ConcurrentDictionary<Type, Dictionary<string, LogObjectProperty>>();


        static Dictionary<string, LogObjectProperty> GetLogObjectPropertyAttributes(Type type)
        {
            Dictionary<string, LogObjectProperty> logObjectProperties = null;


            if (logObjectsAttributesCache.TryGetValue(type, out logObjectProperties))
                return logObjectProperties;



            // Get the public properties that are marked with the LogObjectPropertyAttribute type
            IEnumerable<PropertyInfo> properties = type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(LogObjectProperty)));
            if (properties != null && properties.Any())
            {

                logObjectProperties = new Dictionary<string, LogObjectProperty>();

                foreach (PropertyInfo property in properties)
                {
                    // IsDefined also matches the derived attributes, so the stored value is the
                    // LogObjectStreamProperty or LogObjectSnappedProperty instance when one of
                    // those is used.
                    logObjectProperties.Add(property.Name, property.GetCustomAttribute<LogObjectProperty>(true));
                }
            }

            // If two threads miss the cache together, both build a map and TryAdd keeps the first;
            // the other thread returns its own equal copy.
            logObjectsAttributesCache.TryAdd(type, logObjectProperties);

            return logObjectProperties;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ForEach(LogObject logObject, Action<string, LogObjectProperty> action)
        {
            // The runtime type is used, so properties declared on a subclass are found even
            // through a LogObject reference.
            Type type = logObject.GetType();
            Dictionary<string, LogObjectProperty> logObjectProperties = GetLogObjectPropertyAttributes(type);
            if (logObjectProperties != null && logObjectProperties.Count > 0)
            {
                foreach (var item in logObjectProperties)
                {
                    action(item.Key, item.Value);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static async Task ForEachAsync(LogObject logObject, Func<string, LogObjectProperty, Task> action)
        {
            Type type = logObject.GetType();
            Dictionary<string, LogObjectProperty> logObjectProperties = GetLogObjectPropertyAttributes(type);
            if (logObjectProperties != null && logObjectProperties.Count > 0)
            {
                foreach (var item in logObjectProperties)
                {
                    // Each action is awaited before the next starts, so they run one at a time.
                    await action(item.Key,item.Value);
                }
            }
        }
    }



    [AttributeUsage(AttributeTargets.Property)]
    //field used to mark content type which should be uploaded to Azure blob storage
    public class LogObjectStreamProperty : LogObjectProperty
    {
        public string ContentType { set; get; }

        public string Extension { set; get; }
        public string FolderName { set; get; }



        /// <summary>
        /// apply content gzip compression
        /// </summary>
        public bool Compress { set; get; }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string GetNormalizedExtension()
        {
            var extension = Extension;
            // Example: Extension "json" gives ".json", ".json" stays as is, and with Compress set
            // either becomes ".json.gz"; an empty or null Extension with Compress gives ".gz".
            if (!string.IsNullOrEmpty(extension) && Extension[0] != '.')
            {
                extension = "." + Extension;
            }

            if (Compress)
            {
                extension += ".gz";
            }
            return extension;
        }

        public virtual string GetFileName(Guid guid, string propertyName)
        {
            // Example: property Body, Extension "txt" and Compress on give the Guid's 32 hex
            // digits with no hyphens, followed by "_Body.txt.gz".
            return $"{guid.ToString("N")}_{propertyName}{GetNormalizedExtension()}";
        }

    }

    [AttributeUsage(AttributeTargets.Property)]
    //field value should be stripped and truncated if necessary and included in log entry
    public class LogObjectSnappedProperty : LogObjectProperty
    {

    }
}
