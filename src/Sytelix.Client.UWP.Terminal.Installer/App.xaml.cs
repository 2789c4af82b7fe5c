/*
 * Starts the installer process, takes a named mutex, and then uses its command-line flags to
 * decide how it runs. A visible instance shows MainWindow. An instance started with -hidden and
 * -pipe reads its pipe names, listens for numbered script commands and sends script output and
 * failures back through a client pipe. An instance started with -silent drives an InstallManager
 * to the end from a console. The framework check and a 64-bit OS must both pass before the logger
 * and the script manifest are loaded, since the flag handling and both install paths read Scripts.
 */
using Draberel.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Sytelix.Client.UWP.Terminal.Installer.Settings;
using static Sytelix.Client.UWP.Terminal.Installer.Settings.Scripts;
using System.Reflection;
using Draberel.Common;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Sytelix.Client.UWP.Terminal.Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Silent parameters
        public static string ApplicationInstanceGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// The entry assembly's file name with no directory and no extension.
        /// </summary>
        public static string InstallFileName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// The machine-wide application data folder. AppDirectory, InstallFolder and the file names
        /// below are combined under it, for example into
        /// InstallDirectory\Sytelix\Terminal\Install\AfterInstallOption.ps1 for the silent finish
        /// step.
        /// </summary>
        public static string InstallDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string AppDirectory = Path.Combine("Sytelix", "Terminal");
        public static string LogFolder = "Logs";
        public static string InstallFolder = "Install";
        public static string UninstallFolder = "Uninstall";
        public static string AppxInstallZip = "AppxInstaller.zip";
        public static string PSModuleZip = "PSModule.zip";
        public static string AppxInstallJson = "Terminal.json";
        public static string AfterInstallOptionFileName = "AfterInstallOption.ps1";
        /// <summary>
        /// Stays null until OnStartup loads the manifest, so SilentInstall must not run before
        /// that.
        /// </summary>
        public static ScriptCollection Scripts = null;
        /// <summary>
        /// True if this instance run without parameter "-hidden"
        /// </summary>
        public static bool Server = true;
        /// <summary>
        /// Both -uninstall and -uninstallAsCurrentUser set this together with Uninstaller. In the
        /// code shown, only Uninstaller is read.
        /// </summary>
        public static bool RunAsUninstaller = false;
        /// <summary>
        /// Makes SilentInstall run the scripts in reverse order and is passed to the after-install
        /// script as $true or $false.
        /// </summary>
        public static bool Uninstaller = false;
        /// <summary>
        /// Set by ForwardMessageFromScript when a script reports an ErrorMessage, and never cleared
        /// here.
        /// </summary>
        public static bool InstallationFailed = false;
        /// <summary>
        /// When SilentMode = "true", install or uninstall without displaying UI
        /// </summary>
        public static bool SilentMode = false;
        /// <summary>
        ///  OS version requirement checking which can be disabled from CMD with "-disableOSCheck" parameter 
        /// </summary>
        public static bool CheckOSVersion = true;
        /// <summary>
        /// Static so that OnAppUnhandledException can still reach it and release it.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// The client pipe used to reply to the visible installer. HandlePipeMessage replaces it
        /// with a new PipeClient on every message.
        /// </summary>
        PipeClient currentPipe;

        #region Console
        /// <summary>
        /// allocates a new console for current process.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        /// <summary>
        /// attach to an existing console of another process
        /// if pid is ATTACH_PARRENT, using the console of the parent process.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// Detach the process from console
        /// if the process created a console itself, the console window will be closed.
        /// </summary>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        #endregion

        /// <summary>
        /// Pipe handler for the elevated instance. The message is split into a type (Item1) and a
        /// payload (Item2), which for script messages is the script number as text.
        /// </summary>
        void HandlePipeMessage(string message)
        {
            currentPipe = new PipeClient();
            var messageData = PipeMessages.SplitMessage(message);

            switch (messageData.Item1)
            {
                case PipeMessages.Type.ExecuteScript:
                    {
                        try
                        {
                            // Any failure in this block is caught below, including int.Parse
                            // throwing on a payload that is not a number.
                            Logger.Instance.Debug(@"ElevatedApp: Execute script number: " + messageData.Item2);
                            // Execute powershell script by number
                            PowerShellScripts.ExecuteScript(int.Parse(messageData.Item2));
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex, @"ElevatedApp: Unexpected end of script execution!");
                            // Errors that PowerShellScripts treats as repeatable let the visible
                            // installer offer recovery. Every other error tells it to close the
                            // installation. Both replies carry the error's localization key.
                            if (PowerShellScripts.IsRepeatableException(ex))
                            {
                                currentPipe.Send(PipeMessages.Type.EnableRecovery, PowerShellScripts.GetExceptionLocalizationKey(ex), PipeMessages.SytelixServerPipeName);
                            }
                            else
                            {
                                currentPipe.Send(PipeMessages.Type.CloseInstallation, PowerShellScripts.GetExceptionLocalizationKey(ex), PipeMessages.SytelixServerPipeName);
                            }
                        }
                        break;
                    }

                // A revert runs the same numbered script with the revert flag set. Failures are
                // only logged, and nothing is sent back to the server pipe.
                case PipeMessages.Type.RevertScript:
                    {
                        try
                        {
                            Logger.Instance.Debug(@"ElevatedApp: Revert script number: " + messageData.Item2);
                            // Revert powershell script by number
                            PowerShellScripts.ExecuteScript(int.Parse(messageData.Item2), true);

                        }
                        catch(Exception ex)
                        {
                            Logger.Instance.Error(ex, @"ElevatedApp: Unexpected end of script revertion!");
                        }
                        break;
                    }

                case PipeMessages.Type.ExitRequest:
                    {
                        Logger.Instance.Debug("Exiting Elevated app");
                        // Dispatcher.Invoke runs Shutdown on the application's own thread,
                        // whichever thread delivers the pipe message.
                        Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
                        break;
                    }
            }
        }

        /// <summary>
        /// Subscribed to PowerShellScripts.ForwardMessage in the -pipe branch, so script messages
        /// reach the visible installer. It depends on currentPipe being set by then.
        /// </summary>
        void SendMessageToServer(PipeMessages.Type type, string message)
        {
            currentPipe.Send(type, message, PipeMessages.SytelixServerPipeName);
        }


        /// <summary>
        /// These console writers are used only in silent mode. Null or empty text prints nothing.
        /// </summary>
        void WriteStepTitle(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                 Console.WriteLine("Step: " + message);
            }
        }

        void WriteError(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                 Console.WriteLine("Error: " + message);
            }
        }

        void WriteStepDetail(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                Console.WriteLine("Step detail: " + message);
            }
        }

        /// <summary>
        /// Console sink for InstallManager messages in silent mode. Only the caption, detail and
        /// error types produce output. The UI-only types listed below are dropped without a log
        /// entry, and any other type is logged as unhandled.
        /// </summary>
        void ForwardMessageFromScript(InstallManager.MessageType type, string message)
        {
            switch (type)
            {
                case InstallManager.MessageType.StepCaption:
                    WriteStepTitle(message);
                    break;
                case InstallManager.MessageType.StepDetailCaption:
                    WriteStepDetail(message);
                    break;
                case InstallManager.MessageType.ErrorMessage:
                    WriteError(message);
                    // One error message is enough to mark the whole run as failed.
                    InstallationFailed = true;
                    break;
                case InstallManager.MessageType.InstallButtonText:
                case InstallManager.MessageType.ClearMessage:
                case InstallManager.MessageType.ShowRecoverable:
                case InstallManager.MessageType.ProgressRingVisible:
                case InstallManager.MessageType.ProgressRingHide:
                case InstallManager.MessageType.CloseInstallation:
                case InstallManager.MessageType.ChecboxPanelShow:
                case InstallManager.MessageType.HideInstallButton:
                    break;
                default:
                    Logger.Instance.Debug("Unhandled manager message");
                    break;
            }
        }

        /// <summary>
        /// Acts only while the manager is still in the News state. Uninstall runs the scripts
        /// backwards from the last index, install runs forwards from 0; with no scripts nothing is
        /// started and the manager is Finished at once.
        /// </summary>
        void SilentInstall(InstallManager manager)
        {
            // Every state other than News falls through the switch with no effect.
            switch (manager.InstallState)
            {
                case InstallationState.News:
                    {
                        if (Uninstaller)
                        {
                            manager.InstallState = InstallationState.Reverting;
                            // For example, 5 scripts make the reverse run start at index 4.
                            if (Scripts.Scripts.Count > 0)
                            {
                               manager.CurrentScriptIndex = Scripts.Scripts.Count - 1;
                            }
                            if (Scripts.Scripts.Count > 0)
                            {
                                // Script output is routed to the manager only when a run actually
                                // starts.
                                PowerShellScripts.ForwardMessage += manager.ForwardMessageFromScript;
                                manager.RunScriptAsync();
                            }
                        }
                        else
                        {
                            manager.InstallState = InstallationState.Running;
                            manager.CurrentScriptIndex = 0;
                            if (Scripts.Scripts.Count > 0)
                            {
                                PowerShellScripts.ForwardMessage += manager.ForwardMessageFromScript;
                                manager.RunScriptAsync();
                            }
                        }                       
                        // With an empty manifest no run is started, so Finished is set here.
                        // Without it, the silent wait loop in OnStartup would never end.
                        if (Scripts.Scripts.Count == 0)
                        {
                            manager.InstallState = InstallationState.Finished;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Flag matching is a whole-argument ordinal comparison that ignores case, so "-Silent"
        /// matches "-silent".
        /// </summary>
        private bool CheckIfParamExists(string param, string value)
        {
            return string.Equals(param, value, StringComparison.OrdinalIgnoreCase);
        }

       
        /// <summary>
        /// An instance started with -pipe takes a different named mutex from one started without
        /// it. The two kinds therefore do not block each other, while a second instance of the same
        /// kind does. Both constructors request initial ownership.
        /// </summary>
        private Mutex CreateSingleInstanceMutex(string[] args)
        {
            for (int i=0; i != args.Length; ++i)
            {
                if (CheckIfParamExists(args[i], "-pipe"))
                {
                    return new Mutex(true, "{5dffbd8d-90dc-4dfa-9ebc-05d7728571d0}");
                }
            }
            return new Mutex(true, "{36f019fe-77ee-43ac-a75b-842b6b11dc4d}");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before anything else, so failures during the rest of startup are logged
            // and the mutex is released.
            AppDomain.CurrentDomain.UnhandledException += OnAppUnhandledException;
            mutex = CreateSingleInstanceMutex(e.Args);
            bool ownsMutex = false;
            try
            {
                // Returns at once instead of waiting. It is false when another process already
                // holds the same named mutex.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    ownsMutex = true;
                    // Turns off hardware rendering for every window in this process.
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                    base.OnStartup(e);

                    // Checks the installed framework against the release value passed in. On
                    // failure the user is told and the app shuts down.
                    if (Utilities.IsNetFrameworkInstalled(379893))
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            // Preload Log Settings
                            Utilities.SetUpLogger();

                            // Must be loaded before the flag loop and SilentInstall, which both
                            // depend on Scripts.
                            Scripts = Utilities.LoadManifestSettings();

                            // Each argument is tested against every flag, so flags may come in any
                            // order and several may apply. Values consumed after -pipe are still
                            // tested as flags on later passes.
                            for (int i=0; i != e.Args.Length; ++i)
                            {
                                if (CheckIfParamExists(e.Args[i], "-hidden"))
                                {
                                    // Server false means MainWindow is created hidden and kept off
                                    // the taskbar further down.
                                    Server = false;
                                    Logger.Instance.Debug("ElevatedApp has been started!");
                                }
                                if (CheckIfParamExists(e.Args[i], "-disableOSCheck"))
                                {
                                    CheckOSVersion = false;
                                    Logger.Instance.Debug("OS version control has been disabled!");
                                }
                                if (CheckIfParamExists(e.Args[i], "-uninstall"))
                                {
                                    Uninstaller = true;
                                    RunAsUninstaller = true;
                                }
                                if(CheckIfParamExists(e.Args[i], "-uninstallAsCurrentUser"))
                                {
                                    Uninstaller = true;
                                    RunAsUninstaller = true;
                                    Logger.Instance.Debug("Run installer as Current user");
                                    
                                    // Starts this executable again as the desktop user. Flags
                                    // later in the argument list are not processed for this
                                    // instance.
                                    RestartManager.RunAsDesktopUser(Assembly.GetEntryAssembly().Location);
                                    // Shutdown returns to this method, so it returns at once: the
                                    // restarted copy does the uninstall.
                                    Current.Shutdown();
                                    return;
                                }
                                if (CheckIfParamExists(e.Args[i], "-pipe"))
                                {
                                    // Three values must follow the flag. For example, with "-pipe
                                    // a b c" the length is 4 and i is 0, and 4 > 3 passes. With
                                    // only two values the flag is ignored.
                                    if (e.Args.Length > (i + 3))
                                    {
                                        try
                                        {
                                            PipeMessages.SytelixClientPipeName = e.Args[i + 1];
                                            PipeMessages.SytelixServerPipeName = e.Args[i + 2];
                                            ApplicationInstanceGuid = e.Args[i + 3];

                                            // Runs after ApplicationInstanceGuid is replaced, so
                                            // the logger picks up the value passed in.
                                            Utilities.UpdateLogger();

                                            //Start powershell
                                            PowerShellScripts.ForwardMessage += SendMessageToServer;

                                            // Start server pipe
                                            PipeServer pipeServer = new PipeServer();
                                            // Incoming commands are executed by HandlePipeMessage.
                                            pipeServer.PipeMessage += HandlePipeMessage;
                                            pipeServer.Listen(PipeMessages.SytelixClientPipeName);

                                            // Extract resources
                                            Utilities.ExtractResources();

                                            // Init client pipe
                                            currentPipe = new PipeClient();
                                            // Sent only after Listen, so replies from the visible
                                            // installer find a listening pipe, and after the
                                            // install files are unpacked, so no script runs
                                            // before them.
                                            currentPipe.Send(PipeMessages.Type.ElevatedAppConnected, PipeMessages.SytelixServerPipeName);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Inform server app that error happened before WIZARD state - CORE IS NOT INITIALIZED
                                            if (currentPipe == null)
                                            {
                                                // A failure can happen before the client pipe
                                                // exists, so one is created just to report it.
                                                currentPipe = new PipeClient();
                                            }

                                            // The exception message is sent as the error text, and
                                            // this instance keeps running.
                                            currentPipe.Send(PipeMessages.Type.ErrorMessage, ex.Message, PipeMessages.SytelixServerPipeName);
                                        }                                        
                                    }
                                }


                                if (CheckIfParamExists(e.Args[i], "-silent"))
                                {                                   
                                    SilentMode = true;                               
                                }                                
                            }

                            // Runs the whole install or uninstall before OnStartup returns, then
                            // shuts the app down in the finally block below.
                            if (SilentMode)
                            {
                                bool consoleAllocated = false;

                                // -1 asks Windows to attach to the parent process's console. Only
                                // when that fails is a new console allocated, and only then is it
                                // freed at the end.
                                if (!AttachConsole(-1))
                                {
                                    consoleAllocated = true;
                                    AllocConsole();
                                }
                                try
                                {
                                    InstallManager manager = new InstallManager();
                                    manager.ForwardMessage += ForwardMessageFromScript;
                                    // This only starts the run. The scripts execute
                                    // asynchronously, and completion is detected by polling below.
                                    SilentInstall(manager);

                                    // Polls every 200 ms until the manager reaches Finished.
                                    // Task.WaitAll blocks the startup thread until then.
                                    var task = Task.Run(async () =>
                                    {
                                        while (manager.InstallState != InstallationState.Finished)
                                        {
                                            await Task.Delay(200).ConfigureAwait(false);
                                        }
                                    });
                                    Task.WaitAll(task);
                                    Logger.Instance.Debug("Finishing silent installation");
                                    //InstallationFailed == true when at least one script ends with error messages.
                                    manager.FinishInstallation(Path.Combine(InstallDirectory, AppDirectory, InstallFolder, AfterInstallOptionFileName), new Dictionary<string, string>
                                    {
                                        { "CreateShortcut", "$true" },
                                        { "RunAppx", "$true"},
                                        { "Uninstaller", Uninstaller ? "$true" : "$false"}
                                    });
                                    // The after-install script gets shortcut creation and app
                                    // launch switched on, and is told whether this was an
                                    // uninstall.
                                    Logger.Instance.Debug("End of silent installation");
                                }
                                finally
                                {
                                    if (consoleAllocated)
                                    {
                                        FreeConsole();
                                    }
                                    else
                                    {
                                        // The parent's console was borrowed rather than allocated.
                                        // An Enter keystroke is sent so the shell that started the
                                        // installer shows its prompt again after the output.
                                        System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                                    }
                                    // Shutdown runs even when the silent run threw.
                                    Application.Current.Shutdown();
                                }
                            }
                            else
                            {
                                // Start UI installer
                                MainWindow = new MainWindow();

                                // With no -hidden flag the window is shown. The hidden elevated
                                // copy keeps its window invisible and off the taskbar, and it runs
                                // on pipe messages alone.
                                if (Server)
                                {
                                    MainWindow.Show();
                                }
                                else
                                {
                                    MainWindow.Visibility = Visibility.Hidden;
                                    MainWindow.ShowInTaskbar = false;
                                }
                            }
                        }
                        else
                        {
                            // Any failure to show the message is ignored, so Shutdown still runs.
                            try { MessageBox.Show("Only 64-bit operating system is supported!", "Sytelix Installer", MessageBoxButton.OK); }
                            catch { }
                            Current.Shutdown();
                        }

                    }
                    else
                    {
                        try { MessageBox.Show(".NET Framework Version 4.5.2 or later is required to run this installer!", "Sytelix Installer", MessageBoxButton.OK); }
                        catch { }
                        Current.Shutdown();

                    }
                }
                else
                {
                     try { MessageBox.Show("Only one instance of the program can run at a time!", "Sytelix Installer", MessageBoxButton.OK); }
                     catch { }
                     // No window is opened, so nothing else would end this instance.
                     Current.Shutdown();
                }
            }
            finally
            {
                // Only the instance that took the mutex may release it.
                if (ownsMutex)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Last-chance handler for the whole AppDomain. Each step is wrapped in its own try, so a
        /// failure in one step does not stop the others or raise a new exception from the handler.
        /// </summary>
        private void OnAppUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // Throws when the calling thread does not own the mutex. That case is swallowed
                // here.
                mutex?.ReleaseMutex();
            }
            catch
            {
            }

            if (Logger.Instance != null)
            {
                try
                {
                    // The cast throws if the thrown object is not an Exception. That case is
                    // caught below and nothing is logged.
                    var ex = (Exception)args.ExceptionObject;
                    Logger.Instance.Error(ex, ex.Message);
                    // Flushed here so the entry is written out before the process ends.
                    Logger.Instance.Flush();
                }
                catch
                {
                }
            }
        }
    }
}
