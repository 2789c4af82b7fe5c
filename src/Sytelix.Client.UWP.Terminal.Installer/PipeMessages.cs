namespace Sytelix.Client.UWP.Terminal.Installer
{
    using System;

    /// <summary>
    /// A pipe message is "Type|payload". The visible installer listens on SytelixServerPipeName and
    /// the elevated copy on SytelixClientPipeName.
    /// </summary>
    public static class PipeMessages
    {
        public enum Type
        {
            ExecuteScript,
            RevertScript,
            ExitRequest,
            EnableRecovery,
            CloseInstallation,
            ElevatedAppConnected,
            ErrorMessage,
            StepCaption,
            StepDetailCaption,
            ScriptExecuted,
            ScriptReverted
        }

        private const char Separator = '|';

        /// <summary>
        /// Unique to the run, so two installers never share a pipe; the elevated copy gets both names
        /// from its arguments.
        /// </summary>
        public static string SytelixClientPipeName { get; set; } = "SytelixInstallerClient_" + App.ApplicationInstanceGuid;

        public static string SytelixServerPipeName { get; set; } = "SytelixInstallerServer_" + App.ApplicationInstanceGuid;

        public static string JoinMessage(Type type, string message)
        {
            return type.ToString() + Separator + message;
        }

        /// <summary>
        /// Only the first separator splits, so the payload may hold more of them. An unknown type
        /// throws.
        /// </summary>
        public static Tuple<Type, string> SplitMessage(string message)
        {
            int index = message.IndexOf(Separator);
            string type = index < 0 ? message : message.Substring(0, index);
            return Tuple.Create((Type)Enum.Parse(typeof(Type), type), index < 0 ? string.Empty : message.Substring(index + 1));
        }
    }
}
