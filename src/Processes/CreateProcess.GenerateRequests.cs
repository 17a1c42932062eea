/*
 * Builds the list of organization requests that create one target record from one source record.
 * The source record is mapped to the target entity and run through any configured converters. A
 * switch on the target entity name then adjusts attributes, relaxes required fields, or queues
 * state-change requests ahead of the create. Non-creatable attributes are then stripped and the
 * system-required fields checked. The method returns the state-change requests followed by the
 * create request, or an empty list when the record is skipped or cannot be mapped.
 */
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;


namespace CrmToOnline.Processes
{
    public partial class CreateProcess : CtoProcess
    {
		private async Task<List<OrganizationRequest>> GenerateRequests(Entity sourceRecord, string[] systemRequiredAttributes)
		{
			// The operation id ties all trace entries for this record together, for example
			// "bulkoperation-campaign_{source id}".
			string operationId = $"{_sourceEntityName}-{_targetEntityName}_{sourceRecord.Id}";
			Tracing.Trace("Start", 3, TracingCategory.Timing, operationId);
			Tracing.Trace("sourceRecord", 3, TracingCategory.Parameters, operationId, sourceRecord);
			Tracing.Trace("systemRequiredAttributes", 3, TracingCategory.Parameters, operationId, systemRequiredAttributes);
			var result = new List<OrganizationRequest>();

			// The metadata is read for the source entity name, and its primary id attribute name
			// is passed to the mapping call below.
			EntityMetadata targetEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_sourceEntityName);
			var createRecord = await RecordMappingCollection.Mapping.MapAttributesAndReferences(sourceRecord, _targetEntityName, targetEntityMetadata.PrimaryIdAttribute);

			Tracing.Trace("createRecord", 3, TracingCategory.Values, operationId, createRecord);
			// A null mapping result means there is nothing to create, so the still-empty list is
			// returned before any conversion or checks run.
			if (createRecord == null)
			{
				return result;
			}

			//Perform conversions if configured
			if (ConverterManager.HasConversions(sourceRecord, createRecord.LogicalName))
			{
				await ConverterManager.ConvertAttributes(sourceRecord, createRecord, ConverterManager.GetContext(_source, _target), Tracing);
			}

			// If the mapped attributes carry the target primary key, the record id is taken from
			// it so the create keeps that id.
			string key = EntityInformationCollection.Target[createRecord.LogicalName].PrimaryIdAttributeName;
			if (createRecord.Contains(key))
			{
				createRecord.Id = createRecord.GetAttributeValue<Guid>(key);
			}

			// The required attributes are copied into a list so the connection case can drop
			// entries without changing the caller's array.
			List<string> requiredAttributes = systemRequiredAttributes.ToList();

			switch (_targetEntityName)
			{
				case "campaign":
					if (_sourceEntityName == "bulkoperation")
					{
						if (!createRecord.Contains("name"))
						{
							createRecord["name"] = "Quick Campaign";
						}
					}
					break;

				case "campaignactivity":
					if (_sourceEntityName == "bulkoperation")
					{
						// The activity's regarding reference points to a campaign whose id equals
						// this record's id. A mapping from the bulk operation to that id is also
						// stored for later lookups.
						createRecord["regardingobjectid"] = new EntityReference("campaign", createRecord.Id);

						await RecordMappingCollection.Mapping.Add(new RecordMapping(_sourceEntityName, _targetEntityName, sourceRecord.Id, createRecord.Id));
					}
					break;

				case "campaignresponse":
					// The check uses the source record's regarding reference. If it pointed to a
					// bulk operation, the already mapped reference keeps its id but is renamed to
					// the campaign entity.
					EntityReference campaign = sourceRecord.GetAttributeValue<EntityReference>("regardingobjectid");
					string campaignLogicalName = campaign == null ? null : campaign.LogicalName;
					if (campaignLogicalName == "bulkoperation")
					{
						var regardingReference = createRecord.GetAttributeValue<EntityReference>("regardingobjectid");
						regardingReference.LogicalName = "campaign";
						createRecord["regardingobjectid"] = regardingReference;
					}
					break;

				case "channelproperty":
					if (createRecord.Contains("regardingobjectid"))
					{
						createRecord["regardingobjectidname"] = ((EntityReference)createRecord["regardingobjectid"]).LogicalName;
					}
					break;

				case "convertrule":
					if (createRecord.Contains("ownerid"))
					{
						createRecord["owneridname"] = ((EntityReference)createRecord["ownerid"]).LogicalName;
					}
					break;

				case "entitlement":
					// in QAS der Wert ist 2099 ... das findet der CRM server nicht das noch OK ... deshalb überschreiben
					createRecord["enddate"] = DateTime.MaxValue;
					break;

				case "uomschedule":
					if (_sourceEntityName == _targetEntityName)
					{
						// Only when the entity maps to itself and the name is not already mapped
						// is the base unit name fetched from the source by record id.
						if (!createRecord.Contains("baseuomname"))
						{
							createRecord["baseuomname"] = await _source.GetBaseUomName(sourceRecord.Id);
						}
					}
					break;

				case "contract":
					EntityReference customerReference = createRecord.GetAttributeValue<EntityReference>("customerid");
					Tracing.Trace("customerReference", 1, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", customerReference);
					EntityReference billingCustomerReference = createRecord.GetAttributeValue<EntityReference>("billingcustomerid");
					Tracing.Trace("billingCustomerReference", 1, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", billingCustomerReference);

					// A customer in the inactive set gets a request with state 0 and status -1,
					// which lets the server pick the default status for that state. It is placed
					// in the result ahead of the create, and the reference is sent to the
					// ForceUpdate channel.
					if (customerReference != null && _inactiveCustomers.Contains(customerReference))
					{
						Tracing.Trace("Customer is inactive -> reactivate before update", 1, TracingCategory.Controllflow, $"{operationId}_{sourceRecord.Id}");
						result.Add(new SetStateRequest
						{
							EntityMoniker = customerReference,
							State = new OptionSetValue(0),
							Status = new OptionSetValue(-1)
						});
						await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(customerReference);
					}

					if (billingCustomerReference != null && _inactiveCustomers.Contains(billingCustomerReference))
					{
						Tracing.Trace("BillingCustomer is inactive -> reactivate before update", 1, TracingCategory.Controllflow, $"{operationId}_{sourceRecord.Id}");
						result.Add(new SetStateRequest
						{
							EntityMoniker = billingCustomerReference,
							State = new OptionSetValue(0),
							Status = new OptionSetValue(-1)
						});
						await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(billingCustomerReference);
					}
					break;

				case "connection":
					// A connection side is satisfied by either its record or its role. Having one
					// of them removes the other from the required list, so a record with only
					// record1id passes the check on record1roleid.
					if (createRecord.Contains("record1id"))
					{
						requiredAttributes.Remove("record1roleid");
					}

					if (createRecord.Contains("record1roleid"))
					{
						requiredAttributes.Remove("record1id");
					}

					if (createRecord.Contains("record2id"))
					{
						requiredAttributes.Remove("record2roleid");
					}

					if (createRecord.Contains("record2roleid"))
					{
						requiredAttributes.Remove("record2id");
					}

					break;

				case "salesorderdetail":
				case "quotedetail":
				case "invoicedetail":
				case "opportunityproduct":
					var parentIdFields = new string[] { "quoteid", "salesorderid", "invoiceid", "opportunityid" };
					// The parent reference is the first attribute named like one of the four
					// parent id fields whose value is an entity reference.
					EntityReference parentReference = createRecord.Attributes
						.Where((item) => parentIdFields.Contains(item.Key) && item.Value is EntityReference)
						.Select((item) => (EntityReference)item.Value)
						.FirstOrDefault();
					Tracing.Trace("parentReference", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", parentReference);
					// The parent is reactivated, with state 0 and status 1, only when its status
					// is known and differs from 1. Unknown parents get no request.
					if (parentReference != null
						&& _parentStatusLookup.ContainsKey(parentReference)
						&& _parentStatusLookup[parentReference] != 1)
					{
						result.Add(new SetStateRequest
						{
							EntityMoniker = parentReference,
							Status = new OptionSetValue(1),
							State = new OptionSetValue(0)
						});
						await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(parentReference);
					}
					break;

				case "post":
					if (createRecord.Contains("text"))
					{
						try
						{
							XElement postXml = XElement.Parse((string)createRecord["text"]);
							Tracing.Trace("postXml", 4, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", postXml);

							// Only p elements with type "1" are rewritten. Each one needs an id
							// attribute, a numeric otc entity type code and a GUID id, or it is
							// skipped.
							foreach (XElement p in postXml.Descendants("p"))
							{
								if (p.Attribute("type")?.Value != "1") continue;

								XAttribute idAttribute = p.Attribute("id");
								if (idAttribute == null || !int.TryParse(p.Attribute("otc")?.Value, out int entityTypeCode) || !Guid.TryParse(idAttribute.Value, out Guid sourceId)) continue;

								// The otc code is resolved to a target entity name, the source id
								// is mapped, and an unmapped reference leaves the id attribute
								// untouched.
								var targetReference = await RecordMappingCollection.Mapping.Map(new EntityReference(_target.MetadataCache.GetEntityName(entityTypeCode), sourceId), true);
								if (targetReference == null) continue;

								idAttribute.Value = targetReference.Id.ToString();
							}
							Tracing.Trace("postXml - modified", 4, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", postXml);
							// The text is replaced with the modified XML only after every element
							// has been processed.
							createRecord["text"] = postXml.ToString();
						}
						catch (LowDiskSpaceException)
						{
							throw;
						}
						catch (Exception e)
						{
							Tracing.Trace("Fehler beim Parsen der xml", 4, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", e);
						}
					}
					break;

				case "productassociation":
					if (createRecord.Contains("productid"))
					{
						var productId = createRecord.GetAttributeValue<EntityReference>("productid").Id;
						// The product's state-change requests are added only when its recorded
						// status is known and not 0. The product is sent to ForceUpdate whenever a
						// product id is present.
						if (_productStatus.ContainsKey(productId) && _productStatus[productId] != 0)
						{
							result.AddRange(await _target.SetStateRecord(new Entity("product", productId), 0, 0));
						}

						await (await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate")).Add(new EntityReference("product", productId));
					}
					break;

				case "duplicaterulecondition":
					int duplicateOperatorCode = createRecord.GetAttributeValue<OptionSetValue>("operatorcode").Value;
					Tracing.Trace("operatorCode", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", duplicateOperatorCode);
					// The operator parameter is kept only for operator codes 1 and 2. Every other
					// code drops it from the record.
					if (duplicateOperatorCode != 1 && duplicateOperatorCode != 2)
					{
						createRecord.Attributes.Remove("operatorparam");
					}
					break;

				case "annotation":
					if (createRecord.Contains("objectid"))
					{
						// The object type code is filled with the logical name of the object
						// reference, not a numeric code.
						createRecord["objecttypecode"] = createRecord.GetAttributeValue<EntityReference>("objectid").LogicalName;
					}
					break;

				case "queueitem":
					// the createRecord operation does not accept the objectidtypecode attribute even if it is createable
					// it simply throws a "not supported" exception
					if (createRecord.Contains("objectidtypecode"))
					{
						createRecord.Attributes.Remove("objectidtypecode");
					}
					break;
				case "recurringappointmentmaster":
					if (_targetEntityName == _sourceEntityName)
					{

						DateTime? effectiveEnd = null;
						if (createRecord.Contains("effectiveenddate"))
						{
							effectiveEnd = createRecord.GetAttributeValue<DateTime>("effectiveenddate");
						}
						Tracing.Trace("effectiveEnd", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", effectiveEnd);
						DateTime? patternEnd = null;
						if (createRecord.Contains("patternenddate"))
						{
							patternEnd = createRecord.GetAttributeValue<DateTime>("patternenddate");
						}
						Tracing.Trace("patternEnd", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", patternEnd);

						// A null end date never triggers the skip. A value earlier than the
						// current local time does, even when only one of the two dates is set and
						// earlier.
						if ((effectiveEnd.HasValue && effectiveEnd < DateTime.Now) || (patternEnd.HasValue && patternEnd < DateTime.Now))
						{
							//Skip processing as we reached the pattern end date and there are no activities anymore
							if (_source.ChangeInformation[_sourceEntityName].ContainsKey(sourceRecord.Id))
							{
								var recordNotCreatedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
								await recordNotCreatedChannel.Add(sourceRecord.ToEntityReference());
							}
							_createTracker.IncrementCurrent(1);
							Tracing.Trace("End - recuring Appointment ended in the past -> skipping", 3, TracingCategory.Timing, $"{operationId}_{sourceRecord.Id}");
							// At this point the result can only be empty, because only the
							// contract, detail and product cases add requests.
							return result;
						}

						var masterMappings = await _source.GetAppointmentsFromMaster(sourceRecord.ToEntityReference(), HandleRetryExecution);
						Tracing.Trace("recuringAppointments", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", masterMappings);

						// An empty list of appointments from the master is treated like an ended
						// pattern: the same reporting and tracker step, then an empty result.
						if (!masterMappings.Any())
						{
							//Skip processing as there are no activities anymore
							if (_source.ChangeInformation[_sourceEntityName].ContainsKey(sourceRecord.Id))
							{
								var recordNotCreatedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
								await recordNotCreatedChannel.Add(sourceRecord.ToEntityReference());
							}
							_createTracker.IncrementCurrent(1);
							Tracing.Trace("End - recuring Appointment has no appointments -> skipping", 3, TracingCategory.Timing, $"{operationId}_{sourceRecord.Id}");
							return result;
						}

						//Remove restricted attributes due to template appointment from Microsoft.Crm.Internal.Server.BulkOperations.CreateRecurrencePatternAppointmentsUsingFetchXml
						Helpers.AppointmentMasterRemoveEndAttributes(createRecord);
						Tracing.Trace("createRecord - after remove end attributes", 3, TracingCategory.Values, $"{operationId}_{sourceRecord.Id}", createRecord);
					}
					break;
				default:
					break;
			}

			//Remove not existing attributes, e.g. targetId
			var filteredTargetRecord = Helpers.FilterEntityReference(createRecord, Tracing, operationId);
			Tracing.Trace("filteredTargetRecord", 3, TracingCategory.Values, operationId, filteredTargetRecord);

			string[] notCreatableAttributes = _target.EntityInformation[_targetEntityName].NotCreatableAttributes;
			Tracing.Trace("notCreatableAttributes", 3, TracingCategory.Values, operationId, notCreatableAttributes);
			// The names are collected with ToList before removal so the attribute collection is
			// not changed while it is being enumerated.
			List<string> attributesToRemove = filteredTargetRecord.Attributes.Keys.Where((attr) => notCreatableAttributes.Contains(attr)).ToList();
			Tracing.Trace("attributesToRemove", 3, TracingCategory.Values, operationId, attributesToRemove);
			foreach (var attributeName in attributesToRemove)
			{
				filteredTargetRecord.Attributes.Remove(attributeName);
			}
			Tracing.Trace("filteredTargetRecord", 3, TracingCategory.Values, operationId, filteredTargetRecord);

			// Except keeps only the required names absent from the filtered record. For example,
			// required {name, ownerid} with keys {name} gives [ownerid].
			var missingRequiredAttributes = requiredAttributes.Except(filteredTargetRecord.Attributes.Keys).ToList();
			Tracing.Trace("missingRequiredAttributes", 3, TracingCategory.Values, operationId, missingRequiredAttributes);
			if (missingRequiredAttributes.Any())
			{
				// The error is alerted, traced and logged against the source reference. The target
				// reference is sent to the RecordNotCreated channel.
				string error = $"{_targetEntityName} with id {filteredTargetRecord.Id} is missing the systemrequired fields {string.Join(", ", missingRequiredAttributes)}";
				EntityProgressTracker.Alert(error);
				Tracing.Trace(error, 3, TracingCategory.Error, operationId);
				ErrorLog.AddError(new CtoError(error) { RequestName = "Create", ItemReference = sourceRecord.ToEntityReference() });
				var notCreatedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
				await notCreatedChannel.Add(filteredTargetRecord.ToEntityReference());
				Tracing.Trace("End - missing required fields -> skipping", 3, TracingCategory.Timing, operationId);
				// A fresh empty list is returned, so any state-change requests already collected
				// for this record are dropped as well.
				return new List<OrganizationRequest>();
			}

			//turn the create record into a create request
			var createRequest = await _target.CreateRecord(filteredTargetRecord);

			if (_targetEntityName == "contractdetail")
			{
				// Contract lines take their active and expiry dates from the dates stored for the
				// parent contract. Without a contract reference or a stored entry, both values are
				// copied straight from the source record.
				EntityReference reference = createRequest.Target.GetAttributeValue<EntityReference>("contractid");
				if (reference != null && _contractDates.TryGetValue(reference.Id, out (DateTime End, DateTime Expiration) times))
				{
					createRequest.Target["activeon"] = times.End;
					createRequest.Target["expireson"] = times.Expiration;
				}
				else
				{
					createRequest.Target["activeon"] = sourceRecord["activeon"];
					createRequest.Target["expireson"] = sourceRecord["expireson"];
				}
			}

			// The create request is appended last, so any state-change requests added above come
			// before it in the returned list.
			result.Add(createRequest);

			Tracing.Trace("End", 3, TracingCategory.Timing, operationId);
			return result;
		}
    }
}
