/*
 * Runs the installer's window. It shows captions, errors, a progress ring and buttons in response
 * to messages raised by an InstallManager, and turns button clicks into calls on that manager. The
 * manager's ForwardMessage event is wired in the constructor, so each status change reaches the UI
 * through ForwardMessageFromScript, which moves the work onto the dispatcher with RunInUIThread.
 * What the install button does depends on InstallState: Started begins the script run, Running or
 * Stopped cancels and runs again, and Finished writes the after-install options. In server mode,
 * closing the window is held back while scripts are running or reverting.
 */
namespace Sytelix.Client.UWP.Terminal.Installer
{
    using Settings;
    using Draberel.Common.Logging;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using System.IO;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns the installation state and the current script index; every button handler reads or
        /// changes this object's InstallState before acting.
        /// </summary>
        private InstallManager installManager;

        /// <summary>
        /// Queues the action on the window's dispatcher without waiting, so handlers reached from
        /// other threads can touch controls safely; the caller returns before the action runs.
        /// </summary>
        private void RunInUIThread(Action action)
        {
            Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Subscribes to the manager before anything else, so messages raised by CheckVersion at
        /// the end of the constructor are already routed to the UI.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            installManager = new InstallManager();
            installManager.ForwardMessage += ForwardMessageFromScript;
            // Uninstall mode and install mode differ only in the localized welcome texts chosen
            // here and in the button caption set below.
            if (App.Uninstaller)
            {
                StepCaption.Content = I18n.GetString("ApplicationUninstallWelcomeMessage");
                ProgressCaption.Content = I18n.GetString("ApplicationUninstallWelcomeInfo");
            }
            else
            {
                StepCaption.Content = I18n.GetString("ApplicationWelcomeMessage");
                ProgressCaption.Content = I18n.GetString("ApplicationWelcomeInfo");
            }
            Closing += OnWindowClosing;

            LogoImage.Source = Utilities.LoadImageFromResources(global::Sytelix.Client.UWP.Terminal.Installer.Resources.Strings.Logo);

            // prepare ui
            if (App.Uninstaller)
            {
                InstallButton.Content = I18n.GetString("MainWindowInstallButtonUninstall");
            }
            else
            {
                // Only the install path checks versions; uninstall mode goes straight to waiting
                // for the button.
                installManager.CheckVersion();
            }
        }

        /// <summary>
        /// Outside server mode nothing is checked and the window closes right away.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (App.Server)
            {
                // While scripts run or revert, the close is cancelled at once and a confirmation
                // dialog decides later whether to close after all.
                if (installManager.InstallState == InstallationState.Running
                    || installManager.InstallState == InstallationState.Reverting)
                {
                    e.Cancel = true;
                    CustomDialog dlg = new CustomDialog(I18n.GetString("MainWindowCloseDialogCaption"), I18n.GetString((App.Uninstaller) ? "MainWindowCloseDialogtextUninstall" : "MainWindowCloseDialogtext"))
                    {
                        Owner = this
                    };
                    dlg.Show();
                    // Pins the minimum and maximum size to the size measured after Show, so the
                    // dialog cannot be resized.
                    dlg.MinWidth = dlg.MaxWidth = dlg.ActualWidth;
                    dlg.MinHeight = dlg.MaxHeight = dlg.ActualHeight;
                    dlg.Closing += (dialog, p) =>
                    {
                        CustomDialog d = dialog as CustomDialog;
                        if (d.Canceled)
                        {
                            e.Cancel = true;
                        }
                        else
                        {
                            // Confirming hides the recover button, stops the elevated process and
                            // queues a new Close; that close runs OnWindowClosing again.
                            ShowRecoverable(false);
                            installManager.CloseElevatedProcess();
                            RunInUIThread(() =>
                            {
                                Close();
                            });
                        }
                    };
                }
                else
                {
                    // With no active run, the elevated process is stopped and the close goes
                    // ahead.
                    installManager.CloseElevatedProcess();
                }
            }
        }

        private void WriteStepTitle(string message)
        {
            RunInUIThread(() =>
            {
                StepCaption.Content = message;
            });
        }

        /// <summary>
        /// Shows the full error text in its own dialog with only the non-yes button, since the
        /// inline label cuts long text with an ellipsis.
        /// </summary>
        private void ShowErrorDialog(string message)
        {
            RunInUIThread(() =>
            {
                CustomDialog dlg = new CustomDialog(I18n.GetString("MainWindowErrorText"), message)
                {
                    Owner = this
                };
                dlg.HideYesButton();
                dlg.Show();
                dlg.MinWidth = dlg.MaxWidth = dlg.ActualWidth;
                dlg.MinHeight = dlg.MaxHeight = dlg.ActualHeight;
            });
        }

        private void ShowRecoverable(bool show)
        {
            RunInUIThread(() =>
            {
                if (show)
                {
                    RecoverButton.Visibility = Visibility.Visible;
                }
                else
                {
                    RecoverButton.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void ClearError()
        {
            RunInUIThread(() =>
            {
                ErrorText.Content = "";
                ErrorDetailText.Content = "";
                UnsupportedOSHyperLink.Visibility = Visibility.Collapsed;
                ErrorHyperlink.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Picks a layout by comparing the message with localized strings: unsupported OS,
        /// cancelled, UAC or not elevated, any other text, or empty.
        /// </summary>
        private void WriteError(string message)
        {
            RunInUIThread(() =>
            {
                // The unsupported-OS text gets its own heading and a link to more information
                // instead of the details link.
                if (message == I18n.GetString("MainWindowNotSupportedOSDetail"))
                {
                    ErrorText.Content = I18n.GetString("MainWindowNotSupportedOS");
                    ErrorDetailText.Content = new AccessText() { Text = message, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
                    UnsupportedOSHyperLinkText.Content = I18n.GetString("UnsupportedOSHyperLinkTextContent");
                    UnsupportedOSHyperLink.Visibility = Visibility.Visible;
                    ErrorHyperlink.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (message == I18n.GetString("InstallManagerInstallationCanceledMessage"))
                    {
                        // A cancel is shown as a heading only, with no details and no links.
                        ErrorText.Content = I18n.GetString("InstallManagerInstallationCanceledMessage");
                        ErrorDetailText.Content = "";
                        UnsupportedOSHyperLink.Visibility = Visibility.Collapsed;
                        ErrorHyperlink.Visibility = Visibility.Collapsed;
                        return;
                    }
                    if (message == I18n.GetString("InstallManagerClosedUAC") || message == I18n.GetString("InstallManagerNotElevatedApp"))
                    {
                        // UAC and elevation messages show the details but no link, because there
                        // is nothing more to open.
                        ErrorText.Content = string.IsNullOrEmpty(message) ? string.Empty : I18n.GetString("MainWindowErrorText");
                        ErrorDetailText.Content = new AccessText() { Text = message, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
                        UnsupportedOSHyperLink.Visibility = Visibility.Collapsed;
                        ErrorHyperlink.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // Any other non-empty message gets the generic heading, the trimmed detail
                    // text and the details link; an empty string clears all three and hides the
                    // link, which is how RecoverButton_Click resets the panel.
                    if (!string.IsNullOrEmpty(message))
                    {
                        ErrorText.Content = I18n.GetString("MainWindowErrorText");
                        ErrorDetailText.Content = new AccessText() { Text = message, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
                        ErrorHyperlinkText.Content = I18n.GetString("ErrorHyperlinkTextContent");
                    }
                    else
                    {
                        ErrorText.Content = null;
                        ErrorDetailText.Content = null;
                        ErrorHyperlinkText.Content = null;
                    }
                    UnsupportedOSHyperLink.Visibility = Visibility.Collapsed;
                    ErrorHyperlink.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
                }
            });
        }

        private void WriteStepDetail(string message)
        {
            RunInUIThread(() =>
            {
                ProgressCaption.Content = message;
            });
        }

        /// <summary>
        /// Maps each manager message type to a UI change; each branch reaches controls only through
        /// RunInUIThread, so it works from any thread.
        /// </summary>
        private void ForwardMessageFromScript(InstallManager.MessageType type, string message)
        {
            switch (type)
            {
                case InstallManager.MessageType.InstallButtonText:
                    RunInUIThread(() =>
                    {
                        InstallButton.Visibility = Visibility.Visible;
                        InstallButton.Content = message;
                    });
                    break;
                case InstallManager.MessageType.HideInstallButton:
                    RunInUIThread(() =>
                    {
                        InstallButton.Visibility = Visibility.Hidden;
                    });
                    break;

                case InstallManager.MessageType.StepCaption:
                    WriteStepTitle(message);
                    break;

                case InstallManager.MessageType.StepDetailCaption:
                    WriteStepDetail(message);
                    break;

                case InstallManager.MessageType.ClearMessage:
                    ClearError();
                    break;

                case InstallManager.MessageType.ErrorMessage:
                    // Empty error messages are not logged but still go through WriteError, which
                    // then clears the error panel.
                    if (!string.IsNullOrEmpty(message))
                    {
                        Logger.Instance.Error(message);
                    }
                    WriteError(message);
                    // Marks the run as failed for the rest of the app and stops the progress ring,
                    // because no further steps will report progress.
                    App.InstallationFailed = true;
                    RunInUIThread(() => { ProgressRing.Visibility = Visibility.Hidden; });
                    break;

                case InstallManager.MessageType.ShowRecoverable:
                    ShowRecoverable(true);
                    break;

                case InstallManager.MessageType.CloseInstallation:
                    RunInUIThread(() =>
                    {
                        Close();
                    });

                    break;
                case InstallManager.MessageType.ChecboxPanelShow:
                    RunInUIThread(() =>
                    {
                        CheckboxGroup.Visibility = Visibility.Visible;
                        // WriteStepTitle queues a second dispatcher call, so the success title
                        // appears just after the checkbox panel.
                        WriteStepTitle(I18n.GetString("ApplicationSuccessfullInstallation"));
                    });
                    break;
                case InstallManager.MessageType.ProgressRingVisible:
                    RunInUIThread(() =>
                    {
                        ProgressRing.Visibility = Visibility.Visible;
                    });
                    break;
                case InstallManager.MessageType.ProgressRingHide:
                    RunInUIThread(() =>
                    {
                        ProgressRing.Visibility = Visibility.Hidden;
                    });
                    break;
                // Unknown message types are only logged at debug level and change nothing on
                // screen.
                default:
                    Logger.Instance.Debug("Unhandled manager message");
                    break;
            }
        }

        /// <summary>
        /// Retries after a failure: clears the error panel, resets the failure flag, sets the state
        /// to Running and starts the script run again without changing CurrentScriptIndex.
        /// </summary>
        private void RecoverButton_Click(object sender, RoutedEventArgs e)
        {
            WriteError("");
            ShowRecoverable(false);
            App.InstallationFailed = false;
            installManager.InstallState = InstallationState.Running;
            installManager.RunScriptAsync();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            switch (installManager.InstallState)
            {
                case InstallationState.Finished:
                    // Values are PowerShell boolean literals; for example an unchecked or null
                    // shortcut checkbox gives "CreateShortcut" = "$false", because a null
                    // IsChecked becomes false before the ternary.
                    installManager.FinishInstallation(Path.Combine(App.InstallDirectory, App.AppDirectory, App.InstallFolder, App.AfterInstallOptionFileName), new System.Collections.Generic.Dictionary<string, string>
                    {
                        {"CreateShortcut", CreateDesktopShortcut.IsChecked ?? default(bool)?"$true":"$false" },
                        {"RunAppx",  RunAfterFinish.IsChecked ?? default(bool)?"$true":"$false"},
                        {"Uninstaller", App.Uninstaller?"$true":"$false" }
                    });
                    break;
                // For a running or stopped run the button asks for cancellation, hides a visible
                // recover button, then calls RunScriptAsync again.
                case InstallationState.Running:
                case InstallationState.Stopped:
                    installManager.CancelInstallation();
                    if (RecoverButton.Visibility == Visibility.Visible)
                    {
                        ShowRecoverable(false);
                    }
                    installManager.RunScriptAsync();
                    break;

                case InstallationState.Started:

                    // Uninstalling reverts from the last script, so with 3 scripts the index
                    // starts at 2; installing starts at index 0.
                    if (App.Uninstaller)
                    {
                        installManager.InstallState = InstallationState.Reverting;
                        if (App.Scripts.Scripts.Count > 0)
                        {
                            installManager.CurrentScriptIndex = App.Scripts.Scripts.Count - 1;
                        }
                        if (App.Scripts.Scripts.Count > 0)
                        {
                            // The script event is hooked to the manager only when there are
                            // scripts to run; with an empty list the state changes but nothing
                            // runs.
                            PowerShellScripts.ForwardMessage += installManager.ForwardMessageFromScript;
                            installManager.RunScriptAsync();
                        }
                    }
                    else
                    {
                        installManager.InstallState = InstallationState.Running;
                        installManager.CurrentScriptIndex = 0;
                        if (App.Scripts.Scripts.Count > 0)
                        {
                            PowerShellScripts.ForwardMessage += installManager.ForwardMessageFromScript;
                            installManager.RunScriptAsync();
                        }
                    }
                    break;

                default:
                    return;
            }

        }

        private void ErrorHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link is visible only after WriteError stored an AccessText for a non-empty
            // message, so the cast finds the full text there.
            ShowErrorDialog((ErrorDetailText.Content as AccessText).Text);
        }

        private void UnsupportedOSHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link's URI to Process.Start so the system opens it, and marks the
            // navigation handled so the window does not navigate itself.
            Process.Start(new ProcessStartInfo(e.Uri.OriginalString));
            e.Handled = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // In server mode, an install is checked for an existing package folder under the local
            // application data folder.
            if (App.Server && !App.RunAsUninstaller)
            {
                string pkgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\B158BDD8.SytelixTerminal_kaaqb1ec1n05t");
                if (Directory.Exists(pkgPath))
                {
                    // The install button stays disabled until the override dialog closes;
                    // cancelling it closes the installer.
                    InstallButton.IsEnabled = false;
                    CustomDialog dlg = new CustomDialog(I18n.GetString("MainWindowOverrideDialogCaption"), I18n.GetString("MainWindowOverrideDialogText"))
                    {
                        Owner = this
                    };
                    dlg.Show();
                    dlg.MinWidth = dlg.MaxWidth = dlg.ActualWidth;
                    dlg.MinHeight = dlg.MaxHeight = dlg.ActualHeight;
                    dlg.Closing += (dialog, p) =>
                    {
                        InstallButton.IsEnabled = true;
                        CustomDialog d = dialog as CustomDialog;
                        if (d.Canceled)
                        {
                            RunInUIThread(() =>
                            {
                                Close();
                            });
                        }
                    };
                }
            }
        }

    }
}
