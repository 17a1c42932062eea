/*
 * Extension helpers for a CRM migration tool. They split sequences into batches, pair source
 * change records with their target counterparts, marshal work onto the UI thread, and size request
 * batches by count and serialized bytes. They also filter attribute metadata, copy query trees and
 * add modified-on filters for incremental reads. ExceptMatches relies on shared static state from
 * RecordMappingCollection, Configuration, EntityInformationCollection and ConverterManager. Both
 * filter builders copy the query first, so the caller's QueryExpression is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline
{
	public static class ClassExtensions
	{
		public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int length)
		{
			// i is the element's position modulo length, so it returns to 0 exactly when a
			// partition is full. With length 3 and seven elements, the batches are 3, 3 and 1. A
			// length of 1 gives one element per batch. A length of 0 throws DivideByZeroException
			// once the source is non-empty, and an empty source yields nothing.
			var i = 0;
			var currentPartition = new List<T>();
			foreach (var element in source)
			{
				// The full partition is emitted lazily, only when the next element arrives, so the
				// final partial batch needs the check after the loop.
				if (i == 0 && currentPartition.Any())
				{
					yield return currentPartition;
					currentPartition = new List<T>();
				}
				i++;
				i %= length;
				currentPartition.Add(element);
			}
			if (currentPartition.Any())
			{
				yield return currentPartition;
			}
		}

		public static IEnumerable<T> After<T>(this IEnumerable<T> source, T element)
		{
			// Yields only the items after the first item that equals element; that item itself is
			// excluded. If element never occurs, nothing is yielded. A null item in source throws
			// because Equals is called on it.
			var wasReached = false;
			foreach (var item in source)
			{
				if (wasReached)
				{
					yield return item;
				}
				// Once wasReached is true, the short-circuit stops calling Equals, so later
				// duplicates of element are still yielded.
				wasReached = wasReached || item.Equals(element);
			}
		}

		/// <summary>
		/// Returns the source records whose mapped records are not excluded by the target records, each paired with its matching target record
		/// </summary>
		public static async Task<IEnumerable<(ChangeInformation Source, ChangeInformation Target)>> ExceptMatches(this IEnumerable<ChangeInformation> source, string sourceEntityName, IEnumerable<ChangeInformation> target, string targetEntityName, IEqualityComparer<ChangeInformation> excludeComparer, IEqualityComparer<ChangeInformation> matchComparer, ProgressTracker tracker, ConverterContext converterContext)
        {
			Guid mappedId;
			// Each record in both lists advances the tracker once, so Total is the sum of both
			// counts. Status becomes Finished only when the method completes without throwing.
			tracker.Status = ProcessStatus.Running;

            var sourceList = source as List<ChangeInformation> ?? source.ToList();
            var targetList = target as List<ChangeInformation> ?? target.ToList();

			tracker.Total = sourceList.Count + targetList.Count;

			// targetRecordIndex keys on matchComparer and keeps the first target for each key.
			// excludeSet uses excludeComparer and holds every target, so the two comparers can
			// define different notions of equality.
			var targetRecordIndex = new Dictionary<ChangeInformation, ChangeInformation>(matchComparer);
			var excludeSet = new HashSet<ChangeInformation>(excludeComparer);

			foreach (var targetChangeInformation in targetList)
			{
				tracker.IncrementCurrent();
				if (!targetRecordIndex.ContainsKey(targetChangeInformation))
				{
					targetRecordIndex.Add(targetChangeInformation, targetChangeInformation);
				}
				excludeSet.Add(targetChangeInformation);
			}


            var hasMapping = await RecordMappingCollection.Mapping.ContainsEntity(sourceEntityName);
			// Translates the target's primary id attribute back to a source attribute name. If
			// that name differs from the source's own primary id, the target id comes from a
			// converted attribute rather than the record's id.
			var sourcePrimaryIdAttributeName = Configuration.ReverseMapAttribute(sourceEntityName, targetEntityName, EntityInformationCollection.Target[targetEntityName].PrimaryIdAttributeName);
			var hasPrimaryIdMapping = EntityInformationCollection.Source[sourceEntityName].PrimaryIdAttributeName != sourcePrimaryIdAttributeName;
			
			var result = new List<(ChangeInformation, ChangeInformation)>();

			foreach (var sourceRecord in sourceList)
			{
				tracker.IncrementCurrent();
				var mappedSourceRecord = sourceRecord;

                if (hasPrimaryIdMapping)
                {
					// A converter result that is not a Guid falls back to the source record's own
					// id.
					mappedId = await ConverterManager.ConvertAttribute(sourceRecord.ToEntity(), targetEntityName, sourcePrimaryIdAttributeName, converterContext) is Guid id ? id : sourceRecord.Id;
					mappedSourceRecord = new ChangeInformation(sourceRecord, new EntityReference(targetEntityName, mappedId));
				}
                else if (hasMapping)
                {
					// Used only without a primary id mapping. A null result means the record could
					// not be mapped and is skipped below.
					mappedSourceRecord = await sourceRecord.MapRecord();
				}


				if (mappedSourceRecord == null)
				{
					continue;
				}
				// Add returns false when the mapped record equals a target, or equals an earlier
				// source record. Only the first of several sources that map to the same target is
				// kept, and sources already present in the target are dropped.
				if (excludeSet.Add(mappedSourceRecord))
				{
					// The pair holds the original source record, not the mapped one, together with
					// the matching target, or null when the record will be new in the target.
					result.Add((
						sourceRecord,
						targetRecordIndex.TryGetValue(mappedSourceRecord, out var record) ? record : null)
					);
				}
			}
			tracker.Status = ProcessStatus.Finished;
			return result;
		}

		public static string Scramble(this string text)
		{
			// Lower-cases even indices and upper-cases odd ones, for example "hello" becomes
			// "hElLo".
			return string.Join(string.Empty, text.Select((buchstabe, index) => (index % 2 == 1) ? char.ToUpperInvariant(buchstabe) : char.ToLowerInvariant(buchstabe)));
		}

		public static bool SameElements<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer)
		{
			// Compares as sets under comparer, so order and duplicates are ignored: [1, 1, 2] and
			// [2, 1] are equal.
			var firstSet = new HashSet<T>(first, comparer);
			var secondSet = new HashSet<T>(second, comparer);
			return firstSet.SetEquals(secondSet);
		}

		public static void BeginInvoke(this Control control, Action action)
		{
			// On the UI thread the action runs synchronously. Otherwise it is queued through the
			// control's instance BeginInvoke and this call returns at once. A typed Action
			// argument binds to Control.BeginInvoke(Delegate) instead of this extension, while a
			// lambda binds here because it has no conversion to Delegate.
			if (!control.InvokeRequired)
			{
				action();
			}
			else
			{
				control.BeginInvoke(new InvokeDelegate(action));
			}
		}

		public static int RoundToNearestBorder(this int value, int minimum, int maximum)
		{
			// Clamps value into the inclusive range, for example 15 with 0..10 gives 10 and -3
			// gives 0. An inverted range throws instead of picking a border.
			if (minimum > maximum)
			{
				throw new InvalidOperationException("minimum must be less or equal to maximum.");
			}
			if (value < minimum)
			{
				return minimum;
			}
			if (value > maximum)
			{
				return maximum;
			}
			return value;
		}
        /// <summary>
        /// Copies only the logical name and id. Name and key attributes of the original are not
        /// carried over.
        /// </summary>
        public static EntityReference Clone(this EntityReference reference) => new EntityReference(reference.LogicalName, reference.Id);
        

		public static int RecursiveCount(this IEnumerable<OrganizationRequest> requests)
        {
            // Counts only one level deep: each inner request of an ExecuteTransaction or
            // ExecuteMultiple counts as one, even if it is itself a batch. [Create,
            // ExecuteMultiple with 5 requests] gives 6.
            return requests.Aggregate(0, (count, req) =>
            {
                switch (req)
                {
                    case ExecuteTransactionRequest transActionRequest:
                        return count + transActionRequest.Requests.Count;
                    case ExecuteMultipleRequest multipleRequest:
                        return count + multipleRequest.Requests.Count;
                    default:
                        return count + 1;
                }
            });
        }

        public static Task<long> CalculateSerializedSize(this IEnumerable<OrganizationRequest> requests)
        {
            // Runs on the thread pool and recurses into batch requests, so only leaf requests are
            // serialized and the batch wrappers add no bytes.
            return Task.Run(async () =>
            {
				long sum = 0;
				foreach (var request in requests)
				{
                    switch (request)
					{
						case ExecuteTransactionRequest transActionRequest:
							sum += await transActionRequest.Requests.CalculateSerializedSize();
							break;
						case ExecuteMultipleRequest multipleRequest:
							sum += await multipleRequest.Requests.CalculateSerializedSize();
							break;
						default:
                            using (var stream = new MemoryStream())
				            {
                                // Measures each leaf with a DataContractSerializer for its runtime
                                // type, written to its own MemoryStream; the sum is that stream's
                                // length in bytes.
                                new DataContractSerializer(request.GetType()).WriteObject(stream, request);
					            sum += stream.Length;
				            }
							break;
					}
				}
				return sum;
            });
        }

		public static List<Entity> CompensateModifiedOnForDemo(this List<Entity> records)
		{
			// Outside a Demo licence the list is returned untouched. Otherwise each record's
			// modifiedon is moved forward one second in place, and the same list instance is
			// returned.
			if (LicenceManager.Licence.Type != LizenzTyp.Demo)
			{
				return records;
			}

			foreach (var record in records)
			{
				if (record.Contains("modifiedon"))
				{
					record["modifiedon"] = record.GetAttributeValue<DateTime>("modifiedon").AddSeconds(1);
				}
			}
			return records;
		}

		public static List<Entity> AddToChangeInformation(this List<Entity> records, CrmConnection connection, string key = null, string modifiedOnAttributeName = null)
		{
			// With a key, all records are registered under that key. Without one, they are grouped
			// by entity logical name, one AddRange per entity. The list is returned unchanged so
			// calls can be chained.
			if (!string.IsNullOrWhiteSpace(key))
			{
				connection.ChangeInformation.AddRange(key, records, modifiedOnAttributeName);
			}
			else
			{
				foreach (var item in records.ToLookup(record => record.LogicalName, record => record))
				{
					connection.ChangeInformation.AddRange(item.Key, item, modifiedOnAttributeName);
				}
			}
			return records;
		}

		public static IEnumerable<AttributeMetadata> GetValidAttributes(this IEnumerable<AttributeMetadata> attributeMetadata)
		{
			foreach (var attribute in attributeMetadata)
			{
				// Drops attributes with no type and those of type EntityName or ManagedProperty.
				if (!attribute.AttributeType.HasValue
					|| attribute.AttributeType == AttributeTypeCode.EntityName
					|| attribute.AttributeType == AttributeTypeCode.ManagedProperty)
				{
					continue;
				}

				// Virtual attributes are dropped, except multi-select picklists, which go on to
				// the AttributeOf check, and entityimage, which is yielded before that check.
				if (attribute.AttributeType == AttributeTypeCode.Virtual && !(attribute is MultiSelectPicklistAttributeMetadata))
				{
					if (attribute.LogicalName == "entityimage")
					{
						yield return attribute;
					}
					continue;
				}

				// Attributes that belong to another attribute through AttributeOf are skipped.
				if (!string.IsNullOrWhiteSpace(attribute.AttributeOf))
				{
					continue;
				}
				yield return attribute;
			}
		}

		public static IEnumerable<AttributeMetadata> GetSystemRequiredAttributes(this IEnumerable<AttributeMetadata> attributes)
		{
			return attributes.Where(attributeMetadata => attributeMetadata.RequiredLevel?.Value == AttributeRequiredLevel.SystemRequired);
		}

		public static IEnumerable<AttributeMetadata> GetNotUpdateableAttributes(this IEnumerable<AttributeMetadata> attributes, EntityInformation entityInfo)
		{
			// A null IsValidForUpdate counts as not updateable. With a null entityInfo, no extra
			// names are excluded, so this filter and GetUpdateableAttributes always split the
			// input between them.
			return attributes.Where(attribute => attribute.IsValidForUpdate != true || (entityInfo?.NotUpdateableAttributes.Contains(attribute.LogicalName) ?? false));
		}

		public static IEnumerable<AttributeMetadata> GetCreateableAttributes(this IEnumerable<AttributeMetadata> attributes)
		{
			return attributes.Where(attribute => attribute.IsValidForCreate == true);
		}

		public static IEnumerable<AttributeMetadata> GetUpdateableAttributes(this IEnumerable<AttributeMetadata> attributes, EntityInformation entityInfo)
		{
			return attributes.Where(attribute => attribute.IsValidForUpdate == true && !(entityInfo?.NotUpdateableAttributes.Contains(attribute.LogicalName) ?? false));
		}

		public static IEnumerable<AttributeMetadata> GetReadableAttributes(this IEnumerable<AttributeMetadata> attributes)
		{
			return attributes.Where(attribute => attribute.IsValidForRead == true);
		}

		public static IEnumerable<AttributeMetadata> MapAttributes(this IEnumerable<AttributeMetadata> attributes, EntityMetadata targetMetadata)
		{
			// Translates each attribute name to the target entity, then returns the target
			// metadata's own attributes in target order. Names with no counterpart in the target
			// are dropped silently.
			var mappedAttributes = attributes.Select(attribute => Configuration.MapAttribute(attribute.EntityLogicalName, targetMetadata.LogicalName, attribute.LogicalName, true)).ToList();
			return targetMetadata.Attributes.Where(attribute => mappedAttributes.Contains(attribute.LogicalName));
		}

		public static IEnumerable<AttributeMetadata> ReverseMapAttributes(this IEnumerable<AttributeMetadata> attributes, EntityMetadata sourceMetadata)
		{
			// Mirror of MapAttributes: target names are translated back and matched against the
			// source metadata's attributes.
			var mappedAttributes = attributes.Select(attribute => Configuration.ReverseMapAttribute(sourceMetadata.LogicalName, attribute.EntityLogicalName, attribute.LogicalName)).ToList();
			return sourceMetadata.Attributes.Where(attribute => mappedAttributes.Contains(attribute.LogicalName));
		}

		public static IEnumerable<PicklistAttributeMetadata> GetOptionSets(this IEnumerable<AttributeMetadata> attributes)
		{
			return attributes.OfType<PicklistAttributeMetadata>();
		}

		public static QueryExpression Clone(this QueryExpression query)
		{
			// Builds a new query field by field, cloning the column set, criteria, paging and
			// subquery. Link entities and orders are cloned element by element below, so edits to
			// the copy's filters do not reach the original.
			var newQuery = new QueryExpression
			{
				ColumnSet = query.ColumnSet?.Clone(),
				Criteria = query.Criteria?.Clone(),
				Distinct = query.Distinct,
				EntityName = query.EntityName,
				NoLock = query.NoLock,
				PageInfo = query.PageInfo?.Clone(),
				QueryHints = query.QueryHints,
				SubQueryExpression = query.SubQueryExpression?.Clone(),
				TopCount = query.TopCount
			};

			newQuery.LinkEntities.AddRange(query.LinkEntities.Select(Clone));
			newQuery.Orders.AddRange(query.Orders.Select(Clone));
			return newQuery;
		}

		public static ColumnSet Clone(this ColumnSet columnSet)
		{
			// With AllColumns set, the column list is not copied.
			return columnSet.AllColumns ? new ColumnSet(true) : new ColumnSet(columnSet.Columns.ToArray());
		}

		public static FilterExpression Clone(this FilterExpression filter)
		{
			var newFilter = new FilterExpression
			{
				FilterHint = filter.FilterHint,
				FilterOperator = filter.FilterOperator,
				IsQuickFindFilter = filter.IsQuickFindFilter
			};
			newFilter.Conditions.AddRange(filter.Conditions.Select(Clone));
			newFilter.Filters.AddRange(filter.Filters.Select(Clone));
			return newFilter;
		}

		public static PagingInfo Clone(this PagingInfo pagingInfo)
		{
			return new PagingInfo
			{
				Count = pagingInfo.Count,
				PageNumber = pagingInfo.PageNumber,
				PagingCookie = pagingInfo.PagingCookie,
				ReturnTotalRecordCount = pagingInfo.ReturnTotalRecordCount
			};
		}

		public static LinkEntity Clone(this LinkEntity linkEntity)
		{
			var newLinkEntity = new LinkEntity
			{
				Columns = linkEntity.Columns?.Clone(),
				EntityAlias = linkEntity.EntityAlias,
				JoinOperator = linkEntity.JoinOperator,
				LinkCriteria = linkEntity.LinkCriteria?.Clone(),
				LinkFromAttributeName = linkEntity.LinkFromAttributeName,
				LinkFromEntityName = linkEntity.LinkFromEntityName,
				LinkToAttributeName = linkEntity.LinkToAttributeName,
				LinkToEntityName = linkEntity.LinkToEntityName
			};
			newLinkEntity.LinkEntities.AddRange(linkEntity.LinkEntities.Select(Clone));
			newLinkEntity.Orders.AddRange(linkEntity.Orders.Select(Clone));
			return newLinkEntity;
		}

		public static OrderExpression Clone(this OrderExpression order)
		{
			return new OrderExpression
			{
				Alias = order.Alias,
				AttributeName = order.AttributeName,
				OrderType = order.OrderType
			};
		}

		public static ConditionExpression Clone(this ConditionExpression condition)
		{
			var newCondition = new ConditionExpression
			{
				AttributeName = condition.AttributeName,
				CompareColumns = condition.CompareColumns,
				EntityName = condition.EntityName,
				Operator = condition.Operator
			};
			// The values collection is new, but the value objects inside it are shared with the
			// original condition.
			newCondition.Values.AddRange(condition.Values.ToList());
			return newCondition;
		}

		public static QueryExpression AddModifiedOnFilter(this QueryExpression query, DateTime? lastUpdate, EntityMetadata entityMetadata, string attributeName = "modifiedon")
		{
			var newQuery = Clone(query);
			// When there is no lastUpdate, or the entity lacks the attribute, the result is an
			// unfiltered copy rather than the query itself.
			if (lastUpdate == null)
			{
				return newQuery;
			}
			if (entityMetadata.Attributes.All(attribute => attribute.LogicalName != attributeName))
			{
				return newQuery;
			}
			// The "u" format writes the timestamp as-is with a trailing Z and does no time-zone
			// conversion, so the DateTime's own clock determines the cutoff.
			var newCondition = new ConditionExpression
			{
				AttributeName = attributeName,
				Operator = ConditionOperator.GreaterEqual,
				Values = { lastUpdate.Value.ToString("u") }
			};
			// Under an Or filter, adding the condition directly would make the date just one more
			// alternative. Wrapping the existing criteria as a child of a new And filter applies
			// the cutoff to every branch.
			if (newQuery.Criteria.FilterOperator != LogicalOperator.And)
			{
				var newFilter = new FilterExpression(LogicalOperator.And);
				newFilter.Filters.Add(newQuery.Criteria);
				newFilter.Conditions.Add(newCondition);
				newQuery.Criteria = newFilter;
			}
			else
			{
				newQuery.Criteria.AddCondition(newCondition);
			}
			return newQuery;
		}

		public static QueryExpression AddCloseRecordModifiedOnFilter(this QueryExpression query, DateTime? lastUpdate, EntityMetadata targetMetadata)
		{
			var newQuery = Clone(query);
			if (lastUpdate == null)
			{
				return newQuery;
			}
			// Throws when the target entity has no close information, or when no many-to-one
			// relationship points to its key entity.
			var closeInfo = EntityInformationCollection.Target[targetMetadata.LogicalName].CloseInformation;
			if (closeInfo == null)
			{
				throw new InvalidOperationException("Close Info not found.");
			}
			// When several relationships reference the key entity, the first one found is used.
			var keyEntityRelation = targetMetadata.ManyToOneRelationships.FirstOrDefault(relation => relation.ReferencedEntity == closeInfo.KeyEntity);
			if (keyEntityRelation == null)
			{
				throw new InvalidOperationException("Relationship not found.");
			}

			// The inner join keeps only records whose related key entity record has modifiedon at
			// or after lastUpdate. The record's own modifiedon is not filtered here.
			newQuery.LinkEntities.Add(new LinkEntity
			{
				LinkFromEntityName = keyEntityRelation.ReferencingEntity,
				LinkToEntityName = keyEntityRelation.ReferencedEntity,
				LinkFromAttributeName = keyEntityRelation.ReferencingAttribute,
				LinkToAttributeName = keyEntityRelation.ReferencedAttribute,
				LinkCriteria = new FilterExpression
				{
					Conditions =
					{
						new ConditionExpression
						{
							AttributeName = $"modifiedon",
							Operator = ConditionOperator.GreaterEqual,
							Values = { lastUpdate.Value.ToString("u") }
						}
					}
				},
				JoinOperator = JoinOperator.Inner
			});

			return newQuery;
		}
	}

}
