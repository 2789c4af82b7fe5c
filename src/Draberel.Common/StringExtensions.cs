/*
 * String helpers: turning text into a readable stream, substring and prefix tests that can ignore
 * case and diacritics, diacritic removal, trimming one suffix, picking an index letter for a word
 * and capitalizing the first character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Draberel.Common.CommonUtilities;
using static Draberel.Common.CommonUtilities.CommonUtilities;

namespace Draberel.Common
{
    public static class StringExtensions
    {
        public static MemoryStream ToStream(this string streamedString)
        {
            var readStream = new MemoryStream();
            // The writer is left undisposed because disposing it would close the stream; it writes
            // UTF-8 without a byte order mark, and the position is reset so readers start at the
            // first byte.
            var writer = new StreamWriter(readStream);
            writer.Write(streamedString);
            writer.Flush();
            readStream.Position = 0;
            return readStream;
        }

        public static bool Contains(this string str, string substring, StringComparison comp)
        {
            if (substring == null)
                throw new ArgumentNullException("substring", "substring cannot be null.");
            else if (!Enum.IsDefined(typeof(StringComparison), comp))
                throw new ArgumentException("comp is not a member of StringComparison", "comp");

            return str.IndexOf(substring, comp) >= 0;
        }

        /// <summary>
        /// An empty or null search text matches anything. Lowercasing uses the current culture and
        /// the final test is ordinal, so Café against CAFE, with both flags set, compares cafe to
        /// cafe and matches.
        /// </summary>
        public static bool Contains(this string str, string text, bool ignoreCase, bool ignoreDiacritics)
        {
            if (string.IsNullOrEmpty(text))
                return true;
            if (ignoreCase)
            {
                str = str.ToLower();
                text = text.ToLower();
            }
            if (ignoreDiacritics)
            {
                str = str.RemoveDiacritics();
                text = text.RemoveDiacritics();
            }
            return str.Contains(text);
        }

        public static bool StartsWith(this string str, string text, bool ignoreCase, bool ignoreDiacritics)
        {
            if (string.IsNullOrEmpty(text))
                return true;
            if (ignoreCase)
            {
                str = str.ToLower();
                text = text.ToLower();
            }
            if (ignoreDiacritics)
            {
                str = str.RemoveDiacritics();
                text = text.RemoveDiacritics();
            }
            return str.StartsWith(text);
        }

        public static string RemoveDiacritics(this string dText)
        {
            // FormD splits accented letters into a base letter plus combining marks, which are
            // dropped before recomposing: é becomes e, while letters with no decomposition, such
            // as ø, stay.
            var stFormD = dText.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var ch in stFormD)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string TrimEnd(this string source, string value)
        {
            if (!source.EndsWith(value))
                return source;
            // Only one trailing copy is removed: file.txt.txt with .txt gives file.txt.
            return source.Remove(source.LastIndexOf(value));
        }

        public static string GetFirstPrimaryLetter(this string s, string languageIsoCode = null)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // Language entries are matched as prefixes of the lowercased text and the longest wins
            // whatever its position, so with entries c and ch, chata picks ch.
            IEnumerable<string> primaryChars = languageIsoCode != null && LanguagePrimaryCharacters.TryGetValue(languageIsoCode, out IEnumerable<string> languageCharacters) ? languageCharacters : null;
            string ret = string.Empty;
            if (primaryChars != null)
                foreach (var item in primaryChars)
                    if (s.ToLower().StartsWith(item))
                        if (string.IsNullOrEmpty(ret) || ret.Length < item.Length)
                            ret = item.UppercaseFirst();
            // Without a language match the first character is used; letters are uppercased and
            // stripped of accents, so élan gives E, and other characters such as 3 are returned
            // unchanged.
            if (string.IsNullOrEmpty(ret))
            {
                var character = s[0];
                if (char.IsLetter(character))
                    ret = character.ToString().ToUpper().RemoveDiacritics();
                else
                    ret = character.ToString();
            }
            return ret;
        }

        public static string CapitalizeFirstChar(this string input)
        {
            switch (input)
            {
                case null: throw new ArgumentNullException(nameof(input));
                case "": throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
                // Only the first character is uppercased, with the current culture; the rest is
                // kept, so hELLO becomes HELLO.
                default: return input[0].ToString().ToUpper() + input.Substring(1);
            }
        }
    }
}
