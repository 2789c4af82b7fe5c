/*
 * Switches the current culture and UI culture for a scope and puts the previous ones back on
 * Dispose, so it belongs in a using block, and nested contexts must be disposed innermost first.
 * Requested names are checked against a case-insensitive set of every known culture name and
 * two-letter language code, built once when the type is first used, and null or unknown names fall
 * back to en-US. The one-argument constructor changes only the UI culture and leaves
 * _currentCulture null, so Dispose restores only that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Draberel.Common.CommonUtilities
{
    public class CultureContext : IDisposable
    {
        private static readonly HashSet<string> _cultureNames = CreateCultureNames();

        private const string DefaultCulture = "en-US";

        private readonly CultureInfo _currentUICulture;
        private readonly CultureInfo _currentCulture;

        internal static bool CultureExists(string name)
        {
            return _cultureNames.Contains(name);
        }

        private static HashSet<string> CreateCultureNames()
        {
            // Dropping empty names leaves out the invariant culture; two-letter codes are added so
            // "cs" passes and CreateSpecificCulture turns it into cs-CZ.
            var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).Where(x => !string.IsNullOrEmpty(x.Name)).ToArray();

            var hashset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            hashset.UnionWith(cultures.Select(x => x.TwoLetterISOLanguageName));
            hashset.UnionWith(cultures.Select(x => x.Name));

            return hashset;
        }

        public CultureContext(Cultures cultures) : this(cultures.UICulture, cultures.Culture) { }

        public CultureContext(string uiCultureName)
        {
            if (uiCultureName == null || !CultureExists(uiCultureName))
                uiCultureName = DefaultCulture;

            _currentUICulture = CultureInfo.CurrentUICulture;

            try
            {
                // If a name that passed the check still can't be made into a specific culture,
                // en-US is used instead.
                CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture(uiCultureName);
            }
            catch
            {
                CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture(DefaultCulture);
            }
        }

        public CultureContext(string uiCultureName, string cultureName)
        {
            if (cultureName == null || !CultureExists(cultureName))
                cultureName = DefaultCulture;

            if (uiCultureName == null || !CultureExists(uiCultureName))
                uiCultureName = DefaultCulture;

            _currentUICulture = CultureInfo.CurrentUICulture;

            try
            {
                CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture(uiCultureName);
            }
            catch
            {
                CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture(DefaultCulture);
            }

            _currentCulture = CultureInfo.CurrentCulture;

            // Equal names, compared case-sensitively, share one CultureInfo object for both
            // settings.
            if (cultureName == uiCultureName)
            {
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture;
                return;
            }

            try
            {
                CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture(cultureName);
            }
            catch
            {
                CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture(DefaultCulture);
            }
        }

        /// <summary>
        /// Restores exactly what was captured at construction, whatever changed inside the scope; a
        /// second call reapplies the same cultures.
        /// </summary>
        public void Dispose()
        {
            if (_currentUICulture != null)
                CultureInfo.CurrentUICulture = _currentUICulture;

            if (_currentCulture != null)
                CultureInfo.CurrentCulture = _currentCulture;
        }
    }

    public struct Cultures
    {
        public string UICulture { get; set; }

        public string Culture { get; set; }

        public Cultures(string uiCulture, string culture)
        {
            UICulture = uiCulture;
            Culture = culture;
        }

        public static Cultures FromCurrentCultures()
        {
            return new Cultures(CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name);
        }

        /// <summary>
        /// Unlike CultureContext, applies the names unchecked, so a null or unknown name throws
        /// from the CultureInfo constructor.
        /// </summary>
        public void ApplyCultures()
        {
            CultureInfo.CurrentUICulture = new CultureInfo(UICulture);
            CultureInfo.CurrentCulture = new CultureInfo(Culture);
        }
    }
}
