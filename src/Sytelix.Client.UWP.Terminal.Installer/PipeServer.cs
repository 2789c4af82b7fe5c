namespace Sytelix.Client.UWP.Terminal.Installer
{
    using Draberel.Common.Logging;
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Takes connections one after another on a background thread, which ends with the process,
    /// and raises PipeMessage on that thread for each whole message.
    /// </summary>
    public class PipeServer
    {
        public delegate void PipeMessageHandler(string message);

        public event PipeMessageHandler PipeMessage;

        /// <summary>
        /// The first pipe is made here, so a name that can't be used throws to the caller.
        /// </summary>
        public void Listen(string pipeName)
        {
            NamedPipeServerStream pipe = CreatePipe(pipeName);
            new Thread(() => Run(pipeName, pipe)) { IsBackground = true, Name = "PipeServer " + pipeName }.Start();
        }

        /// <summary>
        /// The elevated copy's pipe must take writes from the installer that is not elevated, so
        /// every authenticated user may read and write; the owner may also make the next instance.
        /// </summary>
        private static NamedPipeServerStream CreatePipe(string pipeName)
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
        }

        private void Run(string pipeName, NamedPipeServerStream pipe)
        {
            while (true)
            {
                string message = null;
                try
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe, Encoding.UTF8))
                    {
                        message = reader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "PipeServer: unable to read a message from " + pipeName);
                    pipe.Dispose();
                }

                try
                {
                    // The next pipe listens before the message is handled, so a sender does not
                    // wait for a long handler such as a script run.
                    pipe = CreatePipe(pipeName);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "PipeServer: stopped listening on " + pipeName);
                    return;
                }

                if (!string.IsNullOrEmpty(message))
                {
                    try
                    {
                        PipeMessage?.Invoke(message);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "PipeServer: the message handler failed: " + message);
                    }
                }
            }
        }
    }
}
