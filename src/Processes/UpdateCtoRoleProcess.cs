/*
 * Grants read privileges on the target organization for the entities that a run touches.
 * User-owned entities get basic depth and organization-owned entities get global depth. The
 * constructor stores the target metadata and connection and registers one tracker. Process reads
 * the target version, builds the entity list from the target entity information and the
 * configuration, and splits that list by ownership type using the metadata. It then makes two
 * ExtendPrivileges calls in turn before marking both trackers finished.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;

namespace CrmToOnline.Processes
{
    public sealed class UpdateCtoRoleProcess : CtoProcess
    {
       private readonly EntityMetadata[] _targetMetadata;
       private readonly TargetCrmConnection _targetConnection;

        private readonly ProgressTracker _updateCtoRoleTracker = new ProgressTracker("Update CTO Role", 1);

        public override string Name { get; } = "UpdateCtoRole";

        public UpdateCtoRoleProcess(EntityMetadata[] targetMetadata, TargetCrmConnection targetConnection) : base(CtoStage.Administration, "UpdateCtoRole")
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            _targetMetadata = targetMetadata;
            _targetConnection = targetConnection;

            // Wraps the single step tracker, and Process always sets this status together with the
            // step's own status.
            EntityProgressTracker = new EntityProgressTracker("Update CTO Role", null, null, new[] 
            {
                _updateCtoRoleTracker,
            });

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }

        public override async Task Process()
        {
            Tracing.Trace("Start", 1, TracingCategory.Timing, Name);
            _updateCtoRoleTracker.Status = ProcessStatus.Running;
            EntityProgressTracker.Status = ProcessStatus.Running;

         // Only the major version is kept and compared with MinimumCrmVersion, so an entity with a
         // minimum of 9 is skipped when the target reports 8.x.
         int targetCrmVersion = (await _targetConnection.GetCrmVersion()).Major;
         Tracing.Trace("targetCrmVersion", 1, TracingCategory.Values, Name, targetCrmVersion);

         // An entity qualifies if it is not excluded, and if it is experimental only when listed
         // in ExperimentalEntities. It also needs an update or create order, must be in
         // UpdateSingleEntity when that list is set (a null list filters nothing), and must be
         // supported by the target version. Listed experimental entities that are absent from the
         // target information are appended as well.
         var effectedEntities = EntityInformationCollection.Target.Where(ei => ei.IsExcluded == false
                                                                           && (ei.IsExperimental == false || Configuration.ExperimentalEntities.Contains(ei.EntityName))
                                                                           && (ei.UpdateOrder.HasValue || ei.CreateOrder.HasValue)
                                                                           && (Configuration.UpdateSingleEntity?.Contains(ei.EntityName) ?? true)
                                                                           && ei.MinimumCrmVersion <= targetCrmVersion)
                                                                           .Select(item => item.EntityName)
                                                           .Concat(Configuration.ExperimentalEntities.Where(etn => EntityInformationCollection.Target.Contains(etn) == false
                                                                                                                && (Configuration.UpdateSingleEntity?.Contains(etn) ?? true))).ToList();
         Tracing.Trace("effectedEntities", 1, TracingCategory.Values, Name, effectedEntities);

         // Names that have no metadata entry are dropped here, and entities of any other ownership
         // type receive no privilege in either call.
         var userOwnedCustomEntities = _targetMetadata.Where(item => effectedEntities.Contains(item.LogicalName) && item.OwnershipType == OwnershipTypes.UserOwned)
                                                      .Select(item => item.LogicalName)
                                                      .ToList();
         Tracing.Trace("userOwnedCustomEntities", 1, TracingCategory.Values, Name, userOwnedCustomEntities);

         await _targetConnection.ExtendPrivileges(userOwnedCustomEntities, new[] { PrivilegeType.Read }, PrivilegeDepth.Basic);

         var organizationOwnedCustomEntities = _targetMetadata.Where(item => effectedEntities.Contains(item.LogicalName) && item.OwnershipType == OwnershipTypes.OrganizationOwned)
                                                              .Select(item => item.LogicalName)
                                                              .ToList();
         Tracing.Trace("organizationOwnedCustomEntities", 1, TracingCategory.Values, Name, organizationOwnedCustomEntities);

         // Organization-owned records have no owning user, so read access is granted at global
         // depth.
         await _targetConnection.ExtendPrivileges(organizationOwnedCustomEntities, new[] { PrivilegeType.Read }, PrivilegeDepth.Global);

            // Reached only after both privilege calls complete, so the single step counts as done
            // only when both are applied.
            _updateCtoRoleTracker.IncrementCurrent(1);
            _updateCtoRoleTracker.Status = ProcessStatus.Finished;
            EntityProgressTracker.Status = ProcessStatus.Finished;

            Tracing.Trace("End", 1, TracingCategory.Timing, Name);
        }
    }
}
