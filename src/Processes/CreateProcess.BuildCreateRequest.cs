using CrmToOnline.Extensions;
using CrmToOnline.InformationEntities;
using CrmToOnline.Logic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
	public partial class CreateProcess : CtoProcess
	{
		/// <summary>
		/// Returns a sorted list of create requests which need to be executed
		/// </summary>
		/// <param name="sourceRecord">fully retrieved record from the source</param>
		/// <param name="systemRequiredAttributes">new entity must have these attributes at least</param>
		public async Task<List<OrganizationRequest>> BuildCreateRequest(Entity sourceRecord, List<string> systemRequiredAttributes)
		{
			string logTab = LogTabs.PlusRecord();

			//SetState Request
			// we might need to preset the statecode. 

			if (sourceRecord.Attributes.Contains("statecode")
				&& ((OptionSetValue)sourceRecord.Attributes["statecode"]).Value != 0
				)
			{
				await SetStateProcess.CurrentSetStateLogic(sourceRecord, Changes.CreateNewEntity);
			}

			// This is a recursive method. If it is called always all fields needs to be checked
			string recordType = sourceRecord.LogicalName;

			Entity me = await GetAlreadyCorrelatedEntity(sourceRecord);

			if (me == null || Crm.Changes == Changes.CreateNewEntity
				)
			{
				List<AttributeMetadata> targetAttributesMetadata = (await LoadEntityMetadata(recordType)).Attributes.ToList<AttributeMetadata>();
				List<AttributeMetadata> sourceAttributesMetadata = (await LoadEntityMetadata(recordType, "Source")).Attributes.ToList<AttributeMetadata>();

				ClonePrepareProcess.CheckCloneNeed(ref sourceRecord, null);

				Entity target;
				List<OrganizationRequest> requestList = new List<OrganizationRequest>();
				List<string> handledAttributes = new List<string>();

				var personalChannelList = new EntityReferenceListChannel();
				var personalChannelQueueItemList = new EntityReferenceListChannel();
				List<OrganizationRequest> assignRequestList = BuildAssignRequest(sourceRecord, out personalChannelList, out personalChannelQueueItemList);
				OrganizationRequest reassignPersonalChannelRequestList = BuildReassignPersonalChannelRequest(sourceRecord, personalChannelList);
				OrganizationRequest reassignPersonalChannelQueueItemRequestList = BuildReassignPersonalChannelRequest(sourceRecord, personalChannelQueueItemList);

				SavePreparationProcess.PrepareEntityForSave(recordType, ref sourceRecord, ref targetAttributesMetadata, ref sourceAttributesMetadata);

				if (!sourceRecord.Attributes.Contains("statecode")
					|| sourceRecord.LogicalName == "activitypointer"
					|| (sourceRecord.LogicalName == "task" && Crm.GetAttributeValueString(sourceRecord, "statecode", "Source") != "Active"))
				{ // task needs to be created before it will be closed
					target = new Entity(recordType);
					foreach (var attribute in systemRequiredAttributes)
					{
						Logger.WriteToFile("New system required attribute: " + attribute + " in entity: " + recordType);
						target.Attributes.Add(attribute, sourceRecord[attribute]); //needs to added to prevent the plugins from throwing null pointes
					}
				}
				else
				{
					Logger.WriteToFile("Creating with state");
					//set the deactivation fields
					if (!sourceRecord.Attributes.Contains("statuscode"))
					{
						var sourceState = await GetSourceState(recordType, ((OptionSetValue)sourceRecord.Attributes["statecode"]).Value);
						var targetState = await GetTargetState(recordType, ((OptionSetValue)sourceRecord.Attributes["statecode"]).Value);
						sourceRecord.Attributes.Add("statuscode", new OptionSetValue(sourceState));
						target = new Entity(recordType, new[] { new KeyValuePair<string, object>("statecode", new OptionSetValue(((OptionSetValue)sourceRecord.Attributes["statecode"]).Value)), new KeyValuePair<string, object>("statuscode", new OptionSetValue(targetState)) });
						Logger.WriteToFile($@"set state code {sourceState} -> {targetState}");
					}
					else
						target = new Entity(recordType, new[] { new KeyValuePair<string, object>("statecode", sourceRecord.Attributes["statecode"]) });
					handledAttributes.Add("statecode");
					handledAttributes.Add("statuscode");
				}

				LogCreate.Indent().Add($"{Cto.FriendlyName(recordType)} ").AddSource(sourceRecord).Add(": ");

				// Build a list to add the entity after the related records has been created and the related record reference can be added
				var entityReferencesWaitingForRecordCreation = new List<EntityReference>();

				var timestamps = GetTimestampAttributes(recordType);
				DateTime? sourceCreatedOn = sourceRecord.GetAttributeValue<DateTime?>("createdon");
				DateTime? sourceModifiedOn = sourceRecord.GetAttributeValue<DateTime?>("modifiedon");
				var sourceCreatedLocal = sourceCreatedOn.ToLocalDateTime();
				var sourceModifiedLocal = sourceModifiedOn.ToLocalDateTime();
				string sourceVersionNumber = null;
				if (timestamps.Version != null)
				{
					if(!timestamps.SetVersionLater)
						sourceVersionNumber = sourceRecord.GetAttributeValue<string>(timestamps.Version);
				}

				foreach (string attribute in sourceRecord.Attributes.Keys)
				{
					if (handledAttributes.Contains(attribute))
					{
						continue;
					}

					AttributeMetadata thisAttributeMetadata = FindMatchingAttribute(sourceAttributesMetadata, attribute, targetAttributesMetadata);

					if (thisAttributeMetadata == null)
					{
						LogCreate.AddWarning($@"No and equal type is found for attribute {logTab}{Cto.FriendlyName(recordType)}.""{attribute}"". Skipping {sourceRecord.ReadPropertyValueFormattedOrString(attribute)}.");
						continue;
					}
					object result = await CloneAttribute(sourceRecord, ref target, attribute, thisAttributeMetadata, entityReferencesWaitingForRecordCreation);

					if(requestList.Count > 0)
					{
						//some related record possibly saved
						//wait here until savedone to start changing entity ownership
						await SavedoneProcess.ExecuteMultiple(requestList.ToList<OrganizationRequest>());
						requestList.Clear();
					}

					if (result is List<OrganizationRequest>)
					{
						// it is possible that there are multiple sub entities like with postactiondetails and postactiondetailitems
						requestList.AddRange((List<OrganizationRequest>)result);
					}

					LogCreate.Line();
				}
				if (timestamps.Version != null)
				{
					sourceVersionNumber = sourceRecord.GetAttributeValue<string>(timestamps.Version);
					if (sourceVersionNumber == null)
					{
						LogCreate.Indent().AddWarningLine($"Source version number is null for {recordType}");
					}
				}

				CreateRequest request = new CreateRequest { Target = target };
				EntityReference createdTargetEntityReference = await GetNewTargetEntityReference(recordType, me, sourceRecord, request);

				var sourceRps = sourceRecord.GetAttributeValue<OptionSetValue>("processstageselected");
				var sourceRpsLocal = GetTargetLocalValueFromSource("processstageselected", sourceRps);

				if (sourceCreatedOn != null)
				{
					await TimestampHandler.ChangeCreatedOn(createdTargetEntityReference, sourceRecord.GetAttributeValue<DateTime?>("createdon"));
				}


				if (sourceModifiedOn != null)
				{
					await TimestampHandler.ChangeModifiedOn(createdTargetEntityReference, sourceRecord.GetAttributeValue<DateTime?>("modifiedon"));
				}

				if (sourceCreatedLocal != null || sourceModifiedLocal != null || sourceRpsLocal != null)
				{
					EntityReference target1 = createdTargetEntityReference;
					Entity entity1 = new Entity
					{
						LogicalName = target1.LogicalName,
						Id = target1.Id
					};
					entity1.Attributes["createdon"] = sourceCreatedLocal;
					entity1.Attributes["modifiedon"] = sourceModifiedLocal;
					entity1.Attributes["processstage"] = sourceRpsLocal;
					if (sourceVersionNumber != null && (!timestamps.SetVersionLater))
						entity1.Attributes[timestamps.Version] = sourceVersionNumber;
					await action_makeitsotome(entity1, Cto.OrgServiceTarget);
				}

				// Deactivate entity if it was inactive in source
				if (!target.Attributes.Contains("statecode") || ((OptionSetValue)target.Attributes["statecode"]).Value == 0)
					requestList.Add(request);
				else
				{
					Entity sourceCleared = DiffMgr.RemoveIdentical(sourceRecord, await LoadSampleRecord(sourceRecord.LogicalName, "Source"));
					if(sourceCleared.GetAttributeValue<EntityReference>("contact") == null)
					{
						//the entity reference is needed for "Close" of Entity
						foreach (var attribute in systemRequiredAttributes)
						{
							Logger.WriteToFile("adding back system required attribute: " + attribute + " in entity: " + recordType);
							sourceCleared.Attributes[attribute] = sourceRecord[attribute]; //needs to added to prevent the plugins from throwing null pointes
						}
					}
					requestList.Add(request);
					await SavedoneProcess.ExecuteMultiple(requestList);

					requestList.Clear();
					requestList = (await SetStateProcess.BuildSetStateRequest(sourceRecord, CrmToOnline.InformationEntities.Changes.CreateNewEntity, createdTargetEntityReference));
					var paramsSource = Cto.NamedParams(await SetStateProcess.CurrentSetStateParams(sourceRecord.LogicalName, sourceCleared, CrmToOnline.InformationEntities.Changes.CreateNewEntity)
						, new { sender = "CreateProcess.BuildCreateRequest" });

					await SavedoneProcess.ExecuteMultiple(requestList);
				}

				if (sourceRecord.Attributes.Contains("statecode") && sourceRecord.LogicalName != "activitypointer")
				{
					LogCreate.Indent().AddWarningLine($"This message can be ignored. (The {sourceRecord.LogicalName} was closed and set to {sourceRecord.FormattedValues.GetAttributeValueString("statecode")})");
				}

				if (entityReferencesWaitingForRecordCreation.Count > 0)
				{
					foreach (EntityReference reference in entityReferencesWaitingForRecordCreation)
					{
						UpdateRequest updateRequest = new UpdateRequest { Target = new Entity(recordType, createdTargetEntityReference.Id) };
						string keyAttributeName = Cto.GetKeyAttribute(recordType);
						updateRequest.Target[keyAttributeName] = sourceRecord[keyAttributeName];
						updateRequest.Target[reference.GetAttributeName()] = createdTargetEntityReference;
						requestList.Add(updateRequest);
					}
				}
				if (assignRequestList.Any())
				{
					List<OrganizationRequest> childAssignList = new List<OrganizationRequest>();
					await BuildChildOwnershipReassignRequests(personalChannelQueueItemList, childAssignList);

					await Task.Delay(3000);

					await SavedoneProcess.ExecuteMultiple(requestList);
					requestList.Clear();
					await SavedoneProcess.ExecuteMultiple(assignRequestList);
					assignRequestList.Clear();

					if (childAssignList.Any())
					{
						//execute immediately. If it waits to the end, the child item may not longer be owned by originator.
						Logger.WriteLine($"Start reassigning { childAssignList.Count.ToString()} child items falling back due Child Personal Item Ownership flag.");
						await SavedoneProcess.ExecuteMultiple(childAssignList);
						Logger.WriteLine("Reassigning of  child items falling back due Child Personal Item Ownership flag. done.");
					}
					else
						await Task.Delay(3000);
				}
				if (reassignPersonalChannelRequestList != null)
				{
					await SavedoneProcess.ExecuteMultiple(requestList);
					requestList.Clear();
					await SavedoneProcess.ExecuteMultiple(new List<OrganizationRequest>() { reassignPersonalChannelRequestList });
				}
				if (reassignPersonalChannelQueueItemRequestList != null)
				{
					//execute the pqi here, the e-mail assingment would fail due CRM internal integrity
					await SavedoneProcess.ExecuteMultiple(requestList);
					await Task.Delay(3000);
					await SavedoneProcess.ExecuteMultiple(new List<OrganizationRequest>() { reassignPersonalChannelQueueItemRequestList });
					await Task.Delay(3000);
				}

				// it might well be that a subitem was created. If the order is right with a next call a savedone will be invoked
				// because the entity itself was not changed, the savedone would not be invoked. That would lead to orphans
				if (sourceRecord.LogicalName == "workflow")
				{
					await SavedoneProcess.ExecuteMultiple();
				}

				requestList.Capacity = requestList.Count;
				return requestList;
			}
			else
			{
				LogCreate.Indent().AddLine($"{Cto.FriendlyName(recordType)} not equal on {Cto.FriendlyName(me.LogicalName)} {me.Id} already exists. No action needed.");
			}
			return new List<OrganizationRequest>(); // entity already exists
		}
	}
}
