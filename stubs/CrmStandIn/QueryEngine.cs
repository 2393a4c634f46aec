// Stand-in for a Dynamics CRM organization (for tests and the example): evaluates QueryExpression,
// QueryByAttribute and FetchXML (turned into a QueryExpression) over the in-memory store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
	internal static class QueryEngine
	{
		// One joined row: the root record under "" and each linked record under its alias.
		private sealed class Row : Dictionary<string, Entity>
		{
			public Row()
			{
			}

			public Row(Row other) : base(other)
			{
			}
		}

		private sealed class Aggregate
		{
			public string Alias;
			public string EntityAlias;
			public string EntityName;
			public string Attribute;
			public string Function;
			public bool Distinct;
		}

		public static EntityCollection Run(QueryBase query, Func<string, Dictionary<Guid, Entity>> table)
		{
			switch (query)
			{
				case QueryExpression expression:
					return evaluate(expression, null, table);
				case QueryByAttribute byAttribute:
					return evaluate(fromQueryByAttribute(byAttribute), null, table);
				case FetchExpression fetch:
					var aggregates = new List<Aggregate>();
					var converted = fromFetchXml(fetch.Query, aggregates);
					return evaluate(converted, aggregates.Count > 0 ? aggregates : null, table);
				default:
					throw CrmOrganization.fault(CrmOrganization.GenericError, "The query type " + query?.GetType().Name + " is not supported by the stand-in organization.");
			}
		}

		// A copy of a stored record with the id and the selected (present) attributes, with formatted values.
		public static Entity Project(Entity record, ColumnSet columns, bool withPrimaryId = true)
		{
			var result = new Entity(record.LogicalName, record.Id);
			foreach (var attribute in record.Attributes)
			{
				if (attribute.Value != null && (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key) || (withPrimaryId && attribute.Key == record.LogicalName + "id")))
				{
					result[attribute.Key] = attribute.Value;
				}
			}
			format(result);
			return result;
		}

		private static void format(Entity entity)
		{
			foreach (var attribute in entity.Attributes)
			{
				var value = attribute.Value is AliasedValue aliased ? aliased.Value : attribute.Value;
				if (value is OptionSetValue option)
				{
					// Formatted values are produced only for option sets and only as the number in
					// text, e.g. OptionSetValue(3) gives "3"; a real organization gives the
					// option's label and also formats money, dates, lookups and booleans.
					entity.FormattedValues[attribute.Key] = option.Value.ToString(CultureInfo.InvariantCulture);
				}
				else if (value is OptionSetValueCollection options)
				{
					entity.FormattedValues[attribute.Key] = string.Join("; ", options.Select(o => o.Value.ToString(CultureInfo.InvariantCulture)));
				}
			}
		}

		private static EntityCollection evaluate(QueryExpression query, List<Aggregate> aggregates, Func<string, Dictionary<Guid, Entity>> table)
		{
			var rows = table(query.EntityName).Values.Select(r => new Row { [""] = r }).ToList();
			foreach (var link in query.LinkEntities)
			{
				rows = join(rows, "", link, table);
			}
			rows = rows.Where(r => matches(query.Criteria, r, "")).ToList();

			var result = new EntityCollection { EntityName = query.EntityName };
			if (aggregates != null)
			{
				// Aggregates always yield one record holding only the aggregate columns; groupby
				// attributes were read as plain columns and are dropped, whereas a real
				// organization returns one record per group.
				var entity = new Entity(query.EntityName);
				foreach (var aggregate in aggregates)
				{
					entity[aggregate.Alias] = new AliasedValue(aggregate.EntityName, aggregate.Attribute, count(rows, aggregate));
				}
				result.Entities.Add(entity);
				return result;
			}

			var orders = query.Orders.Select(o => (Alias: "", Order: o)).Concat(linkOrders(query.LinkEntities)).ToList();
			if (orders.Count > 0)
			{
				rows.Sort((a, b) =>
				{
					foreach (var (alias, order) in orders)
					{
						var c = compareValues(getValue(a, alias, order.AttributeName), getValue(b, alias, order.AttributeName));
						if (c != 0)
						{
							return order.OrderType == OrderType.Descending ? -c : c;
						}
					}
					return 0;
				});
			}

			var entities = rows.Select(r => toEntity(r, query)).ToList();
			if (query.Distinct)
			{
				entities = entities.GroupBy(key).Select(g => g.First()).ToList();
			}

			var total = entities.Count;
			var page = query.PageInfo;
			// Without a page count every matching record is returned at once; a real organization
			// returns at most 5000 per page.
			if (page != null && page.Count > 0)
			{
				var skip = (Math.Max(page.PageNumber, 1) - 1) * page.Count;
				entities = entities.Skip(skip).Take(page.Count).ToList();
				result.MoreRecords = total > skip + page.Count;
				// The cookie carries only the page number and is never read back, so paging
				// follows PageNumber alone; real cookies also hold boundary record ids used to
				// resume the query.
				result.PagingCookie = "<cookie page=\"" + Math.Max(page.PageNumber, 1) + "\" />";
			}
			result.TotalRecordCount = page != null && page.ReturnTotalRecordCount ? total : -1;
			result.Entities.AddRange(entities);
			return result;
		}

		private static IEnumerable<(string, OrderExpression)> linkOrders(IEnumerable<LinkEntity> links)
		{
			foreach (var link in links)
			{
				foreach (var order in link.Orders)
				{
					yield return (aliasOf(link), order);
				}
				foreach (var nested in linkOrders(link.LinkEntities))
				{
					yield return nested;
				}
			}
		}

		private static List<Row> join(List<Row> rows, string parentAlias, LinkEntity link, Func<string, Dictionary<Guid, Entity>> table)
		{
			var alias = aliasOf(link);
			var candidates = table(link.LinkToEntityName).Values.Where(c => matches(link.LinkCriteria, new Row { [""] = c }, "")).ToList();
			var result = new List<Row>();
			foreach (var row in rows)
			{
				var matched = new List<Row>();
				if (row.TryGetValue(parentAlias, out var parent))
				{
					var from = normalize(parent.Attributes.TryGetValue(link.LinkFromAttributeName, out var f) ? f : null);
					foreach (var candidate in candidates)
					{
						var to = normalize(candidate.Attributes.TryGetValue(link.LinkToAttributeName, out var t) ? t : null);
						if (from != null && to != null && compareValues(from, to) == 0)
						{
							matched.Add(new Row(row) { [alias] = candidate });
						}
					}
				}
				foreach (var nested in link.LinkEntities)
				{
					matched = join(matched, alias, nested, table);
				}
				if (matched.Count > 0)
				{
					result.AddRange(matched);
				}
				else if (link.JoinOperator == JoinOperator.LeftOuter)
				{
					result.Add(row);
				}
			}
			return result;
		}

		private static string aliasOf(LinkEntity link)
		{
			return string.IsNullOrEmpty(link.EntityAlias) ? link.LinkToEntityName : link.EntityAlias;
		}

		private static Entity toEntity(Row row, QueryExpression query)
		{
			var entity = Project(row[""], query.ColumnSet ?? new ColumnSet(), !query.Distinct);
			addLinkColumns(entity, row, query.LinkEntities);
			format(entity);
			return entity;
		}

		private static void addLinkColumns(Entity entity, Row row, IEnumerable<LinkEntity> links)
		{
			foreach (var link in links)
			{
				var alias = aliasOf(link);
				if (row.TryGetValue(alias, out var linked) && link.Columns != null)
				{
					foreach (var attribute in linked.Attributes)
					{
						if (attribute.Value != null && (link.Columns.AllColumns || link.Columns.Columns.Contains(attribute.Key)))
						{
							entity[alias + "." + attribute.Key] = new AliasedValue(link.LinkToEntityName, attribute.Key, attribute.Value);
						}
					}
				}
				addLinkColumns(entity, row, link.LinkEntities);
			}
		}

		private static string key(Entity entity)
		{
			return string.Join("|", entity.Attributes.OrderBy(a => a.Key).Select(a => a.Key + "=" + Convert.ToString(normalize(a.Value), CultureInfo.InvariantCulture)));
		}

		private static int count(List<Row> rows, Aggregate aggregate)
		{
			if (aggregate.Function == "count")
			{
				return rows.Count;
			}
			if (aggregate.Function != "countcolumn")
			{
				// Only count and countcolumn are supported; sum, avg, min and max, which a real
				// organization accepts, raise a fault.
				throw CrmOrganization.fault(CrmOrganization.GenericError, "The aggregate " + aggregate.Function + " is not supported by the stand-in organization.");
			}
			var values = rows.Select(r => getValue(r, aggregate.EntityAlias, aggregate.Attribute)).Where(v => v != null);
			return aggregate.Distinct ? values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture).ToLowerInvariant()).Distinct().Count() : values.Count();
		}

		private static object getValue(Row row, string alias, string attribute)
		{
			return row.TryGetValue(alias ?? "", out var entity) && entity.Attributes.TryGetValue(attribute, out var value) ? normalize(value) : null;
		}

		private static bool matches(FilterExpression filter, Row row, string defaultAlias)
		{
			if (filter == null)
			{
				return true;
			}
			var results = filter.Conditions.Select(c => matches(c, row, defaultAlias)).Concat(filter.Filters.Select(f => matches(f, row, defaultAlias)));
			return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
		}

		private static bool matches(ConditionExpression condition, Row row, string defaultAlias)
		{
			var value = getValue(row, defaultAlias, condition.AttributeName);
			var values = condition.Values.SelectMany(v => v is IEnumerable list && !(v is string) ? list.Cast<object>() : new[] { v }).Select(v => convertTo(normalize(v), value)).ToList();
			switch (condition.Operator)
			{
				case ConditionOperator.Null:
					return value == null;
				case ConditionOperator.NotNull:
					return value != null;
			}
			if (value == null)
			{
				return false;
			}
			switch (condition.Operator)
			{
				case ConditionOperator.Equal:
					return compareValues(value, values[0]) == 0;
				case ConditionOperator.NotEqual:
					return compareValues(value, values[0]) != 0;
				case ConditionOperator.GreaterThan:
					return compareValues(value, values[0]) > 0;
				case ConditionOperator.GreaterEqual:
					return compareValues(value, values[0]) >= 0;
				case ConditionOperator.LessThan:
					return compareValues(value, values[0]) < 0;
				case ConditionOperator.LessEqual:
					return compareValues(value, values[0]) <= 0;
				case ConditionOperator.In:
					return values.Any(v => compareValues(value, v) == 0);
				case ConditionOperator.Between:
					return compareValues(value, values[0]) >= 0 && compareValues(value, values[1]) <= 0;
				case ConditionOperator.Like:
					return isLike(value, values[0]);
				case ConditionOperator.NotLike:
					return !isLike(value, values[0]);
				// Only the operators above are supported; the many others a real organization
				// accepts, such as BeginsWith or On, raise a fault.
				default:
					throw CrmOrganization.fault(CrmOrganization.GenericError, "The condition operator " + condition.Operator + " is not supported by the stand-in organization.");
			}
		}

		private static bool isLike(object value, object pattern)
		{
			// Only % becomes a wildcard, e.g. pattern a_c matches only the literal text a_c; LIKE
			// in a real organization also treats _ as one character and [...] as a character set.
			var regex = "^" + Regex.Escape(Convert.ToString(pattern, CultureInfo.InvariantCulture)).Replace("%", ".*") + "$";
			return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		// Reduces SDK values to comparable ones: lookups to their id, option sets and money to numbers, numbers to decimal.
		private static object normalize(object value)
		{
			switch (value)
			{
				case AliasedValue aliased:
					return normalize(aliased.Value);
				case EntityReference reference:
					return reference.Id;
				case OptionSetValue option:
					return (decimal)option.Value;
				case Money money:
					return money.Value;
				case int _:
				case long _:
				case short _:
				case double _:
				case float _:
				case decimal _:
					return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
				default:
					return value;
			}
		}

		// Converts a condition value to the type of the stored value it is compared with.
		private static object convertTo(object value, object stored)
		{
			if (value == null || stored == null || value.GetType() == stored.GetType())
			{
				return value;
			}
			try
			{
				var text = Convert.ToString(value, CultureInfo.InvariantCulture);
				switch (stored)
				{
					case Guid _:
						return Guid.Parse(text);
					case bool _:
						return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
					case decimal _:
						return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
					case DateTime _:
						return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					case string _:
						return text;
				}
			}
			catch (FormatException)
			{
			}
			return value;
		}

		private static int compareValues(object a, object b)
		{
			if (a == null || b == null)
			{
				return a == null ? (b == null ? 0 : -1) : 1;
			}
			if (a is string || b is string || a.GetType() != b.GetType() || !(a is IComparable))
			{
				return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
			}
			if (a is DateTime da && b is DateTime db)
			{
				return da.ToUniversalTime().CompareTo(db.ToUniversalTime());
			}
			return ((IComparable)a).CompareTo(b);
		}

		private static QueryExpression fromQueryByAttribute(QueryByAttribute query)
		{
			var expression = new QueryExpression(query.EntityName) { ColumnSet = query.ColumnSet, PageInfo = query.PageInfo };
			for (var i = 0; i < query.Attributes.Count; i++)
			{
				expression.Criteria.AddCondition(query.Attributes[i], ConditionOperator.Equal, query.Values[i]);
			}
			expression.Orders.AddRange(query.Orders);
			return expression;
		}

		private static QueryExpression fromFetchXml(string fetchXml, List<Aggregate> aggregates)
		{
			var fetch = XElement.Parse(fetchXml);
			var entity = fetch.Element("entity");
			var query = new QueryExpression((string)entity.Attribute("name"))
			{
				Distinct = (bool?)fetch.Attribute("distinct") ?? false,
				ColumnSet = new ColumnSet()
			};
			// Only count and page are read; top and paging-cookie have no effect here, although a
			// real organization honours them.
			if (fetch.Attribute("count") != null || fetch.Attribute("page") != null)
			{
				query.PageInfo = new PagingInfo
				{
					Count = (int?)fetch.Attribute("count") ?? 0,
					PageNumber = (int?)fetch.Attribute("page") ?? 1
				};
			}
			var isAggregate = (bool?)fetch.Attribute("aggregate") ?? false;
			readFetchNode(entity, query.ColumnSet, query.Criteria, query.Orders, query.LinkEntities, null, query.EntityName, isAggregate ? aggregates : null);
			return query;
		}

		private static void readFetchNode(XElement node, ColumnSet columns, FilterExpression criteria, DataCollection<OrderExpression> orders, DataCollection<LinkEntity> links, string alias, string entityName, List<Aggregate> aggregates)
		{
			foreach (var element in node.Elements())
			{
				switch (element.Name.LocalName)
				{
					case "all-attributes":
						columns.AllColumns = true;
						break;
					case "attribute":
						var name = (string)element.Attribute("name");
						if (aggregates != null && element.Attribute("aggregate") != null)
						{
							aggregates.Add(new Aggregate
							{
								Alias = (string)element.Attribute("alias") ?? name,
								EntityAlias = alias,
								EntityName = entityName,
								Attribute = name,
								Function = ((string)element.Attribute("aggregate")).ToLowerInvariant(),
								Distinct = (bool?)element.Attribute("distinct") ?? false
							});
						}
						else
						{
							columns.AddColumn(name);
						}
						break;
					case "filter":
						criteria.AddFilter(readFilter(element));
						break;
					case "order":
						orders.Add(new OrderExpression((string)element.Attribute("attribute"), ((bool?)element.Attribute("descending") ?? false) ? OrderType.Descending : OrderType.Ascending));
						break;
					case "link-entity":
						var link = new LinkEntity
						{
							LinkFromEntityName = entityName,
							LinkToEntityName = (string)element.Attribute("name"),
							LinkFromAttributeName = (string)element.Attribute("to"),
							LinkToAttributeName = (string)element.Attribute("from"),
							EntityAlias = (string)element.Attribute("alias"),
							JoinOperator = (string)element.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner,
							Columns = new ColumnSet()
						};
						readFetchNode(element, link.Columns, link.LinkCriteria, link.Orders, link.LinkEntities, aliasOf(link), link.LinkToEntityName, aggregates);
						links.Add(link);
						break;
				}
			}
		}

		private static FilterExpression readFilter(XElement element)
		{
			var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
			foreach (var child in element.Elements())
			{
				if (child.Name.LocalName == "filter")
				{
					filter.AddFilter(readFilter(child));
				}
				else if (child.Name.LocalName == "condition")
				{
					var values = child.Elements("value").Select(v => (object)v.Value).ToList();
					if (child.Attribute("value") != null)
					{
						values.Insert(0, (string)child.Attribute("value"));
					}
					filter.AddCondition(new ConditionExpression((string)child.Attribute("attribute"), fetchOperator((string)child.Attribute("operator")), values.ToArray()));
				}
			}
			return filter;
		}

		private static ConditionOperator fetchOperator(string name)
		{
			switch (name)
			{
				case "eq": return ConditionOperator.Equal;
				case "ne": return ConditionOperator.NotEqual;
				case "like": return ConditionOperator.Like;
				case "not-like": return ConditionOperator.NotLike;
				case "null": return ConditionOperator.Null;
				case "not-null": return ConditionOperator.NotNull;
				case "lt": return ConditionOperator.LessThan;
				case "le": return ConditionOperator.LessEqual;
				case "gt": return ConditionOperator.GreaterThan;
				case "ge": return ConditionOperator.GreaterEqual;
				case "in": return ConditionOperator.In;
				case "between": return ConditionOperator.Between;
				// Operators such as begins-with, on or last-x-days, valid in real FetchXML, raise
				// a fault here.
				default:
					throw CrmOrganization.fault(CrmOrganization.GenericError, "The fetch operator " + name + " is not supported by the stand-in organization.");
			}
		}
	}
}
