/*
 * Reloads and returns all entity metadata for one named connection, tracked as a single-step
 * pre-check item. Process resets the connection's MetadataCache before reading every entity from
 * it, so the result reflects the server at call time rather than earlier cached entries. The
 * single step counts once that load returns.
 */
using CrmToOnline.Connection;
using CrmToOnline.UserControls;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public class RetrieveMetadata : CtoProcess<Microsoft.Xrm.Sdk.Metadata.EntityMetadata[]>
    {
        private readonly ProgressTracker _tracker;
        private readonly CrmConnection _connection;
        public override string Name { get; } = "RetrieveMetadata";

        public RetrieveMetadata(string connectionName, CrmConnection connection) : base(CtoStage.PreCheck, "RetrieveMetadata", connectionName)
        {
            _connection = connection;
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            // A total of 1, because the whole metadata load counts as one step.
            _tracker = new ProgressTracker("Getting Metadata", 1);
            EntityProgressTracker = new EntityProgressTracker("Metadata " + connectionName, _tracker);
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);

        }

        public override async Task<Microsoft.Xrm.Sdk.Metadata.EntityMetadata[]> Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            EntityProgressTracker.Status = ProcessStatus.Running;
            _tracker.Status = ProcessStatus.Running;
            // Reset must finish before RetrieveAllEntities, or earlier cached metadata could be
            // returned.
            await _connection.MetadataCache.Reset();
            var metadata = await _connection.MetadataCache.RetrieveAllEntities();
            // Reached only after the load succeeds, so a failing load leaves the step uncounted.
            _tracker.IncrementCurrent();
            _tracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;
            Tracing.Trace("End", 1, TracingCategory.Timing, Name);

            return metadata;
        }
    }
}
