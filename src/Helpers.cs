/*
 * Prepares record data and queries for copying records from a source CRM organization into a
 * target one. Every helper reads the static Configuration and the
 * EntityInformationCollection.Source and Target lists, so those must be loaded before any of them
 * is called. Record helpers change an Entity in place and return it: one drops recurrence end
 * attributes that clash with the pattern end type, and one removes lookups and activity parties
 * that point at entities not allowed in the target. FetchXML and data definition text is parsed,
 * its entity and attribute names are rewritten through the configured mappings, and it is written
 * back out. The remaining helpers pick the source/target entity pairs to run, work out their
 * column lists and QueryExpressions for the create and update phases, and derive the run order of
 * each pair.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CrmToOnline
{
    /// <summary>
    /// Stateless static helpers; all shared data comes from Configuration and
    /// EntityInformationCollection, so results change whenever those are reloaded.
    /// </summary>
    internal class Helpers
    {
        /// <summary>
        /// Logical name that marks a reference whose entity could not be resolved; GetLinks returns
        /// an empty string for such references.
        /// </summary>
        public const string EntityUnknownLabel = "Unknown";

        /// <summary>
        /// Mutates the given record and returns the same instance, so callers may chain it or
        /// ignore the return value. Value 1 of patternendtype removes both patternenddate and
        /// occurrences, value 2 removes only patternenddate, value 3 removes only occurrences, and
        /// any other value leaves the record unchanged.
        /// </summary>
        public static Entity AppointmentMasterRemoveEndAttributes(Entity recurringAppointmentMaster)
        {
            // A record without patternendtype is returned untouched; when present, the value must
            // be an OptionSetValue or the cast below throws.
            if (!recurringAppointmentMaster.Contains("patternendtype")) return recurringAppointmentMaster;

            switch (((OptionSetValue)recurringAppointmentMaster["patternendtype"]).Value)
            {
                case 1:
                    // Filtering with Contains first limits the Remove calls to attributes that are
                    // present; ToList is there only to reach List.ForEach.
                    new[] { "patternenddate", "occurrences" }
                        .Where(recurringAppointmentMaster.Contains)
                        .ToList()
                        .ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                    break;

                case 2:
                    new[] { "patternenddate" }
                        .Where(recurringAppointmentMaster.Contains)
                        .ToList()
                        .ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                    break;

                case 3:
                    new[] { "occurrences" }
                        .Where(recurringAppointmentMaster.Contains)
                        .ToList()
                        .ForEach(a => recurringAppointmentMaster.Attributes.Remove(a));
                    break;
            }

            return recurringAppointmentMaster;
        }

        /// <summary>
        /// Removes lookup attributes that reference entities the target does not accept and prunes
        /// or rewrites activity parties inside EntityCollection attributes. The record is changed
        /// in place and returned. Attributes of any other value type pass through unchanged.
        /// </summary>
        public static Entity FilterEntityReference(Entity record, CsvTracing tracing, string correlationId)
        {
            tracing.Trace("Start", 3, TracingCategory.Timing, correlationId, null, nameof(FilterEntityReference));
            tracing.Trace(nameof(record), 1, TracingCategory.Parameters, correlationId, record, nameof(FilterEntityReference));

            // An entity counts as an allowed reference target when it is not excluded and is
            // either not experimental or enabled as experimental in the configuration.
            // IsAllowedInLookUp admits it whatever its exclusion state.
            var allowedReferenceEntities = EntityInformationCollection.Target
                                                                      .Where(e => (!e.IsExcluded && (!e.IsExperimental || Configuration.ExperimentalEntities.Contains(e.EntityName)))
                                                                                  || e.IsAllowedInLookUp)
                                                                      .Select(e => e.EntityName)
                                                                      .ToArray();
            tracing.Trace(nameof(allowedReferenceEntities), 3, TracingCategory.Values, correlationId, allowedReferenceEntities, nameof(FilterEntityReference));

            // Names are only collected inside the loop because removing from record.Attributes
            // while enumerating it would break the enumeration; the removal happens after the
            // loop.
            var attributesToRemove = new List<string>();

            foreach (var attribute in record.Attributes)
            {
                tracing.Trace("attribute", 4, TracingCategory.Values, correlationId, attribute, nameof(FilterEntityReference));
                switch (attribute.Value)
                {
                    case EntityReference er:
                        // A reference with a null LogicalName is kept, because the check needs a
                        // name to compare against the allowed list.
                        if (er.LogicalName != null && !allowedReferenceEntities.Contains(er.LogicalName))
                        {
                            tracing.Trace($"Attribute is EntityReference to not allowed Entity {er.LogicalName}", 1, TracingCategory.Timing, correlationId, null, nameof(FilterEntityReference));
                            attributesToRemove.Add(attribute.Key);
                        }
                        continue;

                    case EntityCollection ec:
                        tracing.Trace($"Entities - Pre ", 4, TracingCategory.Values, correlationId, ec.Entities, nameof(FilterEntityReference));
                        // ToList materialises the matches so that ec.Entities.Remove further down
                        // does not change a sequence that is still being enumerated.
                        var excludedEntityActivityParties = ec.Entities.Where(e => e.Contains("partyid") && !allowedReferenceEntities.Contains(e.GetAttributeValue<EntityReference>("partyid").LogicalName))
                                                                          .ToList();
                        tracing.Trace($"{nameof(excludedEntityActivityParties)}", 4, TracingCategory.Values, correlationId, excludedEntityActivityParties, nameof(FilterEntityReference));

                        // This set also contains every party from the excluded set, because its
                        // condition repeats the disallowed-entity test and adds ispartydeleted.
                        var deletedrecordActivityParties = ec.Entities.Where(e => e.Contains("partyid") && (!allowedReferenceEntities.Contains(e.GetAttributeValue<EntityReference>("partyid").LogicalName) || e.GetAttributeValue<bool>("ispartydeleted")))
                                                                      .ToList();
                        tracing.Trace($"{nameof(deletedrecordActivityParties)}", 4, TracingCategory.Values, correlationId, deletedrecordActivityParties, nameof(FilterEntityReference));

                        // A party that is disallowed lands in both lists and is visited twice. On
                        // the second visit it has already been removed, or it already carries
                        // addressused, so that visit changes nothing further.
                        var activityPartiesToRemove = excludedEntityActivityParties.Concat(deletedrecordActivityParties);
                        tracing.Trace(nameof(activityPartiesToRemove), 4, TracingCategory.Values, correlationId, activityPartiesToRemove, nameof(FilterEntityReference));
                        // Parties whose participationtypemask is outside this list are dropped; a
                        // missing mask is read as 0, which is not listed, so such a party is
                        // dropped too.
                        var allowedParticipationTypes = new List<int>() { 2, 3, 4, 5, 6, 10 };

                        foreach (var activityPartyToRemove in activityPartiesToRemove)
                        {
                            // Trace for mask 1: the party leaves the collection. Trace for mask 2
                            // with an addressused value: the party stays, but its partyid is
                            // removed so that only the address is left.
                            if (!allowedParticipationTypes.Contains(activityPartyToRemove.GetAttributeValue<OptionSetValue>("participationtypemask")?.Value ?? 0))
                            {
                                ec.Entities.Remove(activityPartyToRemove);
                            }
                            else if (activityPartyToRemove.Contains("addressused") && activityPartyToRemove["addressused"] != null)
                            {
                                // The party already has an address, so removing the reference is
                                // enough to keep it without pointing at a disallowed or deleted
                                // record.
                                activityPartyToRemove.Attributes.Remove("partyid");
                            }
                            else
                            {
                                // With no address, a placeholder address is built from the display
                                // name of the reference.
                                var partyReference = activityPartyToRemove.GetAttributeValue<EntityReference>("partyid");
                                if (!string.IsNullOrWhiteSpace(partyReference.Name))
                                {
                                    Regex rgx = new Regex("[^a-zA-Z0-9]");

                                    activityPartyToRemove["addressused"] = $"{rgx.Replace(partyReference.Name, string.Empty)}@DeletedRecord.CRM";
                                    activityPartyToRemove.Attributes.Remove("partyid");
                                }
                                else
                                {
                                    // Without a usable name no placeholder address can be built,
                                    // so the party is removed from the collection.
                                    ec.Entities.Remove(activityPartyToRemove);
                                }
                            }
                        }

                        tracing.Trace($"Entities - Post", 4, TracingCategory.Values, correlationId, ec.Entities, nameof(FilterEntityReference));
                        continue;
                }
            }
            tracing.Trace($"{nameof(attributesToRemove)}", 3, TracingCategory.Values, correlationId, attributesToRemove, nameof(FilterEntityReference));

            foreach (var attributeName in attributesToRemove)
            {
                record.Attributes.Remove(attributeName);

                // When an annotation loses objectid, its two type code attributes are removed as
                // well, so the record does not keep a type code with no reference.
                if (attributeName == "objectid" && record.LogicalName == "annotation")
                {
                    record.Attributes.Remove("objectidtypecode");
                    record.Attributes.Remove("objecttypecode");
                }
            }
            tracing.Trace("End", 3, TracingCategory.Timing, correlationId, null, nameof(FilterEntityReference));
            return record;
        }

        /// <summary>
        /// Builds the web client form address for a record on the given organization. A null login
        /// gives an empty string. Trailing slashes are trimmed from the base address so the
        /// appended path does not produce a double slash.
        /// </summary>
        public static string GetCrmRecordFormUrl(ServiceLogin serviceLogin, string entityName, Guid entityId)
        {
            if (serviceLogin == null) return string.Empty;
            var webResourceUrl = serviceLogin.Address.AbsoluteUri.TrimEnd('/');
            switch (entityName)
            {
                // These four entities use the settings pages, with the entity name pluralised by a
                // plain "s", for example role leads to "/biz/roles/edit.aspx?id=<guid>".
                case "businessunit":
                case "transactioncurrency":
                case "role":
                case "fieldsecurityprofile":
                    return $"{webResourceUrl}/biz/{entityName}s/edit.aspx?id={entityId}";

                case "activitymimeattachment":
                    return $"{webResourceUrl}/activities/{entityName}/edit.aspx?pId={entityId}";

                case "resourcegroup":
                    return $"{webResourceUrl}/sm/{entityName}s/edit.aspx?id={entityId}";

                case "userquery":
                    // A user query returns three addresses in one string, separated by newlines:
                    // the advanced find page and the two offline filter pages.
                    return $"{webResourceUrl}/advancedfind/advfind.aspx?etn={entityName}&QueryId={entityId}\n"
                          + $"{webResourceUrl}/Tools/OfflineData/OfflineFilter.aspx?QueryId={entityId}&QuerySource=userquery&QueryType=outlook\n"
                          + $"{webResourceUrl}/Tools/OfflineData/OfflineFilter.aspx?QueryId={entityId}&QuerySource=userquery&QueryType=offline";

                // Every other entity uses the generic main.aspx record page, selected by entity
                // name and id.
                default:
                    return $"{webResourceUrl}/main.aspx?etn={entityName}&id={entityId}&pagetype=entityrecord";
            }
        }

        /// <summary>
        /// Builds the REST address of a record. An organization whose major version is below 8 gets
        /// the 2011 OData endpoint with a guid'...' key literal; any later version gets the Web
        /// API, for example major 9 leads to "/api/data/v9.0/&lt;collection&gt;%28&lt;id&gt;%29".
        /// The parentheses are written percent-encoded as %28 and %29.
        /// </summary>
        public static string GetCrmRecordOdataUrl(ServiceLogin serviceLogin, string collectionName, Guid entityId)
        {
            if (serviceLogin == null) return string.Empty;
            var webResourceUrl = serviceLogin.Address.AbsoluteUri.TrimEnd('/');
            return serviceLogin.Version.Major < 8
                ? $"{webResourceUrl}/XRMServices/2011/OrganizationData.svc/{collectionName}%28guid'{entityId}'%29"
                : $"{webResourceUrl}/api/data/v{serviceLogin.Version.Major}.0/{collectionName}%28{entityId}%29";
        }

        /// <summary>
        /// Rewrites the entity and attribute names of a FetchXML query to their target equivalents
        /// and returns the result as unformatted XML text. Null or whitespace input is returned
        /// exactly as given; malformed XML makes XElement.Parse throw.
        /// </summary>
        public static string FetchAttributeMapping(string fetchxml, CsvTracing tracing, string correlationId)
        {
            tracing.Trace("Start", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMapping));
            tracing.Trace(nameof(fetchxml), 5, TracingCategory.Parameters, correlationId, fetchxml, nameof(FetchAttributeMapping));
            if (string.IsNullOrWhiteSpace(fetchxml)) 
            {
                tracing.Trace("End - fetchxml empty", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMapping));
                return fetchxml;
            }
            var fetch = XElement.Parse(fetchxml);
            tracing.Trace(nameof(fetch), 5, TracingCategory.Values, correlationId, fetch, nameof(FetchAttributeMapping));
            // The mapping changes the parsed tree in place through its XAttribute objects, so
            // serialising fetch afterwards yields the rewritten query.
            FetchEntityAttributeMapping(fetch.Element("entity"), tracing, correlationId);
            tracing.Trace($"{nameof(fetch)} - Post Attribute Mapping", 5, TracingCategory.Results, correlationId, fetch, nameof(FetchAttributeMapping));
            tracing.Trace("End", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMapping));
            return fetch.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns false when the root entity or any link-entity at any depth maps to more than one
        /// target entity, meaning the query cannot be rewritten without ambiguity.
        /// </summary>
        public static bool FetchEntityMappingCheck(string fetchXml)
        {
            var fetch = XElement.Parse(fetchXml);
            var sourceEntityNames = new List<string>
            {
                fetch.Element("entity")?.Attribute("name")?.Value
            };
            // Descendants reaches link-entity elements at every nesting level, including those
            // inside filters.
            sourceEntityNames.AddRange(fetch.Descendants("link-entity").Select(node => node.Attribute("name")?.Value));

            return !sourceEntityNames.Any(sourceEntityName => Configuration.MapEntity(sourceEntityName).Count() > 1);
        }

        /// <summary>
        /// Public entry point that parses the query text and checks the attribute mappings,
        /// starting at the root entity element.
        /// </summary>
        public static bool FetchAttributeMappingCheck(string fetchXml, CsvTracing tracing, string correlationId)
        {
            var fetch = XElement.Parse(fetchXml);
            return FetchAttributeMappingCheck(fetch.Element("entity"), tracing, correlationId);
        }

        /// <summary>
        /// Returns false when, for this fragment's entity or any link-entity below it, a single
        /// source attribute maps to more than one target attribute. Unlike
        /// FetchEntityAttributeMapping, which keeps the source name when it is one of several
        /// mapped entities, this check always pairs the source with the first mapped entity.
        /// </summary>
        private static bool FetchAttributeMappingCheck(XElement fetchFragment, CsvTracing tracing, string correlationId)
        {
            tracing.Trace("Start", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMappingCheck));

            string sourceEntityName = fetchFragment?.Attribute("name")?.Value;
            tracing.Trace(nameof(sourceEntityName), 5, TracingCategory.Values, correlationId, sourceEntityName, nameof(FetchAttributeMappingCheck));

            // A fragment without an entity name has nothing to check and is treated as valid.
            if (string.IsNullOrWhiteSpace(sourceEntityName)) 
            {
                tracing.Trace("End - no Source Entity", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMappingCheck));
                return true;
            }

            var mappedEntities = Configuration.MapEntity(sourceEntityName).ToList();
            var targetEntityName = mappedEntities.First();
            tracing.Trace(nameof(targetEntityName), 5, TracingCategory.Values, correlationId, targetEntityName, nameof(FetchAttributeMappingCheck));

            var attributeMapping = Configuration.AttributeMappings[(sourceEntityName, targetEntityName)]
                                           .ToLookup(
                                               item => item.SourceAttributeName,
                                               item => item.TargetAttributeName
                                           );
            tracing.Trace(nameof(attributeMapping), 5, TracingCategory.Values, correlationId, attributeMapping, nameof(FetchAttributeMappingCheck));

            // ToLookup groups the target names under each source name, so a group with more than
            // one element is an ambiguous mapping, for example one source attribute mapped to both
            // name and fullname.
            if (attributeMapping.Any(item => item.Count() > 1))
            {
                tracing.Trace("End - Ambigous Attribute mapping found", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMappingCheck));
                return false;
            }

            // Recursion covers only direct link-entity children; each recursive call then walks
            // its own children, which reaches nested links. Link-entities placed inside filter
            // elements are not reached this way.
            if (fetchFragment.Elements("link-entity").Any(linkEntityElement => !FetchAttributeMappingCheck(linkEntityElement, tracing, correlationId))) return false;

            tracing.Trace("End - OK", 5, TracingCategory.Timing, correlationId, null, nameof(FetchAttributeMappingCheck));
            return true;
        }

        /// <summary>
        /// Renames, in place, the entity of this fragment and every attribute named in its
        /// attribute, condition, order and link from/to entries to the configured target names.
        /// sourceEntityName is passed only when recursing into a filter, so the filter's conditions
        /// map against the entity that encloses it. Ambiguous mappings take the first choice and
        /// log an error trace instead of failing.
        /// </summary>
        public static void FetchEntityAttributeMapping(XElement fetchFragment, CsvTracing tracing, string correlationId, string sourceEntityName = null)
        {
            tracing.Trace("Start", 5, TracingCategory.Timing, correlationId, null, nameof(FetchEntityAttributeMapping));
            tracing.Trace(nameof(fetchFragment), 5, TracingCategory.Parameters, correlationId, fetchFragment, nameof(FetchEntityAttributeMapping));

            // Entity
            var entityAttribute = fetchFragment.Attribute("name");
            // An explicit name from the caller wins. Otherwise the fragment's own name attribute
            // is used, and an empty string when it has none.
            sourceEntityName = sourceEntityName ?? (entityAttribute?.Value ?? string.Empty);
            tracing.Trace(nameof(sourceEntityName), 5, TracingCategory.Parameters, correlationId, sourceEntityName, nameof(FetchEntityAttributeMapping));

            var targetEntityName = sourceEntityName;
            var mappedEntities = Configuration.MapEntity(sourceEntityName).ToList();
            tracing.Trace("mappedEntityNames", 5, TracingCategory.Parameters, correlationId, mappedEntities, nameof(FetchEntityAttributeMapping));

            // Trace: a mapping to [account] gives account. A mapping to [a, b] with source a keeps
            // a. A mapping to [b, c] with source a gives b. In both multi-target cases an error
            // trace is written.
            if (mappedEntities.Count == 1)
            {
                targetEntityName = mappedEntities.First();
            }
            else
            {
                if (!mappedEntities.Contains(sourceEntityName))
                {
                    targetEntityName = mappedEntities.First();
                }

                tracing.Trace($"Ambiguos Entity Mapping found. Using first Mapping {sourceEntityName}-{targetEntityName}. Ignoring other Mappings.", 1, TracingCategory.Error, correlationId, null, nameof(FetchEntityAttributeMapping));
            }

            // The name is written only when the fragment carries one; a filter fragment normally
            // has no name attribute, so it is left as is.
            if (entityAttribute != null)
            {
                entityAttribute.Value = targetEntityName;
            }

            var attributeMapping = Configuration.AttributeMappings[(sourceEntityName, targetEntityName)]
                                           .ToLookup(
                                               item => item.SourceAttributeName,
                                               item => item.TargetAttributeName
                                           );
            tracing.Trace(nameof(attributeMapping), 5, TracingCategory.Parameters, correlationId, attributeMapping, nameof(FetchEntityAttributeMapping));

            // The from attribute of a link-entity names an attribute of the linked entity itself,
            // so it is mapped with this fragment's mapping. The to attribute belongs to the parent
            // entity and is mapped in the parent's loop.
            if (fetchFragment.Name == "link-entity") 
            {
                var fromAttribute = fetchFragment.Attribute("from");
                if (fromAttribute != null && attributeMapping.Contains(fromAttribute.Value))
                {
                    var mappedAttributeNames = attributeMapping[fromAttribute.Value].ToList();
                    var mappedAttributeName = mappedAttributeNames.First();
                    if (mappedAttributeNames.Count > 1)
                        tracing.Trace($"Ambiguos Attribute Mapping found. using first mapping {fromAttribute.Value}-{mappedAttributeName}. Ignorig other Mappings.", 1, TracingCategory.Error, correlationId, null, nameof(FetchEntityAttributeMapping));
                    fromAttribute.Value = mappedAttributeName;
                }
            }

            // Only direct children are visited here; nested filters and link-entities are handled
            // by the recursive calls below.
            foreach (var condition in fetchFragment.Elements())
            {
                XAttribute attribute = null;
                switch (condition.Name.LocalName)
                {
                    //Attributes
                    case "attribute":
                        attribute = condition.Attribute("name");
                        break;

                    //Conditions and Orders
                    case "condition":
                    case "order":
                        attribute = condition.Attribute("attribute");
                        break;

                    //Filters
                    case "filter":
                        // The filter inherits the current source entity name, because its
                        // conditions refer to this fragment's entity.
                        FetchEntityAttributeMapping(condition, tracing, correlationId, sourceEntityName);
                        break;

                    //Link Entities
                    case "link-entity":
                        // The to attribute is captured before the recursion, to be mapped with the
                        // parent's mapping after the switch. The child call gets no source name so
                        // that it reads its own entity name.
                        attribute = condition.Attribute("to");
                        FetchEntityAttributeMapping(condition, tracing, correlationId);
                        break;
                }
                // Filters and unknown elements carry no attribute to map, so the loop moves on to
                // the next child.
                if (attribute == null) continue;

                // Attribute names without a configured mapping keep their source name.
                if (!attributeMapping.Contains(attribute.Value)) continue;

                var mappedAttributeNames = attributeMapping[attribute.Value].ToList();
                var mappedAttributeName = mappedAttributeNames.First();
                if (mappedAttributeNames.Count > 1)
                    tracing.Trace($"Ambiguos Attribute Mapping found. using first mapping {attribute.Value}-{mappedAttributeName}. Ignorig other Mappings.", 1, TracingCategory.Error, correlationId, null, nameof(FetchEntityAttributeMapping));
                attribute.Value = mappedAttributeName;
            }

            tracing.Trace("End", 5, TracingCategory.Timing, correlationId, null, nameof(FetchEntityAttributeMapping));
        }

        /// <summary>
        /// Applies the FetchXML mapping to a data definition document and returns it as unformatted
        /// text. Only the first entity element found anywhere in the document is mapped, and First
        /// throws when the document has none.
        /// </summary>
        public static string DataDefinitionAttributeMapping(string dataDefinition, CsvTracing tracing, string correlationId)
        {
            tracing.Trace("Start", 5, TracingCategory.Timing, correlationId, null, nameof(DataDefinitionAttributeMapping));
            tracing.Trace("dataDefinition", 5, TracingCategory.Parameters, correlationId, dataDefinition, nameof(DataDefinitionAttributeMapping));
            var dataDefinitionXML = XElement.Parse(dataDefinition);
            tracing.Trace("dataDefinitionXml", 5, TracingCategory.Values, correlationId, dataDefinitionXML, nameof(DataDefinitionAttributeMapping));
            FetchEntityAttributeMapping(dataDefinitionXML.Descendants("entity").First(), tracing, correlationId);
            tracing.Trace("dataDefinitionXml - Post Attribute Mapping", 5, TracingCategory.Results, correlationId, dataDefinitionXML, nameof(DataDefinitionAttributeMapping));
            tracing.Trace("End", 5, TracingCategory.Timing, correlationId, null, nameof(DataDefinitionAttributeMapping));
            return dataDefinitionXML.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Ranks a many-to-many relationship by the smaller create order of its two entities.
        /// Entities missing from the target collection, or with no create order, count as 0. For
        /// example, orders 10 and 25 give 10, and an unknown entity paired with order 25 gives 0.
        /// </summary>
        public static int GetAssociateRank(ManyToManyRelationshipMetadata metaData)
        {
            var entity1LogicalName = metaData.Entity1LogicalName;
            var entity2LogicalName = metaData.Entity2LogicalName;

            var entity1CreateOrder = 0;
            if (EntityInformationCollection.Target.Contains(entity1LogicalName))
            {
                entity1CreateOrder = EntityInformationCollection.Target[entity1LogicalName].CreateOrder.GetValueOrDefault();
            }

            var enitity2CreateOrder = 0;
            if (EntityInformationCollection.Target.Contains(entity2LogicalName))
            {
                enitity2CreateOrder = EntityInformationCollection.Target[entity2LogicalName].CreateOrder.GetValueOrDefault();
            }

            return entity1CreateOrder < enitity2CreateOrder ? entity1CreateOrder : enitity2CreateOrder;
        }

        /// <summary>
        /// Builds the list of source/target entity pairs to process. Entities with a configured
        /// mapping are paired with each usable mapped target. Entities without a mapping are paired
        /// with themselves unless another mapping already produces their name as a target. A mapped
        /// source whose targets are all filtered out yields no pair at all.
        /// </summary>
        public static async Task<List<(EntityInformation sourceInformation, EntityInformation targetInformation)>> GetEntitiesToProcess(SourceCrmConnection sourceCrm, CsvTracing tracing)
        {
            var sourceCrmVersion = (await sourceCrm.GetCrmVersion()).Major;
            // Regular candidates are source entities that are neither excluded nor experimental
            // and whose minimum version does not exceed the source organization's major version.
            var configuredEntities = EntityInformationCollection.Source
                                    .Where(ei => !ei.IsExcluded && !ei.IsExperimental && !(ei.MinimumCrmVersion > sourceCrmVersion))
                                    .ToList();
            tracing.Trace(nameof(configuredEntities), 5, TracingCategory.Timing, "ProcessScheduler", configuredEntities);

            // Experimental candidates are chosen only because the configuration names them; their
            // exclusion flag and minimum version are not checked.
            var experimentalEntities = EntityInformationCollection.Source
                                    .Where(ei => Configuration.ExperimentalEntities.Contains(ei.EntityName))
                                    .ToList();
            tracing.Trace(nameof(experimentalEntities), 5, TracingCategory.Timing, "ProcessScheduler", experimentalEntities);

            // A non-empty UpdateSingleEntity list narrows both candidate lists to the named
            // entities; a null or empty list leaves them as they are.
            if (Configuration.UpdateSingleEntity?.Any() == true)
            {
                configuredEntities = configuredEntities
                                        .Where(entity => Configuration.UpdateSingleEntity.Contains(entity.EntityName))
                                        .ToList();

                experimentalEntities = experimentalEntities
                                        .Where(entity => Configuration.UpdateSingleEntity.Contains(entity.EntityName))
                                        .ToList();
            }
            tracing.Trace(nameof(configuredEntities), 5, TracingCategory.Timing, "ProcessScheduler", configuredEntities);
            tracing.Trace(nameof(experimentalEntities), 5, TracingCategory.Timing, "ProcessScheduler", experimentalEntities);

            // Experimental entities that are already regular candidates are skipped, so no entity
            // shows up twice in updateEntityInformations.
            var configuredEntityIndex = configuredEntities.Select(item => item.EntityName)
                                                          .Distinct()
                                                          .ToList();
            var updateEntityInformations = configuredEntities.Concat(experimentalEntities
                                                          .Where(item => !configuredEntityIndex.Contains(item.EntityName)))
                                                          .ToList();
            tracing.Trace($"{nameof(updateEntityInformations)}", 2, TracingCategory.Timing, "ProcessScheduler", updateEntityInformations);

            var mappedCreateEntities = new List<(EntityInformation sourceEntityInformation, EntityInformation targetEntityInformation)>();
            // First pass: a mapped source is paired with every mapped target that exists in the
            // target collection, is not a business process flow entity, and is either not
            // experimental or enabled as experimental.
            foreach (var sourceEntityInformation in updateEntityInformations)
            {
                if (!Configuration.EntityMappings.Contains(sourceEntityInformation.EntityName))
                {
                    continue;
                }

                var mappedEntityNames = Configuration.EntityMappings[sourceEntityInformation.EntityName];
                foreach (var targetEntityName in mappedEntityNames)
                {
                    if (!EntityInformationCollection.Target.Contains(targetEntityName))
                    {
                        continue;
                    }

                    var targetEntityInformation = EntityInformationCollection.Target[targetEntityName];

                    if (targetEntityInformation.IsBpf)
                    {
                        continue;
                    }

                    if (targetEntityInformation.IsExperimental && !Configuration.ExperimentalEntities.Contains(targetEntityName))
                    {
                        continue;
                    }

                    mappedCreateEntities.Add((sourceEntityInformation, targetEntityInformation));
                }
            }

            // Target names already produced by a mapping, used below to keep a second pair with
            // the same target from being added.
            var targetEntitieNames = mappedCreateEntities.Select(item => item.targetEntityInformation.EntityName).ToList();

            // Second pass: each unmapped source is paired with itself. For example, if a maps to b
            // and b has no mapping of its own, b is skipped here because the pair (a, b) already
            // covers target b.
            foreach (var sourceEntityInformation in updateEntityInformations)
            {
                if (Configuration.EntityMappings.Contains(sourceEntityInformation.EntityName))
                {
                    continue;
                }

                if (targetEntitieNames.Contains(sourceEntityInformation.EntityName))
                {
                    continue;
                }

                mappedCreateEntities.Add((sourceEntityInformation, sourceEntityInformation));
            }

            return mappedCreateEntities;
        }

        /// <summary>
        /// Appends form and REST addresses for a record to the builder, optionally under a title
        /// line, and returns the builder's whole text, including anything it held before. Source
        /// links come from reverse-mapping the reference, which can give several source records;
        /// target links use the reference as given. Both flags may be set at once.
        /// </summary>
        public static async Task<string> GetLinks(EntityReference recordReference, Direction direction, StringBuilder links = null, string title = null)
        {
            // A null reference, the unknown-entity label, or Direction.None gives an empty string,
            // and a builder passed in is then left unchanged.
            if (!(recordReference != null && recordReference.LogicalName != Helpers.EntityUnknownLabel)
                || direction == Direction.None)
            {
                return string.Empty;
            }

            if (links == null) links = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(title))
            {
                links.AppendLine(title + ":");
            }

            if (direction.HasFlag(Direction.Source))
            {
                // The reverse mapping is awaited because it may need to look the records up; each
                // source record it yields adds one form line and one REST line.
                var sourceReferences = await Configuration.ReverseMapEntityReference(recordReference);
                foreach (var sourceReference in sourceReferences)
                {
                    links.AppendLine(GetCrmRecordFormUrl(Configuration.SourceCredentials, sourceReference.LogicalName, sourceReference.Id) ?? "");
                    links.AppendLine(GetCrmRecordOdataUrl(Configuration.SourceCredentials, EntityInformationCollection.Source[sourceReference.LogicalName]?.GetRestCollectionName(), sourceReference.Id) ?? "");
                }
            }

            if (direction.HasFlag(Direction.Target))
            {
                links.AppendLine(GetCrmRecordFormUrl(Configuration.TargetCredentials, recordReference.LogicalName, recordReference.Id) ?? "");
                links.AppendLine(GetCrmRecordOdataUrl(Configuration.TargetCredentials, EntityInformationCollection.Target[recordReference.LogicalName]?.GetRestCollectionName(), recordReference.Id) ?? "");
            }

            return links.ToString();
        }

        /// <summary>
        /// Returns the target names of the system-required target attributes that also have a
        /// readable counterpart on the source entity. It maps the attributes to the source, keeps
        /// the readable ones, and maps them back to the target.
        /// </summary>
        public static List<string> GetSystemRequiredAttributeNames(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            return GetSystemrequiredAttributes(targetEntityMetadata)
                .ReverseMapAttributes(sourceEntityMetadata)
                .GetReadableAttributes()
                .MapAttributes(targetEntityMetadata)
                .Select(attribute => attribute.LogicalName)
                .ToList();
        }

        /// <summary>
        /// Collects the valid, system-required and creatable attributes of an entity, adds those
        /// listed as RequiredAttributes in its target configuration, removes duplicates by logical
        /// name, then drops reduced attributes and the four attributes in attributesFilledByCrm. An
        /// entity without target configuration gets empty extra and reduced lists.
        /// </summary>
        private static List<AttributeMetadata> GetSystemrequiredAttributes(EntityMetadata entityMetadata)
        {
            // The primary id joins state, status and owner here, so none of them is ever reported
            // as required.
            var attributesFilledByCrm = new List<string> { "statecode", "statuscode", "ownerid", entityMetadata.PrimaryIdAttribute };
            var entityInformation = EntityInformationCollection.Target[entityMetadata.LogicalName];
            var additionalRequiredAttributeNames = entityInformation?.RequiredAttributes ?? Array.Empty<string>();
            var reducedAttributeNames = entityInformation?.ReducedAttributes ?? Array.Empty<string>();

            return entityMetadata.Attributes
                .GetValidAttributes()
                .GetSystemRequiredAttributes()
                .GetCreateableAttributes()
                .Concat(entityMetadata.Attributes.Where(attribute => additionalRequiredAttributeNames.Contains(attribute.LogicalName)))
                .Distinct(new AttributeMetadataLogicalNameComparor())
                .Where(attribute => !reducedAttributeNames.Contains(attribute.LogicalName) && !attributesFilledByCrm.Contains(attribute.LogicalName))
                .ToList();
        }

        /// <summary>
        /// Lists the source columns to read when creating records: the target's required, extended,
        /// and non-updateable-but-creatable attributes plus its primary id, mapped back to the
        /// source, together with four fixed source system columns. Only readable attributes are
        /// kept, duplicates are removed, and the source's excluded and reduced attributes are taken
        /// out last, so those lists win over every inclusion.
        /// </summary>
        public static List<string> GetSourceAttributesForCreate(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            var targetSystemRequiredAttributes = GetSystemrequiredAttributes(targetEntityMetadata);

            // These four are read directly from the source, whatever the target requires;
            // statuscode and ownerid come back in here although GetSystemrequiredAttributes leaves
            // them out.
            var requiredSourceAttributeNames = new List<string> { "modifiedon", "statuscode", "ownerid", "transactioncurrencyid" };

            var requiredSourceSystemAttributes = sourceEntityMetadata.Attributes
                .Where(item => requiredSourceAttributeNames.Contains(item.LogicalName))
                .ToList();

            var targetExtendedAttributeNames = EntityInformationCollection.Target[targetEntityMetadata.LogicalName]?.ExtendedAttributes ?? new List<string>();
            var targetRequiredExtendedAttributes = targetEntityMetadata.Attributes
                .Where(attribute => targetExtendedAttributeNames.Contains(attribute.LogicalName))
                .ToList();

            // Attributes that can be set only at create time have to be read for the create pass,
            // because a later update cannot write them.
            var requiredTargetUpdatableAttributes = targetEntityMetadata.Attributes
                .GetValidAttributes()
                .GetNotUpdateableAttributes(EntityInformationCollection.Target[targetEntityMetadata.LogicalName])
                .GetCreateableAttributes()
                .ToList();

            var excludedAttributeNames = EntityInformationCollection.Source[sourceEntityMetadata.LogicalName]?.ExcludedAttributes ?? new List<string>();
            var reducedAttributeNames = EntityInformationCollection.Source[sourceEntityMetadata.LogicalName]?.ReducedAttributes ?? Array.Empty<string>(); 
            
            var sourceAttributesForCreate = targetSystemRequiredAttributes
                .Concat(targetRequiredExtendedAttributes)
                .Concat(requiredTargetUpdatableAttributes)
                .Concat(targetEntityMetadata.Attributes
                    .Where(attribute => attribute.IsPrimaryId == true))
                .ReverseMapAttributes(sourceEntityMetadata)
                .Concat(requiredSourceSystemAttributes)
                .GetReadableAttributes()
                .Select(attribute => attribute.LogicalName)
                .Distinct()
                .Except(excludedAttributeNames)
                .Except(reducedAttributeNames)
                .ToList();

            return sourceAttributesForCreate;
        }

        /// <summary>
        /// Lists the target columns to read for records that already exist: the four fixed system
        /// columns mapped from the source, the extended attributes configured on either side (the
        /// source ones mapped to target names), and the target primary id, without duplicates.
        /// </summary>
        public static List<string> GetTargetAttributesForCreate(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            var requiredSourceAttributeNames = new List<string> { "modifiedon", "statuscode", "ownerid", "transactioncurrencyid" };

            var requiredTargetSourceSystemAttributes = sourceEntityMetadata.Attributes
                .Where(item => requiredSourceAttributeNames.Contains(item.LogicalName))
                .MapAttributes(targetEntityMetadata)
                .ToList();

            var targetExtendedAttributeNames = EntityInformationCollection.Target[targetEntityMetadata.LogicalName]?.ExtendedAttributes ?? new List<string>();
            var targetRequiredExtendedAttributes = targetEntityMetadata.Attributes
                .Where(attribute => targetExtendedAttributeNames.Contains(attribute.LogicalName))
                .ToList();

            var sourceExtendedAttributeNames = EntityInformationCollection.Source[sourceEntityMetadata.LogicalName]?.ExtendedAttributes ?? new List<string>();
            var sourceRequiredTargetExtendedAttributes = sourceEntityMetadata.Attributes
                .Where(attribute => sourceExtendedAttributeNames.Contains(attribute.LogicalName))
                .MapAttributes(targetEntityMetadata)
                .ToList();

            var targetAttributesForCreate = requiredTargetSourceSystemAttributes
                .Concat(targetRequiredExtendedAttributes)
                .Concat(sourceRequiredTargetExtendedAttributes)
                .Concat(
                    targetEntityMetadata.Attributes
                    .Where(attribute => attribute.IsPrimaryId == true)
                ).Select(item => item.LogicalName)
                 .Distinct()
                 .ToList();

            return targetAttributesForCreate;
        }

        /// <summary>
        /// Builds the query for records already present in the target, selecting
        /// GetTargetAttributesForCreate columns. With an earliest date, only records changed on or
        /// after it are returned, by the mapped modifiedon attribute.
        /// </summary>
        public static QueryExpression GetCreateTargetQuery(EntityMetadata sourceMetadata, EntityMetadata targetMetadata, DateTime? earliestDate = null)
        {
            var query = new QueryExpression(targetMetadata.LogicalName)
            {
                ColumnSet = new ColumnSet(GetTargetAttributesForCreate(sourceMetadata, targetMetadata).ToArray()),
            };

            if (earliestDate != null)
            {
                var targetModifiedOnAttributeName = Configuration.MapAttribute(sourceMetadata.LogicalName, targetMetadata.LogicalName, "modifiedon", true);
                // The "u" format string writes the date in sortable universal form but does not
                // convert it to UTC, so a local DateTime is sent with its local clock time.
                var modifiedOnCondition = new ConditionExpression(targetModifiedOnAttributeName, ConditionOperator.GreaterEqual, earliestDate.Value.ToString("u"));
                var closeInfo = EntityInformationCollection.Target[targetMetadata.LogicalName].CloseInformation;
                // Entities with close information are filtered on the related key entity through
                // an inner join on the first many-to-one relationship to it. Records without a
                // matching related record therefore drop out, and when no such relationship exists
                // no date filter is applied at all.
                if (closeInfo != null)
                {
                    var linkEntityMetadata = targetMetadata.ManyToOneRelationships
                        .FirstOrDefault(relation => relation.ReferencedEntity == closeInfo.KeyEntity);

                    if (linkEntityMetadata != null)
                    {
                        query.LinkEntities.Add(
                            new LinkEntity(linkEntityMetadata.ReferencingEntity,
                                           linkEntityMetadata.ReferencedEntity,
                                           linkEntityMetadata.ReferencingAttribute,
                                           linkEntityMetadata.ReferencedAttribute,
                                           JoinOperator.Inner)
                            {
                                LinkCriteria =
                                {
                                    Conditions = { modifiedOnCondition }
                                }
                            }
                        );
                    }
                }
                else if (targetMetadata.Attributes.Any(a => a.LogicalName == targetModifiedOnAttributeName))
                {
                    query.Criteria.AddCondition(modifiedOnCondition);
                }
            }

            switch (targetMetadata.LogicalName)
            {
                // Only addresses matching (addressnumber > 2 and objecttypecode 1) or
                // (addressnumber > 3 and objecttypecode 2) are read. For example, address number 3
                // qualifies with type code 1 but not with 2. The source query applies the same
                // filter, so both sides select the same subset.
                case "customeraddress":
                    query.Criteria.AddFilter(new FilterExpression(LogicalOperator.Or)
                    {
                        Filters = {
                                    new FilterExpression(LogicalOperator.And){ Conditions = {
                                        new ConditionExpression("addressnumber", ConditionOperator.GreaterThan, 2),
                                        new ConditionExpression("objecttypecode", ConditionOperator.Equal, 1)}},
                                    new FilterExpression(LogicalOperator.And){ Conditions = {
                                        new ConditionExpression("addressnumber", ConditionOperator.GreaterThan, 3),
                                        new ConditionExpression("objecttypecode", ConditionOperator.Equal, 2)}}
                                }
                    });
                    break;
            }

            return query;
        }

        /// <summary>
        /// Builds the source query for the create pass: the create columns plus any extra names
        /// from the caller, entity-specific filters, and an optional modified-on lower bound. Extra
        /// names are appended without removing duplicates.
        /// </summary>
        public static QueryExpression GetCreateSourceQuery(EntityMetadata sourceMetadata, EntityMetadata targetMetadata, List<string> additionalAttributes = null, DateTime? earliestDate = null)
        {
            var sourceAttributesForCreate = GetSourceAttributesForCreate(sourceMetadata, targetMetadata);

            var query = new QueryExpression(sourceMetadata.LogicalName)
            {
                ColumnSet = new ColumnSet(sourceAttributesForCreate.Concat(additionalAttributes ?? new List<string>()).ToArray()),
            };

            switch (sourceMetadata.LogicalName)
            {
                case "systemuser":
                    //Make sure that Microsoft Dynamics CRM system user and the CRM background process system user are excluded.
                    FilterExpression filter = new FilterExpression();
                    // Users whose last name is SYSTEM or INTEGRATION are excluded, and only users
                    // with accessmode 0 are read; Distinct is set because this query returns user
                    // rows.
                    filter.AddCondition(new ConditionExpression("lastname", ConditionOperator.NotIn, "SYSTEM", "INTEGRATION"));
                    filter.AddCondition("accessmode", ConditionOperator.Equal, 0);
                    query.Criteria.AddFilter(filter);
                    query.Distinct = true;
                    break;

                case "connection":
                    FilterExpression filter2 = new FilterExpression();
                    // Only connection records flagged ismaster are read.
                    filter2.AddCondition(new ConditionExpression("ismaster", ConditionOperator.Equal, true));
                    query.Criteria.AddFilter(filter2);
                    break;

                case "annotation":
                    // With attachment extraction enabled, the record with this fixed id is left
                    // out of the query.
                    if (Configuration.AttachmentExtractorSupport)
                        query.Criteria.AddCondition("annotationid", ConditionOperator.NotEqual, new Guid("abababab-abab-abab-abab-abababababab"));
                    break;

                case "activitymimeattachment":
                    if (Configuration.AttachmentExtractorSupport)
                        query.Criteria.AddCondition("activitymimeattachmentid", ConditionOperator.NotEqual, new Guid("abababab-abab-abab-abab-abababababab"));
                    break;

                case "email":
                case "sharepointdocumentlocation":
                    // Emails and document locations are read in ascending creation order, oldest
                    // first.
                    query.AddOrder("createdon", OrderType.Ascending);
                    break;

                case "customeraddress":
                    query.Criteria.AddFilter(new FilterExpression(LogicalOperator.Or)
                    {
                        Filters = {
                                    new FilterExpression(LogicalOperator.And) { Conditions = {
                                        new ConditionExpression("addressnumber", ConditionOperator.GreaterThan, 2),
                                        new ConditionExpression("objecttypecode", ConditionOperator.Equal, 1)}},
                                    new FilterExpression(LogicalOperator.And) { Conditions = {
                                        new ConditionExpression("addressnumber", ConditionOperator.GreaterThan, 3),
                                        new ConditionExpression("objecttypecode", ConditionOperator.Equal, 2)}}
                        }
                    });
                    break;

                case "team":
                    // When the source has teamtype, only teams of type 0 are read. When it lacks
                    // the attribute, the column is removed so the query never asks for a column
                    // the source does not have; Remove does nothing when the column is absent.
                    if (sourceMetadata.Attributes.Any(a => a.LogicalName == "teamtype"))
                    {
                        var filterExpression = new FilterExpression() { Conditions = { new ConditionExpression("teamtype", ConditionOperator.Equal, 0) }, FilterOperator = LogicalOperator.And };
                        query.Criteria.AddFilter(filterExpression);
                    }
                    else
                    {
                        query.ColumnSet.Columns.Remove("teamtype");
                    }
                    break;

                case "queue":
                    // Two left outer joins attach the user and the team linked to the queue
                    // through queueid; queues with neither link are still returned. The joined ids
                    // come back as aliased values under the given aliases.
                    query.LinkEntities.Add(new LinkEntity("queue", "systemuser", "queueid", "queueid", JoinOperator.LeftOuter)
                    {
                        EntityAlias = "QueueOwnerSystemuser",
                        Columns = new ColumnSet("systemuserid")
                    });
                    query.LinkEntities.Add(new LinkEntity("queue", "team", "queueid", "queueid", JoinOperator.LeftOuter)
                    {
                        EntityAlias = "QueueOwnerTeam",
                        Columns = new ColumnSet("teamid")
                    });
                    break;

                case "fieldpermission":
                    // The admin field security profile is left out of both field permissions and
                    // profiles, through the same condition on fieldsecurityprofileid.
                    query.Criteria.AddCondition("fieldsecurityprofileid", ConditionOperator.NotEqual, EntityInformationCollection.AdminFieldSecurityProfile);
                    break;

                case "fieldsecurityprofile":
                    query.Criteria.AddCondition("fieldsecurityprofileid", ConditionOperator.NotEqual, EntityInformationCollection.AdminFieldSecurityProfile);
                    break;

                case "userquery":
                    // The NotIn condition is added only when there are types to exclude, so it is
                    // never built with an empty value list.
                    if (Configuration.ExcludedUserQueryTypes.Any())
                    {
                        query.Criteria.AddCondition(new ConditionExpression("querytype", ConditionOperator.NotIn, Configuration.ExcludedUserQueryTypes.ToArray()));
                    }
                    break;

                case "usersettings":
                    // User settings are read only for the configured source users. Guid.Empty is
                    // added when that list is empty so the In condition always has at least one
                    // value.
                    var systemuserValues = Configuration.UpdateSourceUsers.Cast<object>().ToList();
                    if (!systemuserValues.Any()) systemuserValues.Add(Guid.Empty);
                    query.Criteria.AddCondition("systemuserid", ConditionOperator.In, systemuserValues.ToArray());
                    break;

                case "knowledgearticle":
                    // Only non-root knowledge articles are read.
                    query.Criteria.AddCondition("isrootarticle", ConditionOperator.Equal, false);
                    break;

                case "documenttemplate":
                    // Document templates with documenttype 1 are not read.
                    query.Criteria.AddCondition("documenttype", ConditionOperator.NotEqual, 1);
                    break;
            }

            // This date condition is added after the entity-specific filters, so it combines with
            // them by AND in the top-level criteria, and only when the source has modifiedon.
            if (earliestDate != null && sourceMetadata.Attributes.Any(a => a.LogicalName == "modifiedon"))
            {
                query.Criteria.AddCondition(new ConditionExpression("modifiedon", ConditionOperator.GreaterEqual, earliestDate.Value.ToString("u")));
            }
            return query;
        }

        /// <summary>
        /// Builds the source query for the update pass, selecting GetAttributesForUpdate columns.
        /// Unlike the create query it applies no date limit, no ordering and no Distinct, and it
        /// filters only connections, user queries and attachment entities.
        /// </summary>
        public static QueryExpression GetUpdateSourceQuery(EntityMetadata sourceMetadata, EntityMetadata targetEntityMetadata)
        {
            QueryExpression query = new QueryExpression(sourceMetadata.LogicalName)
            {
                ColumnSet = new ColumnSet(GetAttributesForUpdate(sourceMetadata, targetEntityMetadata).ToArray()),
            };

            switch (sourceMetadata.LogicalName)
            {
                case "connection":
                    FilterExpression filter = new FilterExpression();
                    filter.AddCondition(new ConditionExpression("ismaster", ConditionOperator.Equal, true));
                    query.Criteria.AddFilter(filter);
                    break;

                case "userquery":
                    if (Configuration.ExcludedUserQueryTypes.Any())
                    {
                        // The excluded query types are added in their own nested filter, but the
                        // effect is the same AND as in the create query.
                        FilterExpression filter2 = new FilterExpression();
                        filter2.AddCondition(new ConditionExpression("querytype", ConditionOperator.NotIn, Configuration.ExcludedUserQueryTypes.ToArray()));
                        query.Criteria.AddFilter(filter2);
                    }
                    break;

                case "annotation":
                    if (Configuration.AttachmentExtractorSupport)
                        query.Criteria.AddCondition("annotationid", ConditionOperator.NotEqual, new Guid("abababab-abab-abab-abab-abababababab"));
                    break;

                case "activitymimeattachment":
                    // For attachments, every source attribute that is valid for create and read
                    // and not yet selected is added, so the update query reads the full creatable
                    // attachment.
                    var defaultPublicLists = sourceMetadata.Attributes.Where(a => a.IsValidForCreate.GetValueOrDefault(false) && a.IsValidForRead.GetValueOrDefault(false) && !query.ColumnSet.Columns.Contains(a.LogicalName)).Select(a => a.LogicalName);
                    query.ColumnSet.Columns.AddRange(defaultPublicLists);
                    if (Configuration.AttachmentExtractorSupport)
                        query.Criteria.AddCondition("activitymimeattachmentid", ConditionOperator.NotEqual, new Guid("abababab-abab-abab-abab-abababababab"));
                    break;
            }
            return query;
        }

        /// <summary>
        /// Returns source names of readable attributes whose target counterpart is a valid,
        /// creatable option set with a DefaultFormValue of zero or more.
        /// </summary>
        public static List<string> GetOptionSetAttributesWithDefaultForCreate(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            return targetEntityMetadata.Attributes
                .GetValidAttributes()
                .GetOptionSets()
                .Where(item => item.DefaultFormValue >= 0)
                .GetCreateableAttributes()
                .ReverseMapAttributes(sourceEntityMetadata)
                .GetReadableAttributes()
                .Select(attribute => attribute.LogicalName)
                .ToList();
        }

        /// <summary>
        /// Lists the source columns for the update pass. It starts from the target's updateable
        /// attributes mapped back to readable source attributes, then adds six fixed audit and
        /// state columns, the configured extended names, and the converters' required names.
        /// Excluded and reduced names are filtered out before the converter names are added, so a
        /// converter can still bring one back. Finally only names the source entity really has are
        /// kept; for example, a converter name missing from the source is dropped.
        /// </summary>
        public static List<string> GetAttributesForUpdate(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            var sourceInfo = EntityInformationCollection.Source[sourceEntityMetadata.LogicalName];
            var forcedAttributes = new List<string> { "createdon", "modifiedon", "createdby", "modifiedby", "statecode", "statuscode" };

            return targetEntityMetadata.Attributes
                .GetValidAttributes()
                .GetUpdateableAttributes(EntityInformationCollection.Target[targetEntityMetadata.LogicalName])
                .ReverseMapAttributes(sourceEntityMetadata)
                .GetReadableAttributes()
                .Concat(sourceEntityMetadata.Attributes.Where(attribute => forcedAttributes.Contains(attribute.LogicalName)))
                .Select(attribute => attribute.LogicalName)
                .Concat(sourceInfo?.ExtendedAttributes ?? new List<string>())
                .Where(attribute => sourceInfo?.ExcludedAttributes.Contains(attribute) != true 
                                    && sourceInfo?.ReducedAttributes.Contains(attribute) != true)
                .Concat(ConverterManager.GetRequiredAttributes(sourceEntityMetadata.LogicalName, targetEntityMetadata.LogicalName))
                .Distinct()
                .Where(attributeName => sourceEntityMetadata.Attributes.Any(attribute => attribute.LogicalName == attributeName))
                .ToList();
        }

        /// <summary>
        /// Returns target attribute names that must not be written: attributes that fail the
        /// validity filter, the source's excluded attributes mapped to target names, attributes
        /// that cannot be updated, and three process-related fields. Duplicates are removed.
        /// </summary>
        public static List<string> GetForbiddenAttributes(EntityMetadata sourceEntityMetadata, EntityMetadata targetEntityMetadata)
        {
            var validAttributes = targetEntityMetadata.Attributes
                .GetValidAttributes()
                .Select(attribute => attribute.LogicalName)
                .ToList();

            // This is the complement of the valid set within the target's attribute list.
            var notValidTargetAttributeNames = targetEntityMetadata.Attributes
                .Where(attribute => !validAttributes.Contains(attribute.LogicalName))
                .Select(attribute => attribute.LogicalName)
                .ToList();

            var excludedTargetAttributeNames = EntityInformationCollection.Source[sourceEntityMetadata.LogicalName].ExcludedAttributes
                .Select(attribute => Configuration.MapAttribute(sourceEntityMetadata.LogicalName, targetEntityMetadata.LogicalName, attribute, true))
                .ToList();

            var notUpdateableAttributeNames = targetEntityMetadata.Attributes
                .GetNotUpdateableAttributes(EntityInformationCollection.Target[targetEntityMetadata.LogicalName])
                .Select(attribute => attribute.LogicalName)
                .ToList();

            return notValidTargetAttributeNames
                .Concat(excludedTargetAttributeNames)
                .Concat(notUpdateableAttributeNames)
                .Concat(new[] { "traversedpath", "processid", "stageid" })
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A pair whose source and target entity names match uses the target's create order. A
        /// mapped pair goes one step earlier. For example, a create order of 40 gives 39 for a
        /// mapped pair, and a missing order gives 0 or -1.
        /// </summary>
        public static int GetCreateOrder((EntityInformation sourceEntityInformation, EntityInformation targetEntityInformation) info)
        {
            if (info.sourceEntityInformation.EntityName == info.targetEntityInformation.EntityName)
            {
                return (info.targetEntityInformation.CreateOrder.GetValueOrDefault());
            }
            else
            {
                return (info.targetEntityInformation.CreateOrder.GetValueOrDefault() - 1);
            }
        }

        /// <summary>
        /// Update order works the other way round: a mapped pair runs one step after the target's
        /// own update order. For example, 40 becomes 41, and a missing order gives 0 or 1.
        /// </summary>
        public static int GetUpdateOrder((EntityInformation sourceEntityInformation, EntityInformation targetEntityInformation) info)
        {
            if (info.sourceEntityInformation.EntityName == info.targetEntityInformation.EntityName)
            {
                return (info.targetEntityInformation.UpdateOrder.GetValueOrDefault());
            }
            else
            {
                return (info.targetEntityInformation.UpdateOrder.GetValueOrDefault() + 1);
            }
        }

        /// <summary>
        /// Equality comparer used by the Distinct call in GetSystemrequiredAttributes, so an
        /// attribute that is both system-required and configured as required is kept once; the
        /// first occurrence wins.
        /// </summary>
        private sealed class AttributeMetadataLogicalNameComparor : IEqualityComparer<AttributeMetadata>
        {
            public bool Equals(AttributeMetadata x, AttributeMetadata y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // Objects of different metadata subclasses are never equal, even when their
                // logical names match.
                if (x.GetType() != y.GetType()) return false;
                return x.LogicalName == y.LogicalName;
            }

            public int GetHashCode(AttributeMetadata obj)
            {
                // Hashing by logical name alone is consistent with Equals, because equal objects
                // always share a name; a null name hashes to 0.
                return (obj.LogicalName != null ? obj.LogicalName.GetHashCode() : 0);
            }
        }
    }
}
