namespace Sytelix.Client.UWP.Terminal.Installer
{
    using Sytelix.Client.UWP.Terminal.Installer.Resources;

    public static class I18n
    {
        /// <summary>
        /// The text of the current UI culture from Strings.resx, or the key itself when there is
        /// none.
        /// </summary>
        public static string GetString(string key)
        {
            return Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;
        }
    }
}
