// Stand-in for a Dynamics CRM organization (for tests and the example).
// One in-memory store behind two faces: the SOAP organization service and the Web API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
	public sealed class CrmOrganization : IDisposable
	{
		internal const int DoesNotExist = unchecked((int)0x80040217);
		internal const int DuplicateRecord = unchecked((int)0x80040237);
		internal const int GenericError = unchecked((int)0x80040216);

		private readonly object _sync = new object();
		private Dictionary<string, Dictionary<Guid, Entity>> _records = new Dictionary<string, Dictionary<Guid, Entity>>();
		private ServiceHost _soapHost;
		private WebApiHost _webApi;
		private int _failCount;
		private HttpStatusCode _failStatus;

		private CrmOrganization()
		{
			Token = Guid.NewGuid().ToString("N");
			UserId = Guid.NewGuid();
			BusinessUnitId = Guid.NewGuid();
			OrganizationId = Guid.NewGuid();
			DomainName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
		}

		public string OrganizationServiceUrl { get; private set; }

		public string WebApiUrl { get; private set; }

		public string Token { get; set; }

		public Guid UserId { get; }

		public Guid BusinessUnitId { get; }

		public Guid OrganizationId { get; }

		public string DomainName { get; }

		public static CrmOrganization Start()
		{
			var org = new CrmOrganization();
			org.seed();
			org.OrganizationServiceUrl = "http://127.0.0.1:" + freePort() + "/XRMServices/2011/Organization.svc";
			org.WebApiUrl = "http://127.0.0.1:" + freePort() + "/api/data/v9.1/";
			try
			{
				org._soapHost = OrganizationService.Open(org, new Uri(org.OrganizationServiceUrl + "/web"));
				org._webApi = new WebApiHost(org);
				org._webApi.Start();
			}
			catch
			{
				org.Dispose();
				throw;
			}
			return org;
		}

		public void FailNext(int count, HttpStatusCode status)
		{
			lock (_sync)
			{
				_failCount = count;
				_failStatus = status;
			}
		}

		public Entity Get(string logicalName, Guid id)
		{
			lock (_sync)
			{
				return find(logicalName, id) is Entity stored ? copy(stored) : null;
			}
		}

		public IList<Entity> All(string logicalName)
		{
			lock (_sync)
			{
				return getTable(logicalName).Values.Select(copy).ToList();
			}
		}

		public Guid Add(Entity entity)
		{
			return createRecord(entity, UserId);
		}

		public void Dispose()
		{
			_webApi?.Stop();
			_webApi = null;
			if (_soapHost != null)
			{
				try
				{
					_soapHost.Close(TimeSpan.FromSeconds(5));
				}
				catch
				{
					_soapHost.Abort();
				}
				_soapHost = null;
			}
		}

		internal bool takeFailure(out HttpStatusCode status)
		{
			lock (_sync)
			{
				status = _failStatus;
				if (_failCount <= 0)
				{
					return false;
				}
				_failCount--;
				return true;
			}
		}

		/// <summary>
		/// A request with no Bearer header is accepted here; the CRM Web API answers such a request
		/// with 401.
		/// </summary>
		internal bool isTokenAccepted(string authorization)
		{
			if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return authorization.Substring(7).Trim() == Token;
		}

		// callerId: the user that acts (the impersonated one, else UserId); ownerid defaults to the calling user.
		internal Guid createRecord(Entity entity, Guid callerId)
		{
			lock (_sync)
			{
				var name = entity.LogicalName;
				var primary = name + "id";
				var id = entity.Id;
				if (id == Guid.Empty && entity.Attributes.TryGetValue(primary, out var given) && given is Guid givenId)
				{
					id = givenId;
				}
				if (id == Guid.Empty)
				{
					id = Guid.NewGuid();
				}
				checkReferences(entity);
				var table = getTable(name);
				if (table.ContainsKey(id))
				{
					throw fault(DuplicateRecord, "Cannot insert duplicate key: a " + name + " with id " + id + " already exists.");
				}

				var record = new Entity(name, id);
				foreach (var attribute in entity.Attributes)
				{
					if (attribute.Value != null)
					{
						record[attribute.Key] = copyValue(attribute.Value);
					}
				}
				var now = DateTime.UtcNow;
				var caller = new EntityReference("systemuser", callerId);
				record[primary] = id;
				record["createdon"] = now;
				record["modifiedon"] = now;
				record["createdby"] = caller;
				record["modifiedby"] = caller;
				if (!record.Contains("ownerid"))
				{
					record["ownerid"] = new EntityReference("systemuser", UserId);
				}
				table[id] = record;

				foreach (var related in entity.RelatedEntities)
				{
					foreach (var child in related.Value.Entities)
					{
						child[name + "id"] = new EntityReference(name, id);
						createRecord(child, callerId);
					}
				}
				return id;
			}
		}

		internal void updateRecord(Entity entity, Guid callerId)
		{
			lock (_sync)
			{
				var primary = entity.LogicalName + "id";
				var id = entity.Id;
				if (id == Guid.Empty && entity.Attributes.TryGetValue(primary, out var given) && given is Guid givenId)
				{
					id = givenId;
				}
				var record = find(entity.LogicalName, id) ?? throw missing(entity.LogicalName, id);
				checkReferences(entity);
				foreach (var attribute in entity.Attributes)
				{
					if (attribute.Key == primary)
					{
						continue;
					}
					if (attribute.Value == null)
					{
						record.Attributes.Remove(attribute.Key);
					}
					else
					{
						record[attribute.Key] = copyValue(attribute.Value);
					}
				}
				record["modifiedon"] = DateTime.UtcNow;
				record["modifiedby"] = new EntityReference("systemuser", callerId);
			}
		}

		// As CRM does, a lookup must point at an existing record.
		private void checkReferences(Entity entity)
		{
			foreach (var reference in entity.Attributes.Values.OfType<EntityReference>())
			{
				if (!string.IsNullOrEmpty(reference.LogicalName) && find(reference.LogicalName, reference.Id) == null)
				{
					throw missing(reference.LogicalName, reference.Id);
				}
			}
		}

		internal void deleteRecord(string logicalName, Guid id)
		{
			lock (_sync)
			{
				if (!getTable(logicalName).Remove(id))
				{
					throw missing(logicalName, id);
				}
				// The records deep-inserted under it ({logicalName}id lookup) go with it, as in a parental relationship.
				var children = _records.Values.SelectMany(t => t.Values)
					.Where(r => r.Attributes.TryGetValue(logicalName + "id", out var parent) && parent is EntityReference reference && reference.Id == id).ToList();
				// Cascades to every record with a {logicalName}id lookup to it, whatever the
				// relationship's cascade setting; CRM follows that setting.
				foreach (var child in children)
				{
					deleteRecord(child.LogicalName, child.Id);
				}
			}
		}

		internal Entity retrieveRecord(string logicalName, Guid id, ColumnSet columns)
		{
			lock (_sync)
			{
				var record = find(logicalName, id) ?? throw missing(logicalName, id);
				return QueryEngine.Project(record, columns);
			}
		}

		internal EntityCollection retrieveMultiple(QueryBase query)
		{
			lock (_sync)
			{
				return QueryEngine.Run(query, getTable);
			}
		}

		internal void associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities, Guid callerId)
		{
			lock (_sync)
			{
				var intersect = intersectName(relationship);
				foreach (var related in relatedEntities)
				{
					var row = new Entity(intersect);
					row[entityName + "id"] = entityId;
					row[related.LogicalName + "id"] = related.Id;
					createRecord(row, callerId);
				}
			}
		}

		internal void disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
		{
			lock (_sync)
			{
				var table = getTable(intersectName(relationship));
				foreach (var related in relatedEntities)
				{
					var rows = table.Values.Where(r => Equals(r.GetAttributeValue<Guid>(entityName + "id"), entityId) && Equals(r.GetAttributeValue<Guid>(related.LogicalName + "id"), related.Id)).ToList();
					if (rows.Count == 0)
					{
						throw fault(DoesNotExist, "The association " + relationship.SchemaName + " between " + entityName + " " + entityId + " and " + related.LogicalName + " " + related.Id + " does not exist.");
					}
					foreach (var row in rows)
					{
						table.Remove(row.Id);
					}
				}
			}
		}

		// Runs action with the store locked; on an exception the store is restored as it was.
		internal T inTransaction<T>(Func<T> action)
		{
			lock (_sync)
			{
				var saved = _records.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => copy(r.Value)));
				try
				{
					return action();
				}
				catch
				{
					_records = saved;
					throw;
				}
			}
		}

		// Sets the totalamount of a record to the sum of the extendedamount of the records that point at it.
		internal bool recalculatePrice(string logicalName, Guid id)
		{
			lock (_sync)
			{
				var record = find(logicalName, id);
				if (record == null)
				{
					return false;
				}
				// Only extendedamount is summed; CRM's own price calculation also applies
				// discounts, freight and tax.
				decimal total = 0m;
				foreach (var child in _records.Values.SelectMany(t => t.Values))
				{
					if (child.Attributes.TryGetValue(logicalName + "id", out var lookup) && lookup is EntityReference parent && parent.Id == id && child.Contains("extendedamount"))
					{
						var amount = child["extendedamount"];
						total += amount is Money money ? money.Value : Convert.ToDecimal(amount);
					}
				}
				record["totalamount"] = new Money(total);
				record["modifiedon"] = DateTime.UtcNow;
				return true;
			}
		}

		internal bool exists(string logicalName, Guid id)
		{
			lock (_sync)
			{
				return find(logicalName, id) != null;
			}
		}

		internal static FaultException<OrganizationServiceFault> fault(int errorCode, string message)
		{
			return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { ErrorCode = errorCode, Message = message, Timestamp = DateTime.UtcNow }, new FaultReason(message));
		}

		internal static FaultException<OrganizationServiceFault> missing(string logicalName, Guid id)
		{
			return fault(DoesNotExist, logicalName + " With Id = " + id + " Does Not Exist");
		}

		internal static Entity copy(Entity source)
		{
			var copy = new Entity(source.LogicalName, source.Id);
			foreach (var attribute in source.Attributes)
			{
				copy[attribute.Key] = copyValue(attribute.Value);
			}
			return copy;
		}

		// The mutable SDK values are copied so that a caller's object and the store never share one.
		private static object copyValue(object value)
		{
			switch (value)
			{
				case EntityReference reference:
					return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
				case OptionSetValue option:
					return new OptionSetValue(option.Value);
				case Money money:
					return new Money(money.Value);
				case OptionSetValueCollection options:
					return new OptionSetValueCollection(options.Select(o => new OptionSetValue(o.Value)).ToList());
				default:
					return value;
			}
		}

		private static string intersectName(Relationship relationship)
		{
			var name = relationship.SchemaName;
			return name.EndsWith("_association", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - "_association".Length) : name;
		}

		private Dictionary<Guid, Entity> getTable(string logicalName)
		{
			if (!_records.TryGetValue(logicalName, out var table))
			{
				table = new Dictionary<Guid, Entity>();
				_records[logicalName] = table;
			}
			return table;
		}

		private Entity find(string logicalName, Guid id)
		{
			return _records.TryGetValue(logicalName, out var table) && table.TryGetValue(id, out var record) ? record : null;
		}

		private void seed()
		{
			var organization = new Entity("organization", OrganizationId);
			organization["name"] = "StandIn";
			createRecord(organization, UserId);

			var businessUnit = new Entity("businessunit", BusinessUnitId);
			businessUnit["name"] = "StandIn";
			businessUnit["organizationid"] = new EntityReference("organization", OrganizationId);
			createRecord(businessUnit, UserId);

			var user = new Entity("systemuser", UserId);
			user["domainname"] = DomainName;
			user["fullname"] = "Stand-in User";
			user["accessmode"] = new OptionSetValue(0);
			user["isdisabled"] = false;
			user["organizationid"] = OrganizationId;
			user["businessunitid"] = new EntityReference("businessunit", BusinessUnitId);
			createRecord(user, UserId);

			// The library maps timezonedefinition.standardname to TimeZoneInfo.StandardName: take a name this machine has.
			const int timeZoneCode = 85;
			var zones = TimeZoneInfo.GetSystemTimeZones();
			var zone = zones.FirstOrDefault(z => z.StandardName == "GMT") ?? zones.FirstOrDefault(z => z.BaseUtcOffset == TimeSpan.Zero) ?? zones.FirstOrDefault() ?? TimeZoneInfo.Utc;
			var settings = new Entity("usersettings", UserId);
			settings["systemuserid"] = UserId;
			settings["timezonecode"] = timeZoneCode;
			settings["localeid"] = 1033;
			settings["uilanguageid"] = 1033;
			createRecord(settings, UserId);

			var definition = new Entity("timezonedefinition");
			definition["timezonecode"] = timeZoneCode;
			definition["standardname"] = zone.StandardName;
			definition["userinterfacename"] = zone.DisplayName;
			createRecord(definition, UserId);
		}

		private static int freePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
