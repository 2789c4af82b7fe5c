namespace Sytelix.Client.UWP.Terminal.Installer
{
    using Draberel.Common.Logging;
    using Draberel.Common.Logging.Implementations;
    using Microsoft.Win32;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml.Serialization;
    using static Sytelix.Client.UWP.Terminal.Installer.Settings.Scripts;

    public static class Utilities
    {
        /// <summary>
        /// The files beside Strings.resx are embedded as "Resources." and their own names.
        /// </summary>
        private const string ResourcePrefix = "Resources.";
        private const string ManifestFileName = "Scripts.xml";

        private static Stream GetResourceStream(string name)
        {
            return typeof(Utilities).Assembly.GetManifestResourceStream(ResourcePrefix + name)
                ?? throw new FileNotFoundException("Missing installer resource", name);
        }

        /// <summary>
        /// release is the NDP\v4\Full Release value of the oldest accepted version.
        /// </summary>
        public static bool IsNetFrameworkInstalled(int release)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                return key?.GetValue("Release") is int installed && installed >= release;
            }
        }

        private static string GetLogFileName(string kind)
        {
            return $"{App.InstallFileName}{kind}_{App.ApplicationInstanceGuid}.log";
        }

        /// <summary>
        /// The installer logs at Debug, into ProgramData\Sytelix\Terminal\Logs.
        /// </summary>
        public static void SetUpLogger()
        {
            Logger.RegisterInstance<FileLogger>();
            var logger = (FileLogger)Logger.Instance;
            logger.LogPath = Path.Combine(App.InstallDirectory, App.AppDirectory, App.LogFolder);
            logger.LogFileName = GetLogFileName(string.Empty);
            logger.LogVerbosity |= LogVerbosity.Debug;
        }

        /// <summary>
        /// The elevated copy logs into a file of its own, named with the guid of the installer that
        /// started it.
        /// </summary>
        public static void UpdateLogger()
        {
            ((FileLogger)Logger.Instance).LogFileName = GetLogFileName("_Elevated");
        }

        public static ScriptCollection LoadManifestSettings()
        {
            using (Stream stream = GetResourceStream(ManifestFileName))
            {
                return (ScriptCollection)new XmlSerializer(typeof(ScriptCollection)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes the manifest's scripts and the after-install script into the install folder and
        /// unpacks the app package beside them, replacing what an earlier run left.
        /// </summary>
        public static void ExtractResources()
        {
            string installPath = Path.Combine(App.InstallDirectory, App.AppDirectory, App.InstallFolder);
            Directory.CreateDirectory(installPath);

            var files = App.Scripts.Scripts.SelectMany(script => new[] { script.File, script.RevertFile })
                .Concat(new[] { App.AfterInstallOptionFileName })
                .Where(file => !string.IsNullOrEmpty(file))
                .Distinct();
            foreach (string file in files)
            {
                using (Stream resource = GetResourceStream(file))
                using (FileStream output = File.Create(Path.Combine(installPath, file)))
                {
                    resource.CopyTo(output);
                }
            }

            string appxPath = Path.Combine(installPath, Path.GetFileNameWithoutExtension(App.AppxInstallZip));
            if (Directory.Exists(appxPath))
            {
                Directory.Delete(appxPath, true);
            }
            using (var zip = new ZipArchive(GetResourceStream(App.AppxInstallZip)))
            {
                zip.ExtractToDirectory(appxPath);
            }
            Logger.Instance.Debug("Install files extracted to " + installPath);
        }

        public static ImageSource LoadImageFromResources(string name)
        {
            using (Stream stream = GetResourceStream(name))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
