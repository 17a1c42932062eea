/*
 * Supplies, for each entity logical name, rules that pair source records with records already in
 * the target by a natural key rather than by id. Each rule has three delegates. IndexGenerator
 * turns target records into a dictionary from key to target reference. KeySelector builds the same
 * kind of key from a source record, awaiting RecordMappingCollection.Mapping.Map wherever the key
 * holds a reference that must be translated first. RecordSelector says whether a source record
 * falls under that rule. A name may yield one rule, two (role) or none.
 */
using CrmToOnline.Connection;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.InformationEntities
{
	public class RecordMappingDefinition
	{
		/// <summary>
		/// The defaults make an unconfigured definition inert: an empty index, no record selected
		/// and a null key. Every IndexGenerator below uses ToDictionary, so two target records that
		/// yield the same key throw an exception instead of one replacing the other.
		/// </summary>
		public Func<IEnumerable<Entity>, TargetCrmConnection, Dictionary<object, EntityReference>> IndexGenerator = (changes, _) => new Dictionary<object, EntityReference>();
		public Func<Entity, bool> RecordSelector = _ => false;
		public Func<Entity, Task<object>> KeySelector = _ => null;
		/// <summary>
		/// Private, so definitions exist only as the fixed set produced by GetMappingDefinition.
		/// </summary>
		private RecordMappingDefinition() { }

		/// <summary>
		/// Iterator method: nothing is built until the result is enumerated, and an entity name
		/// without a case gives an empty sequence. Each break ends the sequence after that case's
		/// definitions.
		/// </summary>
		public static IEnumerable<RecordMappingDefinition> GetMappingDefinition(string entityName)
		{
			switch (entityName)
			{
				// Only the root business unit, the one without a parent, is matched. Both sides
				// use Guid.Empty as the key, so the source root pairs with the single target root.
				case "businessunit":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => !record.Contains("parentbusinessunitid")).ToDictionary(record => (object)Guid.Empty, record => record.ToEntityReference()),
						KeySelector = record => Task.FromResult((object)Guid.Empty),
						RecordSelector = record => !record.Contains("parentbusinessunitid")
					};
					break;

				// The target index is keyed by record id. The source key is the id of a systemuser
				// reference built from the source record's id and then mapped. A settings record
				// therefore pairs with the target record whose id equals the mapped user's id.
				case "usersettings":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.ToDictionary(record => (object)record.Id, record => record.ToEntityReference()),
						KeySelector = async record => (object)(await RecordMappingCollection.Mapping.Map(new EntityReference("systemuser", record.Id), false)).Id,
						RecordSelector = record => true
					};
					break;

				// Roles with a template are matched on the pair of template reference and business
				// unit. The template reference is used unmapped, while the source business unit is
				// mapped first. The two role RecordSelectors split on whether roletemplateid is
				// present, so a source role falls under at most one of them.
				case "role":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("roletemplateid")).ToDictionary(record => (object)(record.GetAttributeValue<EntityReference>("roletemplateid"), record.GetAttributeValue<EntityReference>("businessunitid")), record => record.ToEntityReference()),
						KeySelector = async record => (object)(
							record.GetAttributeValue<EntityReference>("roletemplateid"),
							await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("businessunitid"), true)),
						RecordSelector = record => record.Contains("businessunitid") && record.Contains("roletemplateid")
					};
					// Roles without a template fall back to the pair of name and mapped business
					// unit. This index takes every target role that has a name, whether or not it
					// has a template.
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("name")).ToDictionary(record => (object)(record.GetAttributeValue<string>("name"), record.GetAttributeValue<EntityReference>("businessunitid")), record => record.ToEntityReference()),
						KeySelector = async record => (object)(record.GetAttributeValue<string>("name"), await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("businessunitid"), true)),
						RecordSelector = record => record.Contains("businessunitid") && !record.Contains("roletemplateid") && record.Contains("name")
					};
					break;

				// Only default teams are matched, keyed by business unit reference.
				// GetAttributeValue<bool> returns false when isdefault is absent, so such teams
				// are skipped.
				case "team":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("businessunitid") && record.GetAttributeValue<bool>("isdefault")).ToDictionary(record => (object)record.GetAttributeValue<EntityReference>("businessunitid"), record => record.ToEntityReference()),
						KeySelector = async record => await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("businessunitid"), true),
						RecordSelector = record => record.GetAttributeValue<bool>("isdefault"),
					};
					break;

				// The abbreviation string is used unchanged on both sides, so no mapping is
				// needed.
				case "contracttemplate":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("abbreviation")).ToDictionary(record => (object)record.GetAttributeValue<string>("abbreviation"), record => record.ToEntityReference()),
						KeySelector = record => Task.FromResult((object)record.GetAttributeValue<string>("abbreviation")),
						RecordSelector = record => record.Contains("abbreviation")
					};
					break;

				// Resources tied to a user are keyed by user id, with the source user mapped to
				// its target user first.
				case "bookableresource":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("userid")).ToDictionary(record => (object)record.GetAttributeValue<EntityReference>("userid").Id, record => record.ToEntityReference()),
						KeySelector = async record => (object)(await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("userid"), true)).Id,
						RecordSelector = record => record.Contains("userid")
					};
					break;

				// The ISO currency code is compared as is on both sides.
				case "transactioncurrency":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("isocurrencycode")).ToDictionary(record => (object)record.GetAttributeValue<string>("isocurrencycode"), record => record.ToEntityReference()),
						KeySelector = record => Task.FromResult((object)record.GetAttributeValue<string>("isocurrencycode")),
						RecordSelector = record => record.Contains("isocurrencycode")
					};
					break;

				// Keyed by the queued object's reference, which is mapped on the source side. The
				// target index includes only items that have both objectid and queueid.
				case "queueitem":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("objectid") && record.Contains("queueid")).ToDictionary(record => (object)record.GetAttributeValue<EntityReference>("objectid"), record => record.ToEntityReference()),
						KeySelector = async record => await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("objectid"), true),
						RecordSelector = record => record.Contains("objectid")
					};
					break;

				// The key joins schedule id and unit name with a dot; schedule id S and name Hour
				// give "S.Hour". On the source side the schedule reference is mapped first, so its
				// id matches the target schedule's id.
				case "uom":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("uomscheduleid") && record.Contains("name")).ToDictionary(record => (object)($"{record.GetAttributeValue<EntityReference>("uomscheduleid").Id}.{record.GetAttributeValue<string>("name")}"), record => record.ToEntityReference()),
						KeySelector = async record => (object)($"{ (await RecordMappingCollection.Mapping.Map(record.GetAttributeValue<EntityReference>("uomscheduleid"), true)).Id}.{ record.GetAttributeValue<string>("name") }"),
						RecordSelector = record => record.Contains("uomscheduleid") && record.Contains("name"),
					};
					break;

				// Blank or whitespace names are not selected, while the index only requires that
				// the name attribute is present.
				case "uomschedule":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("name")).ToDictionary(record => (object)record.GetAttributeValue<string>("name"), record => record.ToEntityReference()),
						KeySelector = record => Task.FromResult((object)record.GetAttributeValue<string>("name")),
						RecordSelector = record => !string.IsNullOrWhiteSpace(record.GetAttributeValue<string>("name")),
					};
					break;

				// The index ignores the target queue records. It is built from the target's
				// systemuser and team change information, keyed by each entry's key, with the
				// queueid reference from its extended attributes as the value.
				case "queue":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (_, target) => target.ChangeInformation["systemuser"].Concat(target.ChangeInformation["team"]).ToDictionary(record => (object)record.Key, record => record.Value.GetExtendedAttribute<EntityReference>("queueid")),
						KeySelector = record =>
						{
							// Reads the owner id from the aliased columns of a linked user or
							// team, trying the user first. Guid.Empty is returned when neither is
							// present, although RecordSelector requires one of them.
							return Task.FromResult(
								record.GetAttributeValue<AliasedValue>("QueueOwnerSystemuser.systemuserid")?.Value ??
								record.GetAttributeValue<AliasedValue>("QueueOwnerTeam.teamid")?.Value ??
								(object)Guid.Empty);
						},
						RecordSelector = record => record.Contains("QueueOwnerSystemuser.systemuserid") || record.Contains("QueueOwnerTeam.teamid")
					};
					break;

				// The key is profile id, entity name and attribute name joined by dots. It is
				// taken from the source record as is, without mapping the profile reference.
				case "fieldpermission":
					yield return new RecordMappingDefinition
					{
						IndexGenerator = (targetRecords, _) => targetRecords.Where(record => record.Contains("entityname") && record.Contains("attributelogicalname") && record.Contains("fieldsecurityprofileid")).ToDictionary(record => (object)($"{record.GetAttributeValue<EntityReference>("fieldsecurityprofileid").Id}.{record.GetAttributeValue<string>("entityname")}.{record.GetAttributeValue<string>("attributelogicalname")}"), record => record.ToEntityReference()),
						KeySelector = record => Task.FromResult((object)($"{record.GetAttributeValue<EntityReference>("fieldsecurityprofileid").Id}.{record.GetAttributeValue<string>("entityname")}.{record.GetAttributeValue<string>("attributelogicalname")}")),
						RecordSelector = record => record.Contains("entityname") && record.Contains("attributelogicalname") && record.Contains("fieldsecurityprofileid")
					};
					break;
			}
		}
	}
}
