namespace Sytelix.Client.UWP.Terminal.Installer
{
    using System.IO.Pipes;
    using System.Text;

    /// <summary>
    /// Sends each message over a connection of its own; the server reads until this side closes.
    /// </summary>
    public class PipeClient
    {
        private const int ConnectTimeout = 10000;

        /// <summary>
        /// A null pipe name sends to the visible installer. Throws TimeoutException when nobody
        /// listens in time.
        /// </summary>
        public void Send(PipeMessages.Type type, string message, string pipeName = null)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName ?? PipeMessages.SytelixServerPipeName, PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeout);
                byte[] data = Encoding.UTF8.GetBytes(PipeMessages.JoinMessage(type, message));
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
            }
        }
    }
}
