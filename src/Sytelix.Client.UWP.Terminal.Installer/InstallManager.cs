namespace Sytelix.Client.UWP.Terminal.Installer
{
    using Draberel.Common.Logging;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Runs the scripts one at a time from CurrentScriptIndex: the elevated ones through the
    /// elevated copy of the installer, the others here. Every step is reported through
    /// ForwardMessage, to the window or, in silent mode, to the console.
    /// </summary>
    public class InstallManager
    {
        public enum MessageType
        {
            InstallButtonText,
            HideInstallButton,
            StepCaption,
            StepDetailCaption,
            ClearMessage,
            ErrorMessage,
            ShowRecoverable,
            CloseInstallation,
            ChecboxPanelShow,
            ProgressRingVisible,
            ProgressRingHide
        }

        public delegate void ForwardMessageHandler(MessageType type, string message);

        public event ForwardMessageHandler ForwardMessage;

        /// <summary>
        /// Windows 10 1809, the first build the Terminal app runs on.
        /// </summary>
        private const int MinimumWindowsBuild = 17763;
        private const int ERROR_CANCELLED = 1223;
        private static readonly TimeSpan ElevatedAppConnectTimeout = TimeSpan.FromMinutes(2);

        private readonly object syncRoot = new object();
        private readonly ManualResetEvent elevatedAppConnected = new ManualResetEvent(false);
        private PipeServer pipeServer;
        private Process elevatedProcess;
        /// <summary>
        /// True from the start of a script until its end (or failure) is reported.
        /// </summary>
        private bool scriptRunning;

        private volatile InstallationState installState;

        /// <summary>
        /// Polled by the silent installer from another thread.
        /// </summary>
        public InstallationState InstallState
        {
            get { return installState; }
            set { installState = value; }
        }

        public int CurrentScriptIndex { get; set; }

        /// <summary>
        /// Starts nothing: the hidden elevated copy makes a manager too, through its window.
        /// </summary>
        public InstallManager()
        {
            InstallState = App.SilentMode ? InstallationState.News : InstallationState.Started;
        }

        private void Forward(MessageType type, string message = null)
        {
            ForwardMessage?.Invoke(type, message);
        }

        /// <summary>
        /// Environment.OSVersion reports Windows 8 to a program without a manifest, so the build is
        /// read from the registry.
        /// </summary>
        public void CheckVersion()
        {
            if (!App.CheckOSVersion)
            {
                return;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int build);
                if (build < MinimumWindowsBuild)
                {
                    Logger.Instance.Error("Unsupported Windows build " + build);
                    Forward(MessageType.ErrorMessage, I18n.GetString("MainWindowNotSupportedOSDetail"));
                    Forward(MessageType.HideInstallButton);
                    InstallState = InstallationState.Finished;
                }
            }
        }

        /// <summary>
        /// Returns at once. While a script still runs it does nothing, since that script's end goes
        /// on with the chain (and reverts it when the run was cancelled meanwhile).
        /// </summary>
        public void RunScriptAsync()
        {
            lock (syncRoot)
            {
                if (scriptRunning)
                {
                    return;
                }
                scriptRunning = true;
            }

            // A cancellation keeps its message.
            if (InstallState != InstallationState.Reverting)
            {
                Forward(MessageType.ClearMessage);
            }
            Task.Run(() => RunScript());
        }

        private void RunScript()
        {
            try
            {
                Forward(MessageType.ProgressRingVisible);
                Forward(MessageType.InstallButtonText, I18n.GetString("InstallManagerCancelButton"));

                string failureKey = ConnectElevatedApp();
                if (failureKey != null)
                {
                    ForwardMessageFromScript(PipeMessages.Type.EnableRecovery, failureKey);
                    return;
                }

                int index = CurrentScriptIndex;
                // Retry sets Running, also when uninstalling.
                bool revert = App.Uninstaller || InstallState == InstallationState.Reverting;
                Logger.Instance.Debug($"InstallManager: {(revert ? "revert" : "execute")} script number {index}");
                if (App.Scripts.Scripts[index].Elevated)
                {
                    // Its end comes back from the elevated copy as a message.
                    new PipeClient().Send(revert ? PipeMessages.Type.RevertScript : PipeMessages.Type.ExecuteScript, index.ToString(), PipeMessages.SytelixClientPipeName);
                }
                else
                {
                    try
                    {
                        PowerShellScripts.ExecuteScript(index, revert);
                    }
                    catch (Exception ex) when (revert)
                    {
                        // As in the elevated copy, a failed revert is only logged.
                        Logger.Instance.Error(ex, "InstallManager: unexpected end of script revertion!");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "InstallManager: unexpected end of script execution!");
                ForwardMessageFromScript(PowerShellScripts.IsRepeatableException(ex) ? PipeMessages.Type.EnableRecovery : PipeMessages.Type.CloseInstallation,
                    PowerShellScripts.GetExceptionLocalizationKey(ex));
            }
        }

        /// <summary>
        /// The first time, listens for the elevated copy and starts it; then waits until it has
        /// unpacked the install files and connected. Returns the Strings key of a failure, or null.
        /// </summary>
        private string ConnectElevatedApp()
        {
            lock (syncRoot)
            {
                if (pipeServer == null)
                {
                    pipeServer = new PipeServer();
                    pipeServer.PipeMessage += message =>
                    {
                        var messageData = PipeMessages.SplitMessage(message);
                        ForwardMessageFromScript(messageData.Item1, messageData.Item2);
                    };
                    pipeServer.Listen(PipeMessages.SytelixServerPipeName);
                }

                if (elevatedProcess == null || elevatedProcess.HasExited)
                {
                    elevatedAppConnected.Reset();
                    try
                    {
                        elevatedProcess = Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location,
                            $"-hidden -pipe {PipeMessages.SytelixClientPipeName} {PipeMessages.SytelixServerPipeName} {App.ApplicationInstanceGuid}")
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        });
                    }
                    catch (Win32Exception ex)
                    {
                        Logger.Instance.Error(ex, "InstallManager: the elevated app was not started");
                        elevatedProcess = null;
                        return ex.NativeErrorCode == ERROR_CANCELLED ? "InstallManagerClosedUAC" : "InstallManagerNotElevatedApp";
                    }
                }
            }

            if (!elevatedAppConnected.WaitOne(ElevatedAppConnectTimeout))
            {
                Logger.Instance.Error("InstallManager: the elevated app did not connect");
                return "InstallManagerNotElevatedApp";
            }
            return null;
        }

        /// <summary>
        /// Handles what the scripts report, here or from the elevated copy.
        /// </summary>
        public void ForwardMessageFromScript(PipeMessages.Type type, string message)
        {
            switch (type)
            {
                case PipeMessages.Type.StepCaption:
                    Forward(MessageType.StepCaption, message);
                    break;
                case PipeMessages.Type.StepDetailCaption:
                    Forward(MessageType.StepDetailCaption, message);
                    break;
                case PipeMessages.Type.ErrorMessage:
                    Forward(MessageType.ErrorMessage, message);
                    break;
                case PipeMessages.Type.ElevatedAppConnected:
                    Logger.Instance.Debug("InstallManager: the elevated app has connected");
                    elevatedAppConnected.Set();
                    break;
                case PipeMessages.Type.ScriptExecuted:
                    ScriptEnded(int.Parse(message), false);
                    break;
                case PipeMessages.Type.ScriptReverted:
                    ScriptEnded(int.Parse(message), true);
                    break;
                case PipeMessages.Type.EnableRecovery:
                    // Nobody can press Retry in silent mode, so the run ends there.
                    ScriptFailed(message, !App.SilentMode);
                    break;
                case PipeMessages.Type.CloseInstallation:
                    ScriptFailed(message, false);
                    break;
                default:
                    Logger.Instance.Debug("InstallManager: unhandled script message " + type);
                    break;
            }
        }

        /// <summary>
        /// Goes on with the next script: forwards when installing, backwards when reverting, and
        /// back over the script that just ran when the run was cancelled meanwhile.
        /// </summary>
        private void ScriptEnded(int index, bool reverted)
        {
            lock (syncRoot)
            {
                // The installer was closed meanwhile.
                if (InstallState == InstallationState.Finished)
                {
                    scriptRunning = false;
                    return;
                }

                int next = reverted ? index - 1 : InstallState == InstallationState.Reverting ? index : index + 1;
                if (next < 0 || next >= App.Scripts.Scripts.Count)
                {
                    scriptRunning = false;
                    Forward(MessageType.ProgressRingHide);
                    Forward(MessageType.InstallButtonText, I18n.GetString("InstallManagerFinishButton"));
                    if (!reverted)
                    {
                        Forward(MessageType.ChecboxPanelShow);
                    }
                    InstallState = InstallationState.Finished;
                    return;
                }

                CurrentScriptIndex = next;
                Task.Run(() => RunScript());
            }
        }

        /// <summary>
        /// The error is forwarded before the state changes, so the silent installer knows of it when
        /// its wait ends.
        /// </summary>
        private void ScriptFailed(string localizationKey, bool recoverable)
        {
            lock (syncRoot)
            {
                scriptRunning = false;
                Forward(MessageType.ErrorMessage, I18n.GetString(localizationKey));
                Forward(MessageType.ProgressRingHide);
                if (recoverable)
                {
                    Forward(MessageType.ShowRecoverable);
                    InstallState = InstallationState.Stopped;
                }
                else
                {
                    // The button then closes the installer.
                    Forward(MessageType.InstallButtonText, I18n.GetString("InstallManagerFinishButton"));
                    InstallState = InstallationState.Finished;
                }
            }
        }

        /// <summary>
        /// The next RunScriptAsync, or the end of the running script, reverts the current script.
        /// </summary>
        public void CancelInstallation()
        {
            InstallState = InstallationState.Reverting;
            Forward(MessageType.ErrorMessage, I18n.GetString("InstallManagerInstallationCanceledMessage"));
        }

        /// <summary>
        /// Runs the after-install script with its options unless the installation failed, then
        /// closes the elevated copy and the installer.
        /// </summary>
        public void FinishInstallation(string scriptPath, Dictionary<string, string> options)
        {
            if (!App.InstallationFailed)
            {
                try
                {
                    PowerShellScripts.RunScript(scriptPath, options);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "InstallManager: the after-install options failed");
                }
            }
            CloseElevatedProcess();
            Forward(MessageType.CloseInstallation);
        }

        /// <summary>
        /// The installation ends with the elevated copy, so the window's close guard lets it close.
        /// The elevated copy takes the request once a script it runs has ended.
        /// </summary>
        public void CloseElevatedProcess()
        {
            Process process;
            lock (syncRoot)
            {
                process = elevatedProcess;
                elevatedProcess = null;
                InstallState = InstallationState.Finished;
            }

            if (process == null || process.HasExited)
            {
                return;
            }

            try
            {
                new PipeClient().Send(PipeMessages.Type.ExitRequest, string.Empty, PipeMessages.SytelixClientPipeName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "InstallManager: unable to close the elevated app");
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}
