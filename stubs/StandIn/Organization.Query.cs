// Stands in for the query engine of a Dynamics CRM organization: QueryExpression and the FetchXml that the program
// writes, evaluated over the records of the in-memory organization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.StandIn
{
    internal sealed partial class Organization
    {
        /// <summary>One result row of a query: the main record under "" and each linked record under its alias (null: outer join without match).</summary>
        private sealed class Row : Dictionary<string, Entity>
        {
            public Row With(string alias, Entity record)
            {
                var row = new Row();
                foreach (var item in this)
                {
                    row[item.Key] = item.Value;
                }
                row[alias] = record;
                return row;
            }
        }

        /// <summary>The links of a query with their aliases, and the caller for eq-userid.</summary>
        private sealed class QueryContext
        {
            public readonly List<(LinkEntity link, string alias)> Links = new List<(LinkEntity, string)>();
            public string EntityName;
            public Guid Caller;

            public string Alias(LinkEntity link) => Links.First(item => item.link == link).alias;

            /// <summary>The row key of a condition's entity name: a link's alias or entity name, or the main entity.</summary>
            public string Resolve(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return "";
                }
                var match = Links.FirstOrDefault(item => string.Equals(item.alias, name, StringComparison.OrdinalIgnoreCase)).alias
                            ?? Links.FirstOrDefault(item => item.link.LinkToEntityName == name).alias;
                return match ?? (name == EntityName ? "" : throw Fault($"No link entity with alias or name {name} in the query.", InvalidArgument));
            }
        }

        private EntityCollection RetrieveMultiple(QueryBase query, Guid caller)
        {
            switch (query)
            {
                case QueryExpression expression:
                    return RetrieveMultiple(expression, caller);
                case FetchExpression fetch:
                    return RetrieveMultiple(FromFetchXml(fetch.Query), caller);
                // Only QueryExpression and FetchExpression are evaluated here; CRM also evaluates
                // QueryByAttribute, which raises a fault in this stub.
                default:
                    throw Fault($"{query?.GetType().Name} queries are not supported by the CRM stand-in.");
            }
        }

        private EntityCollection RetrieveMultiple(QueryExpression query, Guid caller)
        {
            EntityMetadata(query.EntityName);
            var context = new QueryContext { EntityName = query.EntityName, Caller = caller };
            foreach (var link in query.LinkEntities)
            {
                Register(link, context);
            }
            var rows = Table(query.EntityName).Values.Select(record => new Row { [""] = record }).ToList();
            foreach (var link in query.LinkEntities)
            {
                rows = Join(rows, "", link, context);
            }
            rows = rows.Where(row => Matches(query.Criteria, row, "", context)).ToList();

            IEnumerable<Row> ordered = rows;
            if (query.Orders.Any())
            {
                var comparer = Comparer<object>.Create(Compare);
                var sorted = rows.OrderBy(row => 0);
                foreach (var order in query.Orders)
                {
                    Func<Row, object> key = row => Normalize(row[""].GetAttributeValue<object>(order.AttributeName));
                    sorted = order.OrderType == OrderType.Descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer);
                }
                ordered = sorted;
            }

            var keepKey = !query.Distinct || query.ColumnSet == null || query.ColumnSet.AllColumns || query.ColumnSet.Columns.Count == 0;
            var results = ordered.Select(row => Project(row, query, context, keepKey)).ToList();
            if (query.Distinct)
            {
                results = results.GroupBy(Signature).Select(group => group.First()).ToList();
            }

            var collection = new EntityCollection { EntityName = query.EntityName, TotalRecordCount = -1 };
            IEnumerable<Entity> page = results;
            // Without top or a page count, every match comes back in one collection here, unlike
            // CRM, which returns at most 5000 records per page and sets MoreRecords.
            var count = query.PageInfo?.Count ?? 0;
            var pageNumber = Math.Max(1, query.PageInfo?.PageNumber ?? 1);
            if (query.TopCount.HasValue)
            {
                page = results.Take(query.TopCount.Value);
            }
            else if (count > 0)
            {
                page = results.Skip((pageNumber - 1) * count).Take(count);
                collection.MoreRecords = results.Count > pageNumber * count;
                // The cookie holds only the page number, unlike CRM's, which also carries the ids
                // of the boundary records of the page.
                collection.PagingCookie = $"<cookie page=\"{pageNumber}\" />";
            }
            if (query.PageInfo?.ReturnTotalRecordCount == true)
            {
                collection.TotalRecordCount = results.Count;
            }
            collection.Entities.AddRange(page);
            return collection;
        }

        private void Register(LinkEntity link, QueryContext context)
        {
            EntityMetadata(link.LinkToEntityName);
            context.Links.Add((link, link.EntityAlias ?? $"{link.LinkToEntityName}{context.Links.Count + 1}"));
            foreach (var nested in link.LinkEntities)
            {
                Register(nested, context);
            }
        }

        private List<Row> Join(List<Row> rows, string parentAlias, LinkEntity link, QueryContext context)
        {
            var alias = context.Alias(link);
            var candidates = Table(link.LinkToEntityName).Values.ToList();
            var result = new List<Row>();
            foreach (var row in rows)
            {
                row.TryGetValue(parentAlias, out var parent);
                var from = Normalize(parent?.GetAttributeValue<object>(link.LinkFromAttributeName));
                var joined = from == null
                    ? new List<Row>()
                    : candidates.Where(candidate => Compare(from, Normalize(candidate.GetAttributeValue<object>(link.LinkToAttributeName))) == 0)
                        .Select(candidate => row.With(alias, candidate))
                        .Where(candidate => Matches(link.LinkCriteria, candidate, alias, context))
                        .ToList();
                foreach (var nested in link.LinkEntities)
                {
                    joined = Join(joined, alias, nested, context);
                }
                if (joined.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter)
                {
                    joined.Add(row.With(alias, null));
                }
                result.AddRange(joined);
            }
            return result;
        }

        private bool Matches(FilterExpression filter, Row row, string alias, QueryContext context)
        {
            if (filter == null || filter.Conditions.Count == 0 && filter.Filters.Count == 0)
            {
                return true;
            }
            var results = filter.Conditions.Select(condition => Matches(condition, row, alias, context))
                .Concat(filter.Filters.Select(child => Matches(child, row, alias, context)));
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(result => result) : results.All(result => result);
        }

        private bool Matches(ConditionExpression condition, Row row, string alias, QueryContext context)
        {
            row.TryGetValue(condition.EntityName == null ? alias : context.Resolve(condition.EntityName), out var record);
            var value = Normalize(record?.GetAttributeValue<object>(condition.AttributeName));
            var values = Flatten(condition.Values).Select(item => Coerce(Normalize(item), value)).ToList();
            bool Is(Func<int, bool> test) => value != null && values.Count > 0 && test(Compare(value, values[0]));
            switch (condition.Operator)
            {
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return Is(result => result == 0);
                case ConditionOperator.NotEqual:
                    // as CRM's "does not equal", the negations let empty values pass
                    return value == null || Is(result => result != 0);
                case ConditionOperator.GreaterThan:
                    return Is(result => result > 0);
                case ConditionOperator.GreaterEqual:
                    return Is(result => result >= 0);
                case ConditionOperator.LessThan:
                    return Is(result => result < 0);
                case ConditionOperator.LessEqual:
                    return Is(result => result <= 0);
                case ConditionOperator.OnOrAfter:
                    return value is DateTime date && values.Count > 0 && values[0] is DateTime day && date >= day.Date;
                case ConditionOperator.In:
                    return value != null && values.Any(item => Compare(value, item) == 0);
                case ConditionOperator.NotIn:
                    return value == null || values.All(item => Compare(value, item) != 0);
                case ConditionOperator.Like:
                case ConditionOperator.NotLike:
                    var pattern = "^" + Regex.Escape(values.FirstOrDefault() as string ?? "").Replace("%", ".*").Replace("_", ".") + "$";
                    return value is string text && Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline) == (condition.Operator == ConditionOperator.Like);
                case ConditionOperator.EqualUserId:
                    return value is Guid user && user == context.Caller;
                case ConditionOperator.NotEqualUserId:
                    return value is Guid other && other != context.Caller;
                default:
                    throw Fault($"The condition operator {condition.Operator} is not supported by the CRM stand-in.");
            }
        }

        private static IEnumerable<object> Flatten(IEnumerable values) =>
            values.Cast<object>().SelectMany(value => value is IEnumerable items && !(value is string) ? Flatten(items) : new[] { value });

        /// <summary>A value in the form it is compared in: a Guid for a reference, a decimal for a number or option, UTC for a date.</summary>
        private static object Normalize(object value)
        {
            switch (value)
            {
                case AliasedValue aliased:
                    return Normalize(aliased.Value);
                case EntityReference reference:
                    return reference.Id;
                case OptionSetValue option:
                    return (decimal)option.Value;
                case Money money:
                    return money.Value;
                case DateTime _:
                    return Copy(value);
                case Enum _:
                case int _:
                case long _:
                case short _:
                case double _:
                case float _:
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>A condition value in the type of the stored value: a Guid's or date's string, an object type code for a logical name.</summary>
        private object Coerce(object value, object stored)
        {
            if (value == null || stored == null || value.GetType() == stored.GetType())
            {
                return value;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (stored)
            {
                case Guid _ when Guid.TryParse(text, out var id):
                    return id;
                case DateTime _ when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date):
                    return date;
                case decimal _ when decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number):
                    return number;
                case bool _ when value is decimal number:
                    return number != 0;
                case bool _ when bool.TryParse(text, out var flag):
                    return flag;
                case string _ when value is decimal typeCode:
                    return Metadata.EntityName((int)typeCode) ?? text;
                case string _:
                    return text;
                default:
                    return value;
            }
        }

        /// <summary>Compares normalized values; null first, strings case-insensitive.</summary>
        private static int Compare(object left, object right)
        {
            if (left == null || right == null)
            {
                return left == null ? right == null ? 0 : -1 : 1;
            }
            if (left is string || right is string || left.GetType() != right.GetType())
            {
                return string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            return ((IComparable)left).CompareTo(right);
        }

        #region Results

        private Entity Project(Row row, QueryExpression query, QueryContext context, bool keepKey)
        {
            var result = Project(row[""], query.ColumnSet, keepKey);
            foreach (var (link, alias) in context.Links)
            {
                if (!row.TryGetValue(alias, out var linked) || linked == null)
                {
                    continue;
                }
                foreach (var attribute in linked.Attributes.Where(attribute => link.Columns != null && (link.Columns.AllColumns || link.Columns.Columns.Contains(attribute.Key))))
                {
                    result[alias + "." + attribute.Key] = new AliasedValue(link.LinkToEntityName, attribute.Key, Output(attribute.Value));
                }
            }
            return result;
        }

        /// <summary>The record with the columns asked for, and its primary id (also for an empty column set).</summary>
        private Entity Project(Entity record, ColumnSet columns, bool keepKey)
        {
            var primaryId = Metadata.Find(record.LogicalName)?.PrimaryIdAttribute;
            var result = new Entity(record.LogicalName) { Id = keepKey ? record.Id : Guid.Empty };
            foreach (var attribute in record.Attributes)
            {
                if (columns != null && (columns.AllColumns || columns.Columns.Contains(attribute.Key)) || keepKey && attribute.Key == primaryId)
                {
                    result[attribute.Key] = Output(attribute.Value);
                }
            }
            return result;
        }

        /// <summary>A copy of a stored value, a reference with the name of the record it points to.</summary>
        private object Output(object value)
        {
            var copy = Copy(value);
            if (copy is EntityReference reference && Find(reference.LogicalName, reference.Id) is Entity target)
            {
                reference.Name = target.GetAttributeValue<object>(Metadata.Find(reference.LogicalName)?.PrimaryNameAttribute ?? "") as string;
            }
            return copy;
        }

        private static string Signature(Entity record) =>
            record.Id + "|" + string.Join("|", record.Attributes.OrderBy(attribute => attribute.Key).Select(attribute => $"{attribute.Key}={Normalize(attribute.Value)}"));

        #endregion

        #region FetchXml

        /// <summary>
        /// Only these operators are read; CRM accepts many more, such as on-or-before or
        /// last-x-days, which fail here with a fault.
        /// </summary>
        private static readonly Dictionary<string, ConditionOperator> FetchOperators = new Dictionary<string, ConditionOperator>
        {
            ["eq"] = ConditionOperator.Equal, ["ne"] = ConditionOperator.NotEqual, ["neq"] = ConditionOperator.NotEqual,
            ["gt"] = ConditionOperator.GreaterThan, ["ge"] = ConditionOperator.GreaterEqual,
            ["lt"] = ConditionOperator.LessThan, ["le"] = ConditionOperator.LessEqual,
            ["in"] = ConditionOperator.In, ["not-in"] = ConditionOperator.NotIn,
            ["null"] = ConditionOperator.Null, ["not-null"] = ConditionOperator.NotNull,
            ["like"] = ConditionOperator.Like, ["not-like"] = ConditionOperator.NotLike,
            ["eq-userid"] = ConditionOperator.EqualUserId, ["on-or-after"] = ConditionOperator.OnOrAfter
        };

        /// <summary>The QueryExpression of a FetchXml query.</summary>
        private static QueryExpression FromFetchXml(string fetchXml)
        {
            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity") ?? throw Fault("FetchXml without entity.");
            var query = new QueryExpression((string)entity.Attribute("name"))
            {
                Distinct = (bool?)fetch.Attribute("distinct") ?? false,
                TopCount = (int?)fetch.Attribute("top"),
                ColumnSet = new ColumnSet()
            };
            if (fetch.Attribute("count") != null)
            {
                query.PageInfo = new PagingInfo { Count = (int)fetch.Attribute("count"), PageNumber = (int?)fetch.Attribute("page") ?? 1, PagingCookie = (string)fetch.Attribute("paging-cookie") };
            }
            ReadFetchNode(entity, query.EntityName, query.ColumnSet, query.Criteria, query.LinkEntities, query.Orders);
            // An entity without attribute elements returns all columns.
            query.ColumnSet.AllColumns |= query.ColumnSet.Columns.Count == 0;
            return query;
        }

        private static void ReadFetchNode(XElement node, string entityName, ColumnSet columns, FilterExpression criteria, DataCollection<LinkEntity> links, DataCollection<OrderExpression> orders)
        {
            foreach (var child in node.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "all-attributes":
                        columns.AllColumns = true;
                        break;
                    case "attribute":
                        // Only the attribute name is read; alias, aggregate and groupby are
                        // ignored, so an aggregate query returns plain rows here instead of CRM's
                        // grouped results.
                        columns.AddColumn((string)child.Attribute("name"));
                        break;
                    case "order":
                        orders?.Add(new OrderExpression((string)child.Attribute("attribute"), (bool?)child.Attribute("descending") == true ? OrderType.Descending : OrderType.Ascending));
                        break;
                    case "filter":
                        criteria.AddFilter(ReadFetchFilter(child));
                        break;
                    case "link-entity":
                        var name = (string)child.Attribute("name");
                        var link = new LinkEntity(entityName, name, (string)child.Attribute("to"), (string)child.Attribute("from"),
                            (string)child.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
                        {
                            EntityAlias = (string)child.Attribute("alias"),
                            Columns = new ColumnSet()
                        };
                        // Orders are passed as null, so order elements inside a link-entity are
                        // dropped, while CRM also sorts by them.
                        ReadFetchNode(child, name, link.Columns, link.LinkCriteria, link.LinkEntities, null);
                        links.Add(link);
                        break;
                }
            }
        }

        private static FilterExpression ReadFetchFilter(XElement filter)
        {
            var result = new FilterExpression((string)filter.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var child in filter.Elements())
            {
                if (child.Name.LocalName == "filter")
                {
                    result.AddFilter(ReadFetchFilter(child));
                    continue;
                }
                var operatorName = (string)child.Attribute("operator");
                var values = child.Attribute("value") != null ? new object[] { (string)child.Attribute("value") } : child.Elements("value").Select(value => (object)value.Value).ToArray();
                result.AddCondition(new ConditionExpression((string)child.Attribute("entityname"), (string)child.Attribute("attribute"),
                    FetchOperators.TryGetValue(operatorName ?? "", out var conditionOperator) ? conditionOperator : throw Fault($"The FetchXml operator {operatorName} is not supported by the CRM stand-in."),
                    values));
            }
            return result;
        }

        #endregion
    }
}
