// Stand-in for a Dynamics CRM organization (for tests and the example): the SOAP face,
// the SDK's own IOrganizationService contract served at .../XRMServices/2011/Organization.svc/web.
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any, IncludeExceptionDetailInFaults = true)]
	internal sealed class OrganizationService : IOrganizationService
	{
		private const string ContractsNamespace = "http://schemas.microsoft.com/xrm/2011/Contracts";

		private readonly CrmOrganization _org;

		private OrganizationService(CrmOrganization org)
		{
			_org = org;
		}

		public static ServiceHost Open(CrmOrganization org, Uri address)
		{
			var binding = new BasicHttpBinding
			{
				MaxReceivedMessageSize = int.MaxValue,
				MaxBufferSize = int.MaxValue,
				MaxBufferPoolSize = int.MaxValue,
				ReceiveTimeout = TimeSpan.FromMinutes(10),
				SendTimeout = TimeSpan.FromMinutes(10)
			};
			binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
			binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
			binding.ReaderQuotas.MaxDepth = int.MaxValue;
			binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
			binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

			var host = new ServiceHost(new OrganizationService(org));
			host.AddServiceEndpoint(typeof(IOrganizationService), binding, address);
			host.Open();
			return host;
		}

		public Guid Create(Entity entity)
		{
			return _org.createRecord(entity, caller());
		}

		public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
		{
			// The caller is resolved only for the token check and not handed to the store, whereas
			// a real organization applies the caller's privileges; Delete, RetrieveMultiple and
			// Disassociate do likewise.
			caller();
			return _org.retrieveRecord(entityName, id, columnSet);
		}

		public void Update(Entity entity)
		{
			_org.updateRecord(entity, caller());
		}

		public void Delete(string entityName, Guid id)
		{
			caller();
			_org.deleteRecord(entityName, id);
		}

		public EntityCollection RetrieveMultiple(QueryBase query)
		{
			caller();
			return _org.retrieveMultiple(query);
		}

		public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
		{
			_org.associate(entityName, entityId, relationship, relatedEntities, caller());
		}

		public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
		{
			caller();
			_org.disassociate(entityName, entityId, relationship, relatedEntities);
		}

		public OrganizationResponse Execute(OrganizationRequest request)
		{
			return dispatch(request, caller());
		}

		// Checks the bearer token and answers the user that acts: the impersonated one (CallerId header) or the calling user.
		private Guid caller()
		{
			var context = OperationContext.Current;
			if (context.IncomingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out var value) && value is HttpRequestMessageProperty http)
			{
				if (!_org.isTokenAccepted(http.Headers[HttpRequestHeader.Authorization]))
				{
					throw CrmOrganization.fault(unchecked((int)0x8004A101), "Unauthorized: the bearer token is not valid.");
				}
			}
			// Any non-empty CallerId header becomes the acting user, while a real organization
			// also requires the calling user to hold the privilege to act on behalf of others.
			var index = context.IncomingMessageHeaders.FindHeader("CallerId", ContractsNamespace);
			if (index >= 0)
			{
				var callerId = context.IncomingMessageHeaders.GetHeader<Guid>(index);
				if (callerId != Guid.Empty)
				{
					return callerId;
				}
			}
			return _org.UserId;
		}

		private OrganizationResponse dispatch(OrganizationRequest request, Guid callerId)
		{
			try
			{
				return run(request, callerId);
			}
			catch (Exception ex) when (!(ex is FaultException))
			{
				throw CrmOrganization.fault(CrmOrganization.GenericError, request.RequestName + ": " + ex.Message);
			}
		}

		private OrganizationResponse run(OrganizationRequest request, Guid callerId)
		{
			var parameters = request.Parameters;
			// Only these message names are handled; any other message a real organization supports
			// ends in a generic fault.
			switch (request.RequestName)
			{
				case "Create":
					var id = _org.createRecord((Entity)parameters["Target"], callerId);
					return response(new CreateResponse(), "Create", "id", id);
				case "Update":
					_org.updateRecord((Entity)parameters["Target"], callerId);
					return response(new UpdateResponse(), "Update");
				case "Delete":
					var target = (EntityReference)parameters["Target"];
					_org.deleteRecord(target.LogicalName, target.Id);
					return response(new DeleteResponse(), "Delete");
				case "Retrieve":
					var reference = (EntityReference)parameters["Target"];
					var columns = parameters.Contains("ColumnSet") ? (ColumnSet)parameters["ColumnSet"] : new ColumnSet(true);
					return response(new RetrieveResponse(), "Retrieve", "Entity", _org.retrieveRecord(reference.LogicalName, reference.Id, columns));
				case "RetrieveMultiple":
					return response(new RetrieveMultipleResponse(), "RetrieveMultiple", "EntityCollection", _org.retrieveMultiple((QueryBase)parameters["Query"]));
				case "Associate":
					var one = (EntityReference)parameters["Target"];
					_org.associate(one.LogicalName, one.Id, (Relationship)parameters["Relationship"], (EntityReferenceCollection)parameters["RelatedEntities"], callerId);
					return response(new AssociateResponse(), "Associate");
				case "Disassociate":
					var other = (EntityReference)parameters["Target"];
					_org.disassociate(other.LogicalName, other.Id, (Relationship)parameters["Relationship"], (EntityReferenceCollection)parameters["RelatedEntities"]);
					return response(new DisassociateResponse(), "Disassociate");
				case "WhoAmI":
					var whoAmI = response(new OrganizationResponse(), "WhoAmI", "UserId", callerId);
					whoAmI.Results["BusinessUnitId"] = _org.BusinessUnitId;
					whoAmI.Results["OrganizationId"] = _org.OrganizationId;
					return whoAmI;
				case "ExecuteMultiple":
					return executeMultiple(request, callerId);
				case "ExecuteTransaction":
					return executeTransaction(request, callerId);
				case "RetrieveLicenseInfo":
					// Always refused here, whereas a real organization returns licence
					// information.
					throw CrmOrganization.fault(CrmOrganization.GenericError, "The licence server stand-in refuses: no licence information is available.");
				default:
					throw CrmOrganization.fault(CrmOrganization.GenericError, "The message " + request.RequestName + " is not supported by the stand-in organization.");
			}
		}

		private OrganizationResponse executeMultiple(OrganizationRequest request, Guid callerId)
		{
			var requests = (OrganizationRequestCollection)request.Parameters["Requests"];
			var settings = request.Parameters.Contains("Settings") ? (ExecuteMultipleSettings)request.Parameters["Settings"] : new ExecuteMultipleSettings();
			var items = new ExecuteMultipleResponseItemCollection();
			var faulted = false;
			for (var i = 0; i < requests.Count; i++)
			{
				try
				{
					// Requests go through dispatch, so nested ExecuteMultiple and batches of any
					// size are accepted; a real organization rejects nesting and limits a batch,
					// 1000 requests by default.
					var response = dispatch(requests[i], callerId);
					if (settings.ReturnResponses)
					{
						items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Response = response });
					}
				}
				catch (FaultException<OrganizationServiceFault> fault)
				{
					faulted = true;
					items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = fault.Detail });
					if (!settings.ContinueOnError)
					{
						break;
					}
				}
			}
			var result = response(new ExecuteMultipleResponse(), "ExecuteMultiple", "IsFaulted", faulted);
			result.Results["Responses"] = items;
			return result;
		}

		private OrganizationResponse executeTransaction(OrganizationRequest request, Guid callerId)
		{
			var requests = (OrganizationRequestCollection)request.Parameters["Requests"];
			return _org.inTransaction(() =>
			{
				var responses = new OrganizationResponseCollection();
				for (var i = 0; i < requests.Count; i++)
				{
					try
					{
						responses.Add(dispatch(requests[i], callerId));
					}
					catch (FaultException<OrganizationServiceFault> fault)
					{
						var detail = fault.Detail;
						detail.ErrorDetails["FaultedRequestIndex"] = i;
						var message = "ExecuteTransaction failed at request " + i + ": " + detail.Message;
						throw new FaultException<OrganizationServiceFault>(detail, new FaultReason(message));
					}
				}
				return response(new ExecuteTransactionResponse(), "ExecuteTransaction", "Responses", responses);
			});
		}

		private static OrganizationResponse response(OrganizationResponse response, string name, string key = null, object value = null)
		{
			response.ResponseName = name;
			if (key != null)
			{
				response.Results[key] = value;
			}
			return response;
		}
	}
}
