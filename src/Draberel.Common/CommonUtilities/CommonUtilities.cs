/*
 * Static helpers used across the program: culture and language lookup tables with conversions
 * between two-letter codes and culture names, numeric comparison of dotted version strings,
 * lenient object conversions, URL and path joining, reflection-based conversion of object graphs
 * to ExpandoObject, and currency number formats. The culture methods all read the Constants
 * dictionaries, which are public static mutable fields shared by every caller. VersionCompare does
 * the work for VersionComparer, and ConvertToExpandoObject recurses through
 * GetValueOrExpandoObject and ToExpandoCollection, skipping properties marked with
 * ExpandoIgnoreAttribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Dynamic;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Globalization;
using Draberel.Common.Attributes;

namespace Draberel.Common.CommonUtilities
{
    /// <summary>
    /// Operators accepted by VersionCompare; a value outside these five makes it throw once a
    /// version part is compared.
    /// </summary>
    public enum VersionCompareOperators
    {
        Equal = 0, //==, =
        Greater = 1, // >
        Less = 2, // <
        LessOrEqual = 3, // <=
        GreaterOrEqual = 4, // >=
    }

    public static class CommonUtilities
    {
        public static class Constants
        {
            public const string Space = " ";
            public const string DefaultCulture = "en-US";
            public const string DefaultCountryCode = "CZ";

            public const double MaxDecimalValue = 10000000000000000;

            /// <summary>
            /// Maps a top-level domain to a culture name, e.g. "cz" to "cs-CZ"; keys compare
            /// case-sensitively, so "CZ" is not found.
            /// </summary>
            public static Dictionary<string, string> DomainCultures = new Dictionary<string, string>
            {
                {TopLevelDomains.Com, CultureConstants.English},
                {TopLevelDomains.Cz, CultureConstants.Czech},
                {TopLevelDomains.Sk, CultureConstants.Slovak},
                {TopLevelDomains.Pl, CultureConstants.Polish}
            };

            /// <summary>
            /// Two-letter language code to specific culture name, read by ExpandCulture,
            /// ShrinkCulture and GetSupportedCultureName; the values are distinct, so a reverse
            /// lookup finds one key at most.
            /// </summary>
            public static Dictionary<string, string> SupportedLanguageCultures = new Dictionary<string, string>
            {
                {Languages.Czech, CultureConstants.Czech},
                {Languages.Slovak, CultureConstants.Slovak},
                {Languages.English, CultureConstants.English},
                {Languages.Polish, CultureConstants.Polish},
                {Languages.German, CultureConstants.German},
                {Languages.Ukrainian, CultureConstants.Ukrainian}
            };

            public static Dictionary<string, string> EnabledLanguageCultures = new Dictionary<string, string>
            {
                {Languages.Czech, CultureConstants.Czech},
                {Languages.Slovak, CultureConstants.Slovak},
                {Languages.English, CultureConstants.English},
                {Languages.Polish, CultureConstants.Polish}
            };

            /// <summary>
            /// Built once on first access to Value, even under concurrent access, as a snapshot:
            /// entries added to EnabledLanguageCultures afterwards never appear in it.
            /// </summary>
            public static Lazy<List<CultureInfo>> EnabledCultures =
                new Lazy<List<CultureInfo>>(() =>
                    EnabledLanguageCultures.Values.Select(c => new CultureInfo(c)).ToList());

            public static class CultureConstants
            {
                public const string Czech = "cs-CZ";
                public const string Slovak = "sk-SK";
                public const string English = "en-US";
                public const string Polish = "pl-PL";
                public const string German = "de-DE";
                public const string Ukrainian = "uk-UA";
                public const string Default = "en-US";
            }

            public static class Languages
            {
                public const string Czech = "cs";
                public const string Slovak = "sk";
                public const string English = "en";
                public const string Polish = "pl";
                public const string German = "de";
                public const string Ukrainian = "uk";
            }

            public static class TopLevelDomains
            {
                public const string Com = "com";
                public const string Cz = "cz";
                public const string Sk = "sk";
                public const string Pl = "pl";
            }

            public static readonly DateTime MinSqlServerDateTime = new DateTime(1800, 1, 1);
            public static readonly DateTime MaxSqlServerDateTime = new DateTime(2999, 12, 31, 23, 59, 59);
        }
        /// <summary>
        /// A MemoryStream is copied whole through ToArray, whatever its Position; any other stream
        /// is read from its current position to the end. The stream is left open, and a null stream
        /// fails with NullReferenceException at Read.
        /// </summary>
        public static byte[] ConvertStreamToByteArray(Stream stream)
        {
            if (stream is MemoryStream memoryStream)
                return memoryStream.ToArray();
            // Read may return fewer than 16384 bytes, so only the count it reports is written; a
            // return of 0 ends the loop.
            var buffer = new byte[16 * 1024];
            using(var ms = new MemoryStream())
            {
                int read;
                while( (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            } 
        }

        /// <summary>
        /// "Monday".Take(2) gives "Mo", a string no longer than count is returned as is, and null
        /// stays null because the lifted comparison with null is false. A negative count with a
        /// non-null string throws from Substring.
        /// </summary>
        public static string Take(this string s, int count)
        {
            return s?.Length > count ? s.Substring(0, count) : s;
        }

        /// <summary>
        /// Null and empty both give an empty string, never null; only the first character changes,
        /// using the current culture's casing.
        /// </summary>
        public static string UppercaseFirst(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Cuts the culture's abbreviated day name to two characters and capitalises the first,
        /// e.g. en-US "Thu" gives "Th".
        /// </summary>
        public static string GetTwoLetterDayName(this DateTimeFormatInfo format, DayOfWeek day)
        {
            return format.GetAbbreviatedDayName(day).Take(2).UppercaseFirst();
        }
        
        /// <summary>
        /// Null and empty count as the same value: (null, "") is true, ("", "x") false, and with
        /// the default comparison ("Ab", "aB") true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool EqualEmptyAsNull(string a, string b, StringComparison comparision = StringComparison.OrdinalIgnoreCase)
        {
            if (!string.IsNullOrEmpty(a))
                return string.Equals(a, b, comparision);
            return string.IsNullOrEmpty(b);
        }

        /// <summary>
        /// "cs" becomes "cs-CZ"; anything else, including a full culture name, is returned
        /// unchanged. The lookup is case-sensitive and a null code throws ArgumentNullException.
        /// </summary>
        public static string ExpandCulture(string cultureCode)
        {
            if (Constants.SupportedLanguageCultures.ContainsKey(cultureCode))
            {
                return Constants.SupportedLanguageCultures[cultureCode];
            }

            return cultureCode;
        }

        /// <summary>
        /// Reverse of ExpandCulture by scanning the values: "pl-PL" becomes "pl", and a name not in
        /// the table, such as "fr-FR", comes back unchanged.
        /// </summary>
        public static string ShrinkCulture(string cultureName)
        {
            if (Constants.SupportedLanguageCultures.ContainsValue(cultureName))
            {
                return Constants.SupportedLanguageCultures
                    .FirstOrDefault(x => x.Value == cultureName).Key;
            }

            return cultureName;
        }

        /// <summary>
        /// Gives a culture name from the table or "en-US": "sk" becomes "sk-SK", "de-DE" passes as
        /// a known value even though German is not in EnabledLanguageCultures, and "fr-FR" or "CS"
        /// fall back to "en-US".
        /// </summary>
        public static string GetSupportedCultureName(string cultureName)
        {
            if (Constants.SupportedLanguageCultures.ContainsKey(cultureName))
            {
                cultureName = Constants.SupportedLanguageCultures[cultureName];
            }
            else if (!Constants.SupportedLanguageCultures.ContainsValue(cultureName))
            {
                cultureName = "en-US";
            }

            return cultureName;
        }

        // true = both versions are compatible ( e.g. BC  = every 1.0 (+minor) versions are compatible )
        public static bool TestVersionCompatiblity(string version1, string version2, int numberOfMinorVersions)
        {
            // Any failure, such as a null version or a non-numeric part making int.Parse throw, is
            // caught and reported as incompatible.
            try
            {
                // Comma and dot both separate parts and empty entries are dropped, so "1,2" and
                // "1..2" both read as parts 1 and 2.
                var delimitationSigns = new[] { ",", "."};
                var sl1 = version1.Split(delimitationSigns, StringSplitOptions.RemoveEmptyEntries);
                var sl2 = version2.Split(delimitationSigns, StringSplitOptions.RemoveEmptyEntries);

                // A single-part version such as "1" is never compatible with anything, not even
                // itself.
                if (sl1.Count() < 2 || sl2.Count() < 2)
                    return false;

                // The major parts must be equal and the minor parts differ by at most
                // numberOfMinorVersions. With 2, "1.2" and "1.4" are compatible, "1.9" and "2.0"
                // are not.
                if (int.Parse(sl1[0]) != int.Parse(sl2[0]))
                    return false;

                // Only the first two parts count: with numberOfMinorVersions 1, "1.2.9" and
                // "1.3.0" are compatible. Math.Abs makes argument order irrelevant, and a negative
                // allowance makes every pair incompatible.
                var minorDbVersion = int.Parse(sl1[1]);
                var minorCliVersion = int.Parse(sl2[1]);

                return Math.Abs(minorCliVersion - minorDbVersion) <= numberOfMinorVersions;
            }
            catch
            {
                return false;
            }
        }

        // Compare two versions (little subtle difference):
        // 1.0.1 = 1.0.1.0,  1.1 > 1.0.1.5,  2.1.0.0 > 2..0.9.8
        public static bool VersionCompare(string version1, VersionCompareOperators op, string version2)
        {
            // Null or empty counts as "0", so "" equals "0.0" once padded.
            if (string.IsNullOrEmpty(version1))
                version1 = "0";
            if (string.IsNullOrEmpty(version2))
                version2 = "0";

            var delimitationSigns = new[] { ",", ".",}; // you can simply added some more (e.g. ';', '-' etc. )
            var sl1 = version1.Split(delimitationSigns, StringSplitOptions.RemoveEmptyEntries);
            var sl2 = version2.Split(delimitationSigns, StringSplitOptions.RemoveEmptyEntries);

            var delta = (sl1.Count() - sl2.Count());
            if (delta != 0) // normalize e.g. 1.0.1 == 1.0.1.0 (array delimitation  => (+ verifying if the element is 0 )
            {
                var list = new List<string>(delta > 0 ? sl2 : sl1);
                for (var i = 0;i < Math.Abs(delta);i++)
                    list.Add("0");

                if (delta > 0)
                    sl2 = list.ToArray(); //sl1.Count() > sl2.Count()
                else 
                    sl1 = list.ToArray(); // sl2.Count() > sl1.Count()
            }

            var count = sl1.Count();

            // Parts are compared as integers left to right, so "1.10" is greater than "1.9", and
            // the first unequal part decides. A non-numeric part makes int.Parse throw
            // FormatException, which is not caught here.
            for(var i = 0; i < count;i++)
            {
                // When every part is equal, the last iteration answers: true for Equal,
                // LessOrEqual and GreaterOrEqual, false for Less and Greater.
                switch (op)
                {
                    case VersionCompareOperators.Less:
                        if (int.Parse(sl1[i]) < int.Parse(sl2[i]))
                            return true;
                        if (int.Parse(sl1[i]) > int.Parse(sl2[i]))
                            return false;

                        if (i == count - 1 && int.Parse(sl1[i]) == int.Parse(sl2[i]))
                            return false;
                        break;
                    case VersionCompareOperators.LessOrEqual:
                        if (int.Parse(sl1[i]) < int.Parse(sl2[i]))
                            return true;
                        if (int.Parse(sl1[i]) > int.Parse(sl2[i]))
                            return false;

                        if (i == count - 1 && int.Parse(sl1[i]) == int.Parse(sl2[i]))
                            return true;
                        break;
                    case VersionCompareOperators.Greater:
                        if (int.Parse(sl1[i]) > int.Parse(sl2[i]))
                            return true;
                        if (int.Parse(sl1[i]) < int.Parse(sl2[i]))
                            return false;

                        if (i == count - 1 && int.Parse(sl1[i]) == int.Parse(sl2[i]))
                            return false;
                        break;
                    case VersionCompareOperators.GreaterOrEqual:
                        if (int.Parse(sl1[i]) > int.Parse(sl2[i]))
                            return true;
                        if (int.Parse(sl1[i]) < int.Parse(sl2[i]))
                            return false;
                        if (i == count - 1 && int.Parse(sl1[i]) == int.Parse(sl2[i]))
                            return true;
                        break;
                    case VersionCompareOperators.Equal:
                        if (int.Parse(sl1[i]) < int.Parse(sl2[i]))
                            return false;
                        if (int.Parse(sl1[i]) > int.Parse(sl2[i]))
                            return false;
                        if (i == count - 1 && int.Parse(sl1[i]) == int.Parse(sl2[i]))
                            return true;
                        break;
                    default:
                        throw new Exception("Wrong method operator ( allowed operators: <, >, =, == )");
                }
            }

            // Reached only when count is 0, for example when both versions are "." and splitting
            // leaves no entries; every operator then yields true.
            return true;
        }

        public static bool IsGuid(object o) => GetGuid(o) != null;
        /// <summary>
        /// A boxed Guid is returned directly; anything else goes through Convert.ToString, which
        /// gives an empty string for null, and Guid.TryParse, so null or unparsable input yields
        /// null rather than throwing.
        /// </summary>
        public static Guid? GetGuid(object o)
        {
            if (o is Guid)
                return (Guid)o;
            if (Guid.TryParse(Convert.ToString(o), out var res))
                return res;

            return null;
        }

        /// <summary>
        /// Only a boxed int is unboxed directly; other values go through their string form, so a
        /// long 5 gives 5, while 5.5 or a long above int.MaxValue gives null.
        /// </summary>
        public static int? GetInt32(object o)
        {
            if (o is int)
                return (int)o;
            if (int.TryParse(Convert.ToString(o), out var res))
                return res;

            return null;
        }

        /// <summary>
        /// Rounds total minutes to a whole minute with halves away from zero: 90 seconds gives 2
        /// minutes, 89 seconds gives 1, and -90 seconds gives -2.
        /// </summary>
        public static TimeSpan RoundTimeToMinutes(TimeSpan t)
            => TimeSpan.FromMinutes(Math.Round(t.TotalMinutes, 0, MidpointRounding.AwayFromZero));
        
        /// <summary>
        /// The same eleven types IsNumber tests on values; char, bool and enums are not included.
        /// </summary>
        private static readonly HashSet<Type> NumericTypes = new HashSet<Type>
            {
                typeof(int),  typeof(double),  typeof(decimal),
                typeof(long), typeof(short),   typeof(sbyte),
                typeof(byte), typeof(ulong),   typeof(ushort),
                typeof(uint), typeof(float)
            };
        
        private static readonly HashSet<Type> DateTimeTypes = new HashSet<Type>
        {
            typeof(DateTime), typeof(DateTimeOffset)
        };

        /// <summary>
        /// Nullable types are unwrapped first, so int? counts as numeric; an enum type does not,
        /// since only its own type is looked up.
        /// </summary>
        public static bool IsNumeric(Type myType) => NumericTypes.Contains(Nullable.GetUnderlyingType(myType) ?? myType);

        public static bool IsDateTime(Type myType) => DateTimeTypes.Contains(Nullable.GetUnderlyingType(myType) ?? myType);
        
        /// <summary>
        /// A lifted comparison with null is false, so null loses: (null, x) gives x through d2, (x,
        /// null) gives x through the ?? d1 fallback, and two nulls give null. Equal values return
        /// d2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime? GetMaxDate(DateTime? d1, DateTime? d2) => ((d1 > d2) ? d1 : d2) ?? d1;
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime? GetMaxDate(DateTime? d1, DateTime? d2, DateTime? d3) => GetMaxDate(GetMaxDate(d1,d2),d3);

        /// <summary>
        /// For T exactly bool and a string input, trimmed lowercase "true" or "1" give true and any
        /// other text, such as "yes" or "0", gives false without throwing. Everything else uses
        /// Convert.ChangeType with the invariant culture, so "1.5" becomes the double 1.5 whatever
        /// the current culture.
        /// </summary>
        public static T ChangeType<T> (object o)
        {
            if (typeof(T) == typeof(Boolean) && o is string)
            {
                var s = ((string)o).ToLower().Trim();
                return (T)Convert.ChangeType((s == "true" || s == "1"), typeof(T));
            }
            return (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string UrlCombine(params string[] parts)
        {
            if (parts == null)
                throw new ArgumentNullException(nameof(parts));

            var urlBuilder = new StringBuilder();
            for (var i = 0; i < parts.Length; i++)
            {
                // A null part adds nothing, but the next part still gets a leading '/', so (null,
                // "a") gives "/a".
                if (parts[i] == null)
                    continue;
                
                if (i == 0)
                {
                    urlBuilder.Append(i == parts.Length -1 
                        ? parts[i] 
                        : parts[i].TrimEnd('/'));
                    continue;
                }

                if (i == parts.Length - 1)
                {
                    urlBuilder.Append('/');
                    urlBuilder.Append(parts[i].TrimStart('/'));
                }
                else
                {
                    urlBuilder.Append('/');
                    urlBuilder.Append(parts[i].TrimEnd('/').TrimStart('/'));
                }
            }

            return urlBuilder.ToString();
        }

        public static bool IsRunningOnMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        public static bool IsRunningOnWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        /// <summary>
        /// Path.Combine uses the platform separator and discards earlier parts when a later one is
        /// rooted; then every backslash, including any in the inputs, becomes '/'. On Windows ("a",
        /// "b") gives "a/b".
        /// </summary>
        public static string UnixStylePathCombine(params string[] paths)
        {
            return Path.Combine(paths).Replace("\\", "/");
        }

        /// <summary>
        /// Value types and strings pass through unchanged. Other enumerables become sequences whose
        /// objects are ExpandoObjects, and other objects are converted recursively.
        /// </summary>
        private static object GetValueOrExpandoObject(object obj, PropertyInfo property)
        {
            var value = property.GetValue(obj);
            if (value == null)
                return null;

            // The string check must come before the IEnumerable one, since a string is enumerable
            // and would otherwise become a sequence of characters. Structs such as DateTime are
            // returned as they are, not expanded.
            if (value.GetType().IsValueType || value is string)
                return value;

            // A dictionary also lands here and becomes a lazy sequence of its KeyValuePair
            // entries, which pass through unchanged as value types.
            if (value is IEnumerable enumerable)
                return ToExpandoCollection(enumerable);

            return ConvertToExpandoObject(value);
        }

        /// <summary>
        /// Lazy: items are converted only while enumerating, and each enumeration rereads the
        /// source and builds new objects. Nulls, value types and strings pass through unchanged.
        /// </summary>
        private static IEnumerable<object> ToExpandoCollection(IEnumerable enumerable)
        {
            IEnumerator enumerator = enumerable.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;
                yield return item == null || item.GetType().IsValueType || item is string ? item : ConvertToExpandoObject(item);
            }
        }
        
        /// <summary>
        /// Tests the runtime type of a boxed value: null, enums, char and bool give false, and a
        /// nullable with a value boxes as its underlying type, so an int? holding 3 gives true.
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        /// <summary>
        /// Each public property not marked with ExpandoIgnoreAttribute becomes a member of the same
        /// name holding the result of GetValueOrExpandoObject. A null obj throws
        /// NullReferenceException at GetType.
        /// </summary>
        public static ExpandoObject ConvertToExpandoObject(object obj)
        {
            var propertyInfos = obj.GetType().GetProperties();

            IDictionary<string, object> expandoObject = new ExpandoObject();

            foreach (var property in propertyInfos.Where(p =>
                !Attribute.IsDefined(p, typeof(ExpandoIgnoreAttribute))))
            {
                var propValue = GetValueOrExpandoObject(obj, property);
                expandoObject.Add(property.Name, propValue);
            }

            return (ExpandoObject)expandoObject;
        }

        /// <summary>
        /// Starts from a fresh, writable NumberFormatInfo of a culture chosen by a case-sensitive
        /// currency code: CZK uses cs-CZ with "Kč", EUR sk-SK with "€", USD keeps en-US's "$" with
        /// negative pattern 1, written -$n, and any other code uses en-US with the code itself as
        /// symbol, so "GBP" prints as text.
        /// </summary>
        public static NumberFormatInfo GetCurrencyFormatInfo(string currency)
        {
            NumberFormatInfo format;

            switch (currency)
            {
                case "CZK":
                    format = new CultureInfo("cs-CZ").NumberFormat;
                    format.CurrencySymbol = "Kč";
                    break;
                case "EUR":
                    format = new CultureInfo("sk-SK").NumberFormat;
                    format.CurrencySymbol = "€";
                    break;
                case "USD":
                    format = new CultureInfo("en-US").NumberFormat;
                    format.CurrencyNegativePattern = 1;
                    break;
                default:
                    format = new CultureInfo("en-US").NumberFormat;
                    format.CurrencySymbol = currency;
                    break;
            }

            // The separators are then taken from the current culture, so only symbol and patterns
            // come from the chosen one: under en-US, CZK amounts use '.' for decimals.
            format.CurrencyDecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
            format.CurrencyGroupSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyGroupSeparator;

            return format;
        }

        /// <summary>
        /// Per-language letter lists in the order given, keyed by the two-letter codes in
        /// Languages; digraphs such as "ch", and for Slovak "dz" and "dž", are single entries, with
        /// "ch" placed after "h".
        /// </summary>
        public static Dictionary<string, IEnumerable<string>>
            LanguagePrimaryCharacters =
                new Dictionary<string, IEnumerable<string>>
                {
                    {
                        "cs", new List<string>
                        {
                            "a",
                            "b",
                            "c",
                            "č",
                            "d",
                            "e",
                            "f",
                            "g",
                            "h",
                            "ch",
                            "i",
                            "j",
                            "k",
                            "l",
                            "m",
                            "n",
                            "o",
                            "p",
                            "q",
                            "r",
                            "ř",
                            "s",
                            "š",
                            "t",
                            "u",
                            "v",
                            "w",
                            "x",
                            "y",
                            "z",
                            "ž"
                        }
                    },
                    {
                        "sk", new List<string>
                        {
                            "a",
                            "b",
                            "c",
                            "č",
                            "d",
                            "ď",
                            "dz",
                            "dž",
                            "e",
                            "f",
                            "g",
                            "h",
                            "ch",
                            "i",
                            "j",
                            "k",
                            "l",
                            "ľ",
                            "m",
                            "n",
                            "ň",
                            "o",
                            "p",
                            "q",
                            "r",
                            "s",
                            "š",
                            "t",
                            "ť",
                            "u",
                            "v",
                            "w",
                            "x",
                            "y",
                            "z",
                            "ž"
                        }
                    }
                };
    }
}
