// Stand-in for a Dynamics CRM organization (for tests and the example): the Web API face
// (HttpListener at .../api/data/v9.1/) over the same store as the SOAP face.
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmStandIn
{
	/// <summary>
	/// Serves a subset of the Dynamics CRM Web API over HttpListener against the shared
	/// organization store. A background thread accepts requests and hands each one to the thread
	/// pool. Each request is checked for a queued failure and for the bearer token, then routed:
	/// POST creates a record or runs RecalculatePrice, PATCH upserts, and DELETE removes. Faults
	/// become JSON error bodies. GET and queries fall through to a 404 here, whereas the real Web
	/// API serves reads.
	/// </summary>
	internal sealed class WebApiHost
	{
		private static readonly Regex RecordPath = new Regex(@"^(?<set>[A-Za-z0-9_]+)\((?<id>[0-9A-Fa-f-]{36})\)$");

		private readonly CrmOrganization _org;
		private readonly HttpListener _listener = new HttpListener();
		private Thread _thread;

		public WebApiHost(CrmOrganization org)
		{
			_org = org;
			_listener.Prefixes.Add(org.WebApiUrl);
		}

		public void Start()
		{
			_listener.Start();
			_thread = new Thread(listen) { IsBackground = true, Name = "CrmStandIn Web API" };
			_thread.Start();
		}

		public void Stop()
		{
			if (_listener.IsListening)
			{
				_listener.Stop();
			}
			_listener.Close();
			_thread?.Join(TimeSpan.FromSeconds(5));
		}

		private void listen()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					if (!_listener.IsListening)
					{
						return;
					}
					continue;
				}
				ThreadPool.QueueUserWorkItem(_ => handle(context));
			}
		}

		private void handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			try
			{
				// A failure queued on the organization fails this request first; the real Web API
				// has no such switch.
				if (_org.takeFailure(out var failure))
				{
					error(response, failure, "0x80040216", "The stand-in organization was told to fail this request.");
					return;
				}
				if (!_org.isTokenAccepted(request.Headers["Authorization"]))
				{
					error(response, HttpStatusCode.Unauthorized, "0x8006088a", "Unauthorized: the bearer token is not valid.");
					return;
				}
				var callerId = Guid.TryParse(request.Headers["MSCRMCallerID"], out var impersonated) ? impersonated : _org.UserId;
				var path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(new Uri(_org.WebApiUrl).AbsolutePath.Length)).Trim('/');
				var record = RecordPath.Match(path);

				if (request.HttpMethod == "POST" && path == "RecalculatePrice")
				{
					var body = readBody(request);
					if (!_org.recalculatePrice((string)body["entityLogicalName"], Guid.Parse((string)body["entityId"])))
					{
						error(response, HttpStatusCode.NotFound, "0x80040217", (string)body["entityLogicalName"] + " With Id = " + (string)body["entityId"] + " Does Not Exist");
						return;
					}
					reply(response, HttpStatusCode.NoContent);
				}
				else if (request.HttpMethod == "POST" && Regex.IsMatch(path, "^[A-Za-z0-9_]+$"))
				{
					var entity = toEntity(toLogicalName(path), readBody(request));
					var id = _org.createRecord(entity, callerId);
					response.Headers["OData-EntityId"] = _org.WebApiUrl + path + "(" + id + ")";
					reply(response, HttpStatusCode.NoContent);
				}
				else if (request.HttpMethod == "PATCH" && record.Success)
				{
					var logicalName = toLogicalName(record.Groups["set"].Value);
					var id = Guid.Parse(record.Groups["id"].Value);
					var exists = _org.exists(logicalName, id);
					if (!exists && request.Headers["If-Match"] == "*")
					{
						error(response, HttpStatusCode.NotFound, "0x80040217", logicalName + " With Id = " + id + " Does Not Exist");
						return;
					}
					if (exists && request.Headers["If-None-Match"] == "*")
					{
						error(response, HttpStatusCode.PreconditionFailed, "0x80040237", "A record with matching key values already exists.");
						return;
					}
					var entity = toEntity(logicalName, readBody(request));
					entity.Id = id;
					if (exists)
					{
						_org.updateRecord(entity, callerId);
					}
					else
					{
						_org.createRecord(entity, callerId);
					}
					response.Headers["OData-EntityId"] = _org.WebApiUrl + path;
					reply(response, HttpStatusCode.NoContent);
				}
				else if (request.HttpMethod == "DELETE" && record.Success)
				{
					_org.deleteRecord(toLogicalName(record.Groups["set"].Value), Guid.Parse(record.Groups["id"].Value));
					reply(response, HttpStatusCode.NoContent);
				}
				else
				{
					error(response, HttpStatusCode.NotFound, "0x8006088a", "Resource not found for the segment '" + path + "'.");
				}
			}
			catch (FaultException<OrganizationServiceFault> fault)
			{
				var status = fault.Detail.ErrorCode == CrmOrganization.DoesNotExist ? HttpStatusCode.NotFound
					: fault.Detail.ErrorCode == CrmOrganization.DuplicateRecord ? HttpStatusCode.PreconditionFailed
					: HttpStatusCode.BadRequest;
				error(response, status, "0x" + fault.Detail.ErrorCode.ToString("x8"), fault.Detail.Message);
			}
			catch (Exception ex)
			{
				error(response, HttpStatusCode.BadRequest, "0x80040216", ex.Message);
			}
		}

		private static JObject readBody(HttpListenerRequest request)
		{
			using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
			{
				var text = reader.ReadToEnd();
				return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
			}
		}

		// Turns a Web API JSON body into an Entity: @odata.bind properties become lookups, arrays related records.
		private Entity toEntity(string logicalName, JObject body)
		{
			var entity = new Entity(logicalName);
			foreach (var property in body.Properties())
			{
				var name = property.Name;
				var value = property.Value;
				if (name.EndsWith("@odata.bind", StringComparison.Ordinal))
				{
					var target = value.Type == JTokenType.Null ? null : Regex.Match((string)value, @"(?<set>[A-Za-z0-9_]+)\((?<id>[0-9A-Fa-f-]{36})\)\s*$");
					entity[name.Substring(0, name.IndexOf('@'))] = target == null ? null : new EntityReference(toLogicalName(target.Groups["set"].Value), Guid.Parse(target.Groups["id"].Value));
				}
				else if (name.Contains("@"))
				{
					continue;
				}
				else if (value is JArray array)
				{
					var collection = new EntityCollection();
					foreach (var item in array)
					{
						var child = (JObject)item;
						var type = (string)child["@odata.type"];
						var childName = type != null ? type.Substring(type.LastIndexOf('.') + 1) : toLogicalName(name);
						collection.Entities.Add(toEntity(childName, child));
					}
					entity.RelatedEntities[new Relationship(name)] = collection;
				}
				else if (name == logicalName + "id" && value.Type == JTokenType.String)
				{
					entity[name] = Guid.Parse((string)value);
				}
				else
				{
					entity[name] = toValue(value);
				}
			}
			return entity;
		}

		private static object toValue(JToken value)
		{
			switch (value.Type)
			{
				case JTokenType.Null:
					return null;
				case JTokenType.Boolean:
					return (bool)value;
				case JTokenType.Integer:
				case JTokenType.Float:
					var number = (decimal)value;
					return number == decimal.Truncate(number) && number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
				case JTokenType.Date:
					return ((DateTime)value).ToUniversalTime();
				default:
					return value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
			}
		}

		// Inverse of the library's plural rule: -ies → -y; -ses, -xes, -ches, -shes → drop -es; else drop -s.
		private static string toLogicalName(string plural)
		{
			// The real service resolves entity set names through metadata, but here the logical
			// name is guessed by a suffix rule. For example, "accounts" gives "account", while
			// irregular set names map wrongly.
			return plural.EndsWith("ies") ? plural.Substring(0, plural.Length - 3) + "y"
				: Regex.IsMatch(plural, "(s|x|ch|sh)es$") ? plural.Substring(0, plural.Length - 2)
				: plural.EndsWith("s") ? plural.Substring(0, plural.Length - 1) : plural;
		}

		private static void reply(HttpListenerResponse response, HttpStatusCode status)
		{
			response.StatusCode = (int)status;
			response.ContentLength64 = 0;
			response.Close();
		}

		private static void error(HttpListenerResponse response, HttpStatusCode status, string code, string message)
		{
			var body = Encoding.UTF8.GetBytes(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString(Formatting.None));
			response.StatusCode = (int)status;
			response.ContentType = "application/json; charset=utf-8";
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}
