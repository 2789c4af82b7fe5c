/*
 * Event Hubs client abstraction: CreateBatch yields an IEventDataAdapter that Send transmits,
 * while Close and Recreate handle the connection by connection string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Draberel.Common.Logging.Implementations
{
    public interface IEventHubClient
    {
        Task Close();
        Task Recreate(string connectionString);
        ValueTask<IEventDataAdapter> CreateBatch(CancellationToken cancellationToken = default);
        Task Send(IEventDataAdapter eventBatch, CancellationToken cancellationToken = default);
    }
}
