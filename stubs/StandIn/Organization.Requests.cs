// Stands in for the organization service of a Dynamics CRM organization: the requests that the program sends,
// answered from the data of the in-memory organization with the typed responses of the SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmToOnline.StandIn
{
    internal sealed partial class Organization
    {
        /// <summary>Executes a request as <paramref name="callerId" /> (Guid.Empty: the calling user).</summary>
        /// <exception cref="FaultException{OrganizationServiceFault}">The organization service's fault.</exception>
        public OrganizationResponse Execute(OrganizationRequest request, Guid callerId)
        {
            lock (_lock)
            {
                try
                {
                    return Run(request, callerId == Guid.Empty ? UserId : callerId);
                }
                catch (Exception exception) when (!(exception is FaultException<OrganizationServiceFault>))
                {
                    throw AsFault(exception);
                }
            }
        }

        private static FaultException<OrganizationServiceFault> AsFault(Exception exception) =>
            exception as FaultException<OrganizationServiceFault>
            ?? Fault(new OrganizationServiceFault { ErrorCode = InvalidArgument, Message = exception.Message, TraceText = exception.ToString() });

        private OrganizationResponse Run(OrganizationRequest request, Guid caller)
        {
            switch (request)
            {
                case WhoAmIRequest _:
                    return Respond(new WhoAmIResponse(), request, ("UserId", caller),
                        ("BusinessUnitId", Find("systemuser", caller)?.GetAttributeValue<EntityReference>("businessunitid")?.Id ?? Guid.Empty),
                        ("OrganizationId", Table("organization").Keys.FirstOrDefault()));
                case RetrieveVersionRequest _:
                    return Respond(new RetrieveVersionResponse(), request, ("Version", Version));
                case IsDataEncryptionActiveRequest _:
                    return Respond(new IsDataEncryptionActiveResponse(), request, ("IsActive", DataEncryption));
                case RetrieveAllEntitiesRequest _:
                    return Respond(new RetrieveAllEntitiesResponse(), request, ("EntityMetadata", Metadata.Entities), ("Timestamp", Version));
                case RetrieveEntityRequest r:
                    return Respond(new RetrieveEntityResponse(), request, ("EntityMetadata", EntityMetadata(r.LogicalName)));
                case CreateRequest r:
                    return Respond(new CreateResponse(), request, ("id", Create(r.Target, caller)));
                case RetrieveRequest r:
                    return Respond(new RetrieveResponse(), request, ("Entity", Project(Find(r.Target), r.ColumnSet, true)));
                case RetrieveMultipleRequest r:
                    return Respond(new RetrieveMultipleResponse(), request, ("EntityCollection", RetrieveMultiple(r.Query, caller)));
                case UpdateRequest r:
                    Update(r.Target, caller);
                    return Respond(new UpdateResponse(), request);
                case DeleteRequest r:
                    Find(r.Target);
                    // Only the record itself is removed here: rows in intersect, list, team or
                    // access tables that name it stay, and no cascade runs, whereas the
                    // organization service applies the delete cascade of each relationship to
                    // related records.
                    Table(r.Target.LogicalName).Remove(r.Target.Id);
                    return Respond(new DeleteResponse(), request);
                case UpsertRequest r:
                    // Upsert finds the record only by its id or its primary id attribute; the
                    // KeyAttributes of the target, which the organization service uses to match by
                    // alternate key, are ignored here.
                    var id = r.Target.Id != Guid.Empty ? r.Target.Id : r.Target.GetAttributeValue<Guid?>(EntityMetadata(r.Target.LogicalName).PrimaryIdAttribute) ?? Guid.Empty;
                    var exists = Find(r.Target.LogicalName, id) != null;
                    if (exists)
                    {
                        Update(r.Target, caller);
                    }
                    else
                    {
                        id = Create(r.Target, caller);
                    }
                    return Respond(new UpsertResponse(), request, ("RecordCreated", !exists), ("Target", new EntityReference(r.Target.LogicalName, id)));
                case AssociateRequest r:
                    Associate(r.Target, r.Relationship, r.RelatedEntities, true);
                    return Respond(new AssociateResponse(), request);
                case DisassociateRequest r:
                    Associate(r.Target, r.Relationship, r.RelatedEntities, false);
                    return Respond(new DisassociateResponse(), request);
                case SetStateRequest r:
                    SetState(r.EntityMoniker, r.State.Value, r.Status?.Value ?? -1, caller);
                    return Respond(new SetStateResponse(), request);
                case AssignRequest r:
                    // Only ownerid changes in this stub; the organization service also moves the
                    // record's owning business unit and applies the assign cascade of its
                    // relationships.
                    Change(r.Target, caller, record => record["ownerid"] = Copy(r.Assignee));
                    return Respond(new AssignResponse(), request);
                case GrantAccessRequest r:
                    GrantAccess(r.Target, r.PrincipalAccess.Principal, (int)r.PrincipalAccess.AccessMask);
                    return Respond(new GrantAccessResponse(), request);
                case AddPrivilegesRoleRequest r:
                    SetRolePrivileges(r.RoleId, r.Privileges, false);
                    return Respond(new AddPrivilegesRoleResponse(), request);
                case ReplacePrivilegesRoleRequest r:
                    SetRolePrivileges(r.RoleId, r.Privileges, true);
                    return Respond(new ReplacePrivilegesRoleResponse(), request);
                case AddUserToRecordTeamRequest r:
                    return Respond(new AddUserToRecordTeamResponse(), request, ("AccessTeamId", AddUserToRecordTeam(r.Record, r.SystemUserId, r.TeamTemplateId, caller)));
                case AddListMembersListRequest r:
                    Find(new EntityReference("list", r.ListId));
                    foreach (var memberId in r.MemberIds)
                    {
                        var member = _tables.Where(table => table.Value.ContainsKey(memberId)).Select(table => table.Key).FirstOrDefault()
                                     ?? throw Fault($"List member {memberId} Does Not Exist", ObjectDoesNotExist);
                        AddItem("listmember", ("listid", r.ListId), ("entityid", memberId), ("entitytype", member));
                    }
                    return Respond(new AddListMembersListResponse(), request);
                case AddItemCampaignRequest r:
                    Find(new EntityReference(r.EntityName, r.EntityId));
                    return Respond(new AddItemCampaignResponse(), request,
                        ("CampaignItemId", AddItem("campaignitem", ("campaignid", r.CampaignId), ("entityid", r.EntityId), ("entitytype", r.EntityName))));
                case AddItemCampaignActivityRequest r:
                    Find(new EntityReference(r.EntityName, r.ItemId));
                    return Respond(new AddItemCampaignActivityResponse(), request,
                        ("CampaignActivityItemId", AddItem("campaignactivityitem", ("campaignactivityid", r.CampaignActivityId), ("itemid", r.ItemId), ("itemobjecttypecode", r.EntityName))));
                case UnlockSalesOrderPricingRequest r:
                    Change(new EntityReference("salesorder", r.SalesOrderId), caller, record => record["ispricelocked"] = false);
                    return Respond(new UnlockSalesOrderPricingResponse(), request);
                case UnlockInvoicePricingRequest r:
                    Change(new EntityReference("invoice", r.InvoiceId), caller, record => record["ispricelocked"] = false);
                    return Respond(new UnlockInvoicePricingResponse(), request);
                case ExecuteMultipleRequest r:
                    return ExecuteMultiple(r, caller);
                case ExecuteTransactionRequest r:
                    return ExecuteTransaction(r, caller);
                default:
                    // Messages not listed in this switch fail with a fault here, while the
                    // organization service handles them.
                    throw Fault($"The request {request.RequestName} is not supported by the CRM stand-in.");
            }
        }

        private static OrganizationResponse Respond(OrganizationResponse response, OrganizationRequest request, params (string key, object value)[] results)
        {
            response.ResponseName = request.RequestName;
            foreach (var (key, value) in results)
            {
                response.Results[key] = value;
            }
            return response;
        }

        private EntityMetadata EntityMetadata(string logicalName) =>
            Metadata.Find(logicalName) ?? throw Fault($"Could not find entity with name {logicalName}.", EntityDoesNotExist);

        #region Records

        private Guid Create(Entity target, Guid caller)
        {
            var metadata = EntityMetadata(target.LogicalName);
            var id = target.Id != Guid.Empty ? target.Id : target.GetAttributeValue<Guid?>(metadata.PrimaryIdAttribute) ?? Guid.NewGuid();
            if (Find(target.LogicalName, id) != null)
            {
                throw Fault($"Cannot insert duplicate key: {target.LogicalName} With Id = {id} exists.", DuplicateRecord);
            }
            var record = NewRecord(target.LogicalName, id);
            // Attributes are copied without checking them against the entity's metadata, so a name
            // or type the organization service would reject is stored as given. Related entities
            // of the target are not created or associated, as the organization service does for a
            // deep insert; only the attributes of the plug-in parameter record are merged into
            // this record.
            Write(record, target);
            record[metadata.PrimaryIdAttribute] = id;
            Stamp(record, caller, DateTime.UtcNow, true);
            Put(record);
            return id;
        }

        private void Update(Entity target, Guid caller)
        {
            var metadata = EntityMetadata(target.LogicalName);
            var id = target.Id != Guid.Empty ? target.Id : target.GetAttributeValue<Guid?>(metadata.PrimaryIdAttribute) ?? Guid.Empty;
            var record = CopyOf(Find(new EntityReference(target.LogicalName, id)));
            Stamp(record, caller, DateTime.UtcNow, false, Write(record, target));
            Put(record);
        }

        /// <summary>
        ///     Writes the attributes of <paramref name="source" /> into <paramref name="record" />, and those of the
        ///     CrmToOnline plug-in parameter record among its related entities (createdon, modifiedon, ... that the
        ///     CrmToOnline plug-ins of a target write into the record).
        /// </summary>
        /// <returns>The names of the attributes written.</returns>
        private static ICollection<string> Write(Entity record, Entity source)
        {
            var parameters = source.RelatedEntities.SelectMany(related => related.Value.Entities)
                .Where(related => related.LogicalName == "systemuser" && related.Id == PlugInParameterRecordId);
            var written = new HashSet<string>();
            foreach (var attribute in source.Attributes.Concat(parameters.SelectMany(parameter => parameter.Attributes)))
            {
                if (attribute.Value == null)
                {
                    record.Attributes.Remove(attribute.Key);
                }
                else
                {
                    record[attribute.Key] = Copy(attribute.Value);
                }
                written.Add(attribute.Key);
            }
            return written;
        }

        /// <summary>Replaces a record by a changed copy, stamped as modified by <paramref name="caller" />.</summary>
        private Entity Change(EntityReference reference, Guid caller, Action<Entity> change)
        {
            var record = CopyOf(Find(reference));
            change(record);
            Stamp(record, caller, DateTime.UtcNow, false, new string[0]);
            Put(record);
            return record;
        }

        private void SetState(EntityReference reference, int state, int status, Guid caller)
        {
            var statusMetadata = Metadata.Attribute(reference.LogicalName, "statuscode") as StatusAttributeMetadata
                                 ?? throw Fault($"{reference.LogicalName} has no state.");
            status = status == -1 ? DefaultStatus(reference.LogicalName, state)?.Value ?? -1 : status;
            if (!statusMetadata.OptionSet.Options.OfType<StatusOptionMetadata>().Any(option => option.Value == status && option.State == state))
            {
                throw Fault($"{status} is not a valid status code for state code {reference.LogicalName}State.{state}");
            }
            Change(reference, caller, record =>
            {
                record["statecode"] = new OptionSetValue(state);
                record["statuscode"] = new OptionSetValue(status);
            });
        }

        #endregion

        #region Relationships and security

        private static Guid? IdOf(object value) => value is Guid id ? id : (value as EntityReference)?.Id;

        private Entity FindRow(string entityName, params (string attribute, Guid id)[] keys) =>
            Table(entityName).Values.FirstOrDefault(row => keys.All(key => IdOf(row.GetAttributeValue<object>(key.attribute)) == key.id));

        private void Associate(EntityReference target, Relationship relationship, EntityReferenceCollection relatedEntities, bool associate)
        {
            var metadata = Metadata.ManyToMany(relationship.SchemaName)
                           ?? throw Fault($"The N:N relationship {relationship.SchemaName} does not exist.", EntityDoesNotExist);
            Find(target);
            foreach (var related in relatedEntities)
            {
                Find(related);
                var targetFirst = target.LogicalName == metadata.Entity1LogicalName && relationship.PrimaryEntityRole != EntityRole.Referenced;
                var (one, two) = targetFirst ? (target, related) : (related, target);
                var row = FindRow(metadata.IntersectEntityName, (metadata.Entity1IntersectAttribute, one.Id), (metadata.Entity2IntersectAttribute, two.Id));
                if (associate && row != null)
                {
                    throw Fault($"Cannot insert duplicate key: {one.LogicalName} {one.Id} and {two.LogicalName} {two.Id} are associated in {metadata.SchemaName}.", DuplicateRecord);
                }
                if (associate)
                {
                    AddItem(metadata.IntersectEntityName, (metadata.Entity1IntersectAttribute, one.Id), (metadata.Entity2IntersectAttribute, two.Id));
                }
                else if (row != null)
                {
                    Table(row.LogicalName).Remove(row.Id);
                }
            }
        }

        /// <summary>Adds a record that joins two records (or returns the one that does), the third value being a logical name.</summary>
        private Guid AddItem(string entityName, (string name, Guid id) first, (string name, Guid id) second, (string name, string value)? type = null)
        {
            var row = FindRow(entityName, first, second);
            if (row == null)
            {
                row = NewRecord(entityName);
                row[first.name] = first.id;
                row[second.name] = second.id;
                if (type.HasValue)
                {
                    row[type.Value.name] = type.Value.value;
                }
                Put(row);
            }
            return row.Id;
        }

        private void GrantAccess(EntityReference target, EntityReference principal, int accessMask)
        {
            Find(target);
            Find(principal);
            var existing = FindRow("principalobjectaccess", ("objectid", target.Id), ("principalid", principal.Id));
            var row = existing == null ? NewRecord("principalobjectaccess") : CopyOf(existing);
            row["objectid"] = target.Id;
            row["objecttypecode"] = target.LogicalName;
            row["principalid"] = principal.Id;
            row["principaltypecode"] = principal.LogicalName;
            row["accessrightsmask"] = (existing?.GetAttributeValue<int>("accessrightsmask") ?? 0) | accessMask;
            Put(row);
        }

        private void SetRolePrivileges(Guid roleId, RolePrivilege[] privileges, bool replace)
        {
            Find(new EntityReference("role", roleId));
            if (replace)
            {
                foreach (var row in Table("roleprivileges").Values.Where(row => IdOf(row.GetAttributeValue<object>("roleid")) == roleId).ToList())
                {
                    Table("roleprivileges").Remove(row.Id);
                }
            }
            foreach (var privilege in privileges)
            {
                Find(new EntityReference("privilege", privilege.PrivilegeId));
                var existing = FindRow("roleprivileges", ("roleid", roleId), ("privilegeid", privilege.PrivilegeId));
                var row = existing == null ? NewRecord("roleprivileges") : CopyOf(existing);
                row["roleid"] = roleId;
                row["privilegeid"] = privilege.PrivilegeId;
                row["privilegedepthmask"] = 1 << (int)privilege.Depth;
                Put(row);
            }
        }

        private Guid AddUserToRecordTeam(EntityReference record, Guid userId, Guid teamTemplateId, Guid caller)
        {
            Find(record);
            Find(new EntityReference("systemuser", userId));
            var team = Table("team").Values.FirstOrDefault(row => row.GetAttributeValue<OptionSetValue>("teamtype")?.Value == 1
                                                                   && IdOf(row.GetAttributeValue<object>("regardingobjectid")) == record.Id
                                                                   && IdOf(row.GetAttributeValue<object>("teamtemplateid")) == teamTemplateId);
            if (team == null)
            {
                team = NewRecord("team");
                team["name"] = $"{record.Id}+{teamTemplateId}";
                team["teamtype"] = new OptionSetValue(1);
                team["regardingobjectid"] = Copy(record);
                team["teamtemplateid"] = new EntityReference("teamtemplate", teamTemplateId);
                team["businessunitid"] = Copy(Find("systemuser", caller)?.GetAttributeValue<EntityReference>("businessunitid"));
                Stamp(team, caller, DateTime.UtcNow, true);
                Put(team);
            }
            AddItem("teammembership", ("teamid", team.Id), ("systemuserid", userId));
            return team.Id;
        }

        #endregion

        #region Batches

        private OrganizationResponse ExecuteMultiple(ExecuteMultipleRequest request, Guid caller)
        {
            var items = new ExecuteMultipleResponseItemCollection();
            var faulted = false;
            for (var index = 0; index < request.Requests.Count; index++)
            {
                try
                {
                    // Each inner request goes straight to Run, so a nested ExecuteMultiple or
                    // ExecuteTransaction is run here, and batches of any size are accepted; the
                    // organization service rejects a nested ExecuteMultiple and faults a batch
                    // above its size limit.
                    var response = Run(request.Requests[index], caller);
                    if (request.Settings?.ReturnResponses == true)
                    {
                        items.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Response = response });
                    }
                }
                catch (Exception exception)
                {
                    faulted = true;
                    items.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Fault = AsFault(exception).Detail });
                    if (request.Settings?.ContinueOnError != true)
                    {
                        break;
                    }
                }
            }
            return Respond(new ExecuteMultipleResponse(), request, ("Responses", items), ("IsFaulted", faulted));
        }

        private OrganizationResponse ExecuteTransaction(ExecuteTransactionRequest request, Guid caller)
        {
            var snapshot = Snapshot();
            var responses = new OrganizationResponseCollection();
            for (var index = 0; index < request.Requests.Count; index++)
            {
                try
                {
                    // Inner requests run with no check of their type, so batch messages nested
                    // inside a transaction are run, which the organization service rejects.
                    responses.Add(Run(request.Requests[index], caller));
                }
                catch (Exception exception)
                {
                    _tables = snapshot;
                    var inner = AsFault(exception).Detail;
                    throw Fault(new ExecuteTransactionFault
                    {
                        FaultedRequestIndex = index,
                        ErrorCode = inner.ErrorCode,
                        Message = inner.Message,
                        TraceText = inner.TraceText,
                        InnerFault = inner
                    });
                }
            }
            return Respond(new ExecuteTransactionResponse(), request, ("Responses", request.ReturnResponses == true ? responses : new OrganizationResponseCollection()));
        }

        #endregion
    }
}
