namespace Sytelix.Client.UWP.Terminal.Installer
{
    /// <summary>
    /// News: silent mode before anything ran. Started: the window waits for Install. Running and
    /// Reverting: scripts execute or revert. Stopped: a repeatable failure waits for Retry.
    /// Finished: nothing more runs.
    /// </summary>
    public enum InstallationState
    {
        News,
        Started,
        Running,
        Stopped,
        Reverting,
        Finished
    }
}
