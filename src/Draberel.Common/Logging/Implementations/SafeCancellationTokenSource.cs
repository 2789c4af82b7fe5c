using System.Threading;

namespace Draberel.Common.Logging.Implementations
{
    /// <summary>
    /// Cancels like CancellationTokenSource, but what the token's callbacks throw, or a source that
    /// is already disposed, never reaches the flush that calls Cancel.
    /// </summary>
    public class SafeCancellationTokenSource : CancellationTokenSource
    {
        public new void Cancel(bool throwOnFirstException)
        {
            try
            {
                base.Cancel(throwOnFirstException);
            }
            catch
            {
                // ignore
            }
        }
    }
}
