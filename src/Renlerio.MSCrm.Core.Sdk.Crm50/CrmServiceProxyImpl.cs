/*
 * Adapts the Microsoft.Xrm.Sdk organization service to the ICrmServiceProxy interface, translating
 * between CrmEntity and CrmRequest wrappers and native Entity and OrganizationRequest objects. The
 * constructor picks one of two SDK clients from the identifier (a service proxy with credentials,
 * or a web proxy with an OAuth header) and stores it in _svc. It then resolves the calling user
 * and stamps that id as CallerId, and the data operations all go through _svc. Each SDK call
 * passes through a timing helper that logs at diagnostics level 2 or above, and most faults are
 * logged and rethrown as CrmException carrying a numbered fault stack. Save, SaveNative and Delete
 * also run under a shared static retry and concurrency policy, Create results are written back
 * into the caller's entity ids, and impersonation swaps CallerId while keeping one previous id for
 * restoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renlerio.Common.Configuration;
using Renlerio.Common.Utility;
using Renlerio.Common.Xml;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Exceptions;
using Renlerio.MSCrm.Core.Query;
using Renlerio.MSCrm.Core.Sdk.Crm50.WebApi;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Polly;
using CrmName = Renlerio.MPC.Common.Integration.MSCrm.CrmName;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
	public sealed class CrmServiceProxyImpl : ProxyBase, ICrmServiceProxy, ICrmProxyBase, IDisposable, ICrmServiceProxyCallerImpersonator
	{
		/// <summary>
		/// The SDK client all data calls use; it points at either _orgSvcProxy or _orgWebProxy, and
		/// exactly one of those two is set by the constructor.
		/// </summary>
		private readonly IOrganizationService _svc;
		private readonly OrganizationServiceProxy _orgSvcProxy;
		private readonly OrganizationWebProxyClient _orgWebProxy;
		/// <summary>
		/// Holds a clone of the identifier passed in; the CrmIdentifier property returns a fresh
		/// clone each time rather than this instance.
		/// </summary>
		private readonly ICrmIdentifier _crmId;
		private readonly MSCrmVersion _targetVersion;
		/// <summary>
		/// Left null when the target version is below v90; the web API proxy is then never built.
		/// </summary>
		private readonly Lazy<WebApiServiceProxyImpl> _webApiProxy;
		/// <summary>
		/// _userId is the id currently sent as CallerId; _prevUserId holds the id to go back to
		/// while impersonating and is Guid.Empty otherwise, which RestoreCallerId uses to tell
		/// whether impersonation is active.
		/// </summary>
		private Guid _userId, _prevUserId;
		/// <summary>
		/// Cached helper, created on first access through the Helper property.
		/// </summary>
		private ICrmServiceProxyHelper _helper;

		[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
		public CrmServiceProxyImpl(ICrmIdentifier crmIdentifier, NetworkCredential credentials, CrmUserIdentificationMode identificationMode)
		{
			IAuthenticationStrategy authStrategy;
			_crmId = (ICrmIdentifier)crmIdentifier.Clone();
			_targetVersion = _crmId.CrmVersion;

			// A null OAuthHeader selects the credential-based OrganizationServiceProxy; otherwise
			// the header is used as a bearer token with OrganizationWebProxyClient. The auth
			// strategy chosen in each branch is only used later by the web API proxy.
			if (crmIdentifier.OAuthHeader == null)
			{
				_orgSvcProxy = GetOrganizationServiceProxy(crmIdentifier, credentials);
				_svc = _orgSvcProxy;
				// Sets a ten minute timeout on the service proxy; the web proxy branch sets none
				// here.
				_orgSvcProxy.Timeout = new TimeSpan(0, 10, 0);
				// Windows auth mode hands the credentials straight to the strategy; any other mode
				// builds a federated strategy with the client id from _webApiClientSettings.
				if (crmIdentifier.CrmAuthMode == MSCrmAuthMode.Windows)
					authStrategy = new WebApi.WindowsAuthStrategy(credentials);
				else
					authStrategy = new WebApi.FederatedUserAuthStrategy(credentials, WebApiServiceProxyImpl.GetXrmClientOptions(crmIdentifier), _webApiClientSettings.ClientId);
			}
			else
			{
				_orgWebProxy = GetOrganizationWebProxy(crmIdentifier);
				_svc = _orgWebProxy;
				authStrategy = new WebApi.BearerTokenAuthStrategy(crmIdentifier.OAuthHeader);
			}
			// Must run after _svc is assigned, because the WhoAmI and lookup modes send requests
			// through it.
			_userId = getUserId(identificationMode);

			if (_targetVersion >= MSCrmVersion.v90)
			{
				// The lambda reads the _userId field when Value is first accessed, not now, so if
				// SetCallerId ran before that first access, the web API proxy is created with the
				// impersonated id.
				_webApiProxy = new Lazy<WebApiServiceProxyImpl>(
					() => new WebApiServiceProxyImpl(crmIdentifier, WebApiServiceProxyImpl.GetXrmClientOptions(crmIdentifier), authStrategy, _userId));
			}

			// Stamps the resolved user as CallerId so requests run as that user from the first
			// call on.
			if (_orgSvcProxy != null) _orgSvcProxy.CallerId = this._userId;
			if (_orgWebProxy != null) _orgWebProxy.CallerId = this._userId;
		}

		private static readonly Random _random = new Random();
		/// <summary>
		/// Returns a random extra delay of 250 to 999 milliseconds, since Next excludes its upper
		/// bound; the lock serializes access because this one Random is shared by every instance
		/// and must not be used from several threads at once.
		/// </summary>
		private static int Jitter { get { lock (_random) return _random.Next(250, 1000); } }

		/// <summary>
		/// Built once for the type and shared by every proxy instance, so the concurrency limit
		/// below counts calls across all instances, not per proxy.
		/// </summary>
		private static readonly Policy<object> _sdkPolicy = CreateSdkPolicy();
		private static Policy<object> CreateSdkPolicy()
		{
			// Retries only CrmException, up to RetryLimit times, waiting jitter plus the attempt
			// number squared times RetryDelayScale milliseconds; with a scale of 100 the third
			// retry waits 900 ms plus 250 to 999 ms of jitter. Other exception types pass straight
			// through without retry.
			var retry = Policy<object>
				.Handle<CrmException>()
				.WaitAndRetry(
					MSCrmSettings.SdkSettings.RetryLimit,
					retryAttempt => TimeSpan.FromMilliseconds(Jitter + Math.Pow(retryAttempt, 2) * MSCrmSettings.SdkSettings.RetryDelayScale),
					(result, timeSpan, retryCount, context) => Log.WriteWarning($"Retry {retryCount} ({(long)timeSpan.TotalMilliseconds}ms) implemented by policy due to attempt failure."));

			Policy<object> bulkhead;
			// A limit of zero or less uses the retry alone. Otherwise calls run in a bulkhead of
			// ConcurrencyLimit slots with no queue, so an extra call is rejected at once and
			// retried forever, waiting jitter plus (attempt mod 5) squared times the limit in ms:
			// with a limit of 4, retry 7 waits 16 ms plus jitter, retry 6 waits 4 ms. The
			// CrmException retry sits innermost, so its waits hold a slot.
			if (MSCrmSettings.SdkSettings.ConcurrencyLimit <= 0) bulkhead = retry;
			else bulkhead = 
				Policy.Handle<Polly.Bulkhead.BulkheadRejectedException>()
					.WaitAndRetryForever(retryAttempt => TimeSpan.FromMilliseconds(Jitter + Math.Pow(retryAttempt % 5, 2) * MSCrmSettings.SdkSettings.ConcurrencyLimit))
					.Wrap(Policy.Bulkhead(MSCrmSettings.SdkSettings.ConcurrencyLimit))
					.Wrap(retry);
			return bulkhead;
		}

		/// <summary>
		/// Releases whichever client was created; the other field is null and skipped by the
		/// null-conditional calls.
		/// </summary>
		public void Dispose()
		{
			_orgSvcProxy?.Dispose();
			_orgWebProxy?.Close();
		}

		#region ICrmProxyBase Members

		MSCrmVersion ICrmProxyBase.CrmVersion => _targetVersion;

		ICrmIdentifier ICrmProxyBase.CrmIdentifier => (ICrmIdentifier)_crmId.Clone();

		/// <summary>
		/// Reports the endpoint address of whichever client is in use.
		/// </summary>
		Uri ICrmProxyBase.ServiceUri => _orgSvcProxy != null
			? _orgSvcProxy.ServiceConfiguration.CurrentServiceEndpoint.Address.Uri
			: _orgWebProxy.Endpoint.Address.Uri;

		#endregion

		#region ICrmServiceProxy Members

		#region Identity

		Guid ICrmServiceProxy.UserId => _userId;
		/// <summary>
		/// Builds the web API proxy on first access and returns the same instance afterwards; it is
		/// only created for target versions v90 and later.
		/// </summary>
		ICrmServiceProxy ICrmServiceProxy.WebApiProxy => _webApiProxy.Value;

		#endregion

		#region Basic CRUD

		/// <summary>
		/// Passing a null call context means errors are logged.
		/// </summary>
		CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns)
			=> ((ICrmServiceProxy)this).Retrieve(entityIdentifier, columns, null);

		/// <summary>
		/// The invoke helpers share one pattern: they run the SDK call and, only when the
		/// diagnostics level is 2 or higher, time it with a Stopwatch and log the caller's name,
		/// filled in at the call site, with elapsed seconds; 1534 ms logs as 1.534 seconds.
		/// Exceptions from fn propagate unchanged and failed calls are not timed in the log.
		/// </summary>
		private static Entity invokeGet(Func<Entity> fn,
			[CallerMemberName] string callingMethodName = "")
		{
			Entity result;
			if (ExpSettings.Diagnostics.Level >= 2)
			{
				var timer = Stopwatch.StartNew();
				result = fn();
				timer.Stop();
				Log.WriteDiag("CRM proxy " + callingMethodName + " took " + timer.ElapsedMilliseconds / 1000d + " seconds to retrieve 1 " + result.LogicalName + " record.");
			}
			else
			{
				result = fn();
			}
			return result;
		}

		/// <summary>
		/// Same timing pattern for create calls; the log names the target entity because the result
		/// is only a Guid.
		/// </summary>
		private static Guid invokeCreate(Func<Guid> fn, CrmName targetEntityName,
			[CallerMemberName] string callingMethodName = "")
		{
			System.Guid result;
			if (ExpSettings.Diagnostics.Level >= 2)
			{
				var timer = Stopwatch.StartNew();
				result = fn();
				timer.Stop();
				Log.WriteDiag("CRM proxy " + callingMethodName + " took " + timer.ElapsedMilliseconds / 1000d + " seconds to complete (" + targetEntityName + ").");
			}
			else
			{
				result = fn();
			}
			return result;
		}

		/// <summary>
		/// Timing variant for multi-record reads; the log shows the record count and says "record."
		/// only when exactly one came back.
		/// </summary>
		private static EntityCollection invokeGetMult(Func<EntityCollection> fn,
			[CallerMemberName] string callingMethodName = "")
		{
			EntityCollection result;
			if (ExpSettings.Diagnostics.Level >= 2)
			{
				var timer = Stopwatch.StartNew();
				result = fn();
				timer.Stop();
				Log.WriteDiag("CRM proxy " + callingMethodName + " took " + timer.ElapsedMilliseconds / 1000d + " seconds" +
					" to retrieve " + result.Entities.Count + " " + result.EntityName + (1 == result.Entities.Count ? " record." : " records."));
			}
			else
			{
				result = fn();
			}
			return result;
		}

		/// <summary>
		/// Timing variant for generic requests; the log shows the request's RequestName with
		/// "Request" appended, such as "(WhoAmIRequest)".
		/// </summary>
		private static T invokeRequest<R, T> (Func<R, T> fn, R req,
			[CallerMemberName] string callingMethodName = "")
			where R : OrganizationRequest
			where T : OrganizationResponse
		{
			T result;
			if (ExpSettings.Diagnostics.Level >= 2)
			{
				var timer = Stopwatch.StartNew();
				result = fn(req);
				timer.Stop();
				Log.WriteDiag("CRM proxy " + callingMethodName + " took " + timer.ElapsedMilliseconds / 1000d + " seconds to complete (" + req.RequestName + "Request).");
			}
			else
			{
				result = fn(req);
			}
			return result;
		}

		/// <summary>
		/// Timing variant for calls with no result, such as Update and Delete.
		/// </summary>
		private static void invokeAction(Action fn, CrmName targetEntityName,
			[CallerMemberName] string callingMethodName = "")
		{
			if (ExpSettings.Diagnostics.Level >= 2)
			{
				var timer = Stopwatch.StartNew();
				fn();
				timer.Stop();
				Log.WriteDiag("CRM proxy " + callingMethodName + " took " + timer.ElapsedMilliseconds / 1000d + " seconds to complete (" + targetEntityName + ").");
			}
			else
			{
				fn();
			}
		}

		/// <summary>
		/// Reads one record through the SDK and converts it to CrmEntity; a null or empty columns
		/// array fetches all attributes.
		/// </summary>
		CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns, CrmServiceProxyCallContext callContext)
		{
			CrmEntity result = null;
			try
			{
				var e = invokeGet(() => _svc.Retrieve(entityIdentifier.LogicalName, entityIdentifier.Id, getColumnSetSpec(columns)));
				result = e.ToCrmEntity();
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				if (callContext == null || callContext.LogOnError)
				{
					var innerMessage = ex.Detail?.InnerFault?.Message;
					CrmLog.LogException(ex, 
						$"Failed to retrieve business entity ({entityIdentifier}).", innerMessage);
				}
				// A fault with missing detail or with the ENTITY_DOES_NOT_EXIST code is swallowed
				// after logging, so the method returns null for a record that does not exist;
				// other faults become CrmException with the fault as inner exception, and any
				// other exception is rethrown as is.
				if (ex.Detail != null && ex.Detail.ErrorCode != ((int) CrmErrorCodes.ENTITY_DOES_NOT_EXIST))
				{
					throw new CrmException(ex.Message, ex);
				}
			}
			catch (Exception ex)
			{
				if (callContext == null || callContext.LogOnError)
				{
					CrmLog.LogException(ex,
						$"Failed to retrieve business entity ({entityIdentifier}).");
				}
				throw;
			}
			return result;
		}

		CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns)
			=> ((ICrmServiceProxy)this).Retrieve(new CrmEntityIdentifier(entityName, entityId), columns);
		CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns, CrmServiceProxyCallContext callContext)
			=> ((ICrmServiceProxy)this).Retrieve(new CrmEntityIdentifier(entityName, entityId), columns, callContext);

		Guid ICrmServiceProxy.Save(CrmEntity entity)
			=> ((ICrmServiceProxy)this).Save(entity, null);
		Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CancellationToken cancellationToken)
			=> ((ICrmServiceProxy)this).SaveAsync(entity, null, cancellationToken);

		Guid ICrmServiceProxy.Save(CrmEntity entity, CrmServiceProxyCallContext callContext)
		{
			Func<Guid> consistencyEngine;
			// Entities that carry related entities always use IndependentWriteRead, whatever the
			// configured model; otherwise the configured model applies.
			ConsistencyModel transactionLevel = (entity.RelatedEntites.Any()) ? ConsistencyModel.IndependentWriteRead : MSCrmSettings.SdkSettings.ConsistencyModel;
			switch (transactionLevel)
			{
				case ConsistencyModel.IndependentWriteRead:
					// Updates an existing record in one call, or creates a new one and writes the
					// returned id back into the entity so the caller sees it.
					consistencyEngine = () =>
					{
						if (!entity.IsNew) return update(entity.ToEntity());
						var newId = create(entity.ToEntity());
						entity.UpdateId(newId);
						return newId;
					};
					break;
				case ConsistencyModel.WriteTransaction:
					// Two-step save for new records: first create an empty record from
					// ToEmptyEntity to obtain an id, then send the full content as an update;
					// existing records get the update only.
					consistencyEngine = () =>
					{
						var tempId = Guid.Empty;
						var isNew = entity.IsNew;
						try
						{
							if (isNew)
							{
								// If this create throws, tempId stays Guid.Empty, so the rollback
								// catch below does not fire and nothing is deleted.
								tempId = create(entity.ToEmptyEntity());
								entity.UpdateId(tempId);
							}
							return update(entity.ToEntity());
						}
						catch (FaultException<OrganizationServiceFault> fex)
						when (fex.Detail.ErrorCode == (int)CrmErrorCodes.DUPLICATE_RECORD
						   || fex.Detail.ErrorCode == (int)CrmErrorCodes.RECORD_ALREADY_EXISTS)
						{
							//ignore duplicate record exceptions for idempotency
							return entity.Id;
						}
						catch when (isNew && tempId != Guid.Empty)
						{ //roll back the save if there's an error on update
							// Deletes the placeholder record created above when the update fails,
							// then clears the id so the entity counts as new again; a retry by
							// _sdkPolicy then starts over with a fresh create instead of updating
							// a deleted record.
							invokeAction(() => _svc.Delete(entity.Name, entity.Id), entity.Name);
							entity.UpdateId(Guid.Empty);
							throw;
						}
					};
					break;
				default:
					throw new NotSupportedException($"The consistency model {MSCrmSettings.SdkSettings.ConsistencyModel} is not supported by this integration.");
			}

			// Runs the chosen engine under the shared policy. A fault is logged and turned into
			// CrmException, the only type the retry handles, so failed SDK calls make the engine
			// run again from its start; other exceptions, including the read-only check below,
			// fail at once.
			return (Guid)_sdkPolicy.Execute(() =>
			{
				try
				{
					// Checked inside the policy so the rejection is logged through the generic
					// handler below.
					if (entity.IsReadOnly)
						throw new ArgumentException("Unable to save a readonly CrmEntity; a new instance must be created.");
					if (callContext != null && callContext.DiagnosticLoggingLevel > 0)
						Log.WriteDiagIf(1, () => $"{(entity.IsNew ? "Create" : "Update")}\r\n\r\n{entity.ToDiagString()}");
					return consistencyEngine();
				}
				catch (FaultException<OrganizationServiceFault> ex)
				{
					if (callContext == null || callContext.LogOnError)
						CrmLog.LogException(ex, 
							$"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{getFaultStack(ex)}\r\n\r\n{entity.ToDiagString()}");
					// The CrmException carries only the fault stack text; the original fault is
					// not attached as inner exception.
					throw new CrmException(getFaultStack(ex));
				}
				catch (Exception ex)
				{
					if (callContext == null || callContext.LogOnError)
					{
						CrmLog.LogException(ex, 
							$"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{entity.ToDiagString()}");
					}
					throw;
				}
			});
		}
		/// <summary>
		/// Runs the synchronous Save on the thread pool; the token only stops the task if it is
		/// cancelled before the task starts and does not interrupt a running save.
		/// </summary>
		Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) 
			=> Task.Run(() => ((ICrmServiceProxy)this).Save(entity, callContext), cancellationToken);

		Guid ICrmServiceProxy.SaveNative(object entity)
			=> ((ICrmServiceProxy)this).SaveNative(entity, null);
		Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CancellationToken cancellationToken)
			=> ((ICrmServiceProxy)this).SaveNativeAsync(entity, null, cancellationToken);

		/// <summary>
		/// Native counterpart of Save: the object must be an Entity or the cast throws, and an
		/// empty Id marks it as new. The same two engines are used, but ids are written straight to
		/// Entity.Id and failure logs carry only the id.
		/// </summary>
		Guid ICrmServiceProxy.SaveNative(object entity, CrmServiceProxyCallContext callContext)
		{
			var original = (Entity)entity;
			Func<Guid> consistencyEngine;
			ConsistencyModel transactionLevel = (original.RelatedEntities.Any()) ? ConsistencyModel.IndependentWriteRead : MSCrmSettings.SdkSettings.ConsistencyModel;
			switch (transactionLevel)
			{
				case ConsistencyModel.IndependentWriteRead:
					consistencyEngine = () =>
					{
						if (!original.Id.IsEmpty()) return update(original);
						var newId = create(original);
						original.Id = newId;
						return newId;
					};
					break;
				case ConsistencyModel.WriteTransaction:
					consistencyEngine = () =>
					{
						var tempId = Guid.Empty;
						var isNew = original.Id.IsEmpty();
						try
						{
							if (isNew)
							{
								// As in Save, tempId stays empty if this create throws, which
								// keeps the rollback catch from firing.
								tempId = create(original.ToEmptyEntity());
								original.Id = tempId;
							}
							return update(original);
						}
						catch (FaultException<OrganizationServiceFault> fex)
						when (fex.Detail.ErrorCode == (int)CrmErrorCodes.DUPLICATE_RECORD
						   || fex.Detail.ErrorCode == (int)CrmErrorCodes.RECORD_ALREADY_EXISTS)
						{
							//ignore duplicate record exceptions for idempotency
							return original.Id;
						}
						catch when (isNew && tempId != Guid.Empty)
						{ //roll back the save if there's an error on update
							// Removes the placeholder record and resets Id to empty so the next
							// policy attempt creates the record again.
							invokeAction(() => _svc.Delete(original.LogicalName, original.Id), new CrmName(original.LogicalName));
							original.Id = Guid.Empty;
							throw;
						}
					};
					break;
				default:
					throw new NotSupportedException($"The consistency model {MSCrmSettings.SdkSettings.ConsistencyModel} is not supported by this integration.");
			}

			return (Guid)_sdkPolicy.Execute(() =>
			{
				try
				{
					return consistencyEngine();
				}
				catch (FaultException<OrganizationServiceFault> ex)
				{
					if (callContext == null || callContext.LogOnError)
						CrmLog.LogException(ex,
							$"Failed to save business entity ({original.Id}).\r\n\r\n{getFaultStack(ex)}");
					throw new CrmException(getFaultStack(ex));
				}
				catch (Exception ex)
				{
					if (callContext == null || callContext.LogOnError)
					{
						CrmLog.LogException(ex,
							"Failed to save business entity (" + original.Id + ").");
					}
					throw;
				}
			});
		}
		Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
			=> Task.Run(() => ((ICrmServiceProxy)this).SaveNative(entity, callContext), cancellationToken);

		void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier)
			=> ((ICrmServiceProxy)this).Delete(entityIdentifier, null);
		Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken)
			=> ((ICrmServiceProxy)this).DeleteAsync(entityIdentifier, null, cancellationToken);

		void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext)
		{
			// Runs under the shared policy like Save, so faults converted to CrmException are
			// retried.
			_sdkPolicy.Execute(() =>
			{
				try
				{
					if (callContext != null && callContext.DiagnosticLoggingLevel > 0)
						Log.WriteDiagIf(1, () => $"Deleting {entityIdentifier.LogicalName} ({entityIdentifier.Id})");

					invokeAction(() => _svc.Delete(entityIdentifier.LogicalName, entityIdentifier.Id), entityIdentifier.LogicalName);
				}
				catch (FaultException<OrganizationServiceFault> ex)
				{
					if (callContext == null || callContext.LogOnError)
						CrmLog.LogException(ex,
							$"Failed to delete business entity ({entityIdentifier}).\r\n\r\n{getFaultStack(ex)}");
					throw new CrmException(getFaultStack(ex));
				}
				catch (Exception ex)
				{
					if (callContext == null || callContext.LogOnError)
					{
						CrmLog.LogException(ex, 
							"Failed to delete business entity (" + entityIdentifier + ").");
					}
					throw;
				}
				// The policy is typed Policy<object>, so the lambda must return a value; the null
				// is discarded.
				return null;
			});
		}
		Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
			=> Task.Run(() => ((ICrmServiceProxy)this).Delete(entityIdentifier, callContext), cancellationToken);

		void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId)
			=> ((ICrmServiceProxy)this).Delete(new CrmEntityIdentifier(entityName, entityId));
		Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken)
			=> ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), null, cancellationToken);

		void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext)
			=> ((ICrmServiceProxy)this).Delete(new CrmEntityIdentifier(entityName, entityId), callContext);
		Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
			=> ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), callContext, cancellationToken);

		#endregion

		#region Query

		/// <summary>
		/// Accepts a FetchXML string, a CrmQueryBase or a native QueryBase (see getQuery) and
		/// returns the entities of a single RetrieveMultiple call as CrmEntity objects; further
		/// pages are not fetched. Errors here are always logged and nothing is retried.
		/// </summary>
		CrmEntity[] ICrmServiceProxy.Query(object queryObj)
		{
			try
			{
				var query = getQuery(queryObj);
				var col = invokeGetMult(() => _svc.RetrieveMultiple(query));
				var retVal = new List<CrmEntity>();
				retVal.AddRange(col.Entities.Select(e => e.ToCrmEntity()));
				return retVal.ToArray();
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				var stack = getFaultStack(ex);
				var queryStr = queryObj as string;
				// Only string queries are appended to the log, pretty-printed as XML; other query
				// types log the fault stack alone.
				var details = (queryStr != null) ? stack + "\r\n\r\nQuery:\r\n" + XmlCommon.FormatXml(queryStr) : stack;
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", details);

				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				var queryStr = queryObj as string;
				var details = (queryStr != null) ? "Query:\r\n" + XmlCommon.FormatXml(queryStr) : null;
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.", details);
				throw;
			}
		}

		string ICrmServiceProxy.QueryFetch(string fetchXml)
		{
			try
			{
				// Sends the FetchXML through ExecuteFetchRequest and returns the raw result string
				// from the response rather than parsed entities.
				var request = new ExecuteFetchRequest { FetchXml = fetchXml };
				var response = invokeRequest(req => (ExecuteFetchResponse)_svc.Execute(req), request);
				return response.FetchXmlResult;
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				var stack = getFaultStack(ex);
				var details = stack + "\r\n\r\nQuery:\r\n" + XmlCommon.FormatXml(fetchXml);
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", details);
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				CrmLog.LogException(ex, 
					"Unable to perform query in MSCRM.\r\n\r\n", XmlCommon.FormatXml(fetchXml));
				throw;
			}
		}

		CrmEntityPage ICrmServiceProxy.QueryPaged(object queryObj)
		{
			return queryPagedImpl(queryObj);
		}

		CrmEntityPage ICrmServiceProxy.QueryPaged(SimpleQuery query)
		{
			// Converts the SimpleQuery into a native query expression through the helper, then
			// pages it like any other query.
			var queryExpression = ((ICrmServiceProxy)this).Helper.BuildNativeQueryExpressionFromSimpleQuery(query);
			return queryPagedImpl(queryExpression);
		}

		private CrmEntityPage queryPagedImpl(object queryObj)
		{
			try
			{
				var query = getQuery(queryObj);
				var col = invokeGetMult(() => _svc.RetrieveMultiple(query));
				// Returns one page together with MoreRecords, PagingCookie and TotalRecordCount
				// from the SDK so the caller can request the next page itself.
				return new CrmEntityPage(col.Entities
					.Select(e => e.ToCrmEntity()).ToArray(),
					col.MoreRecords, col.PagingCookie, col.TotalRecordCount);
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				var stack = getFaultStack(ex);
				var queryStr = queryObj as string;
				var details = (queryStr != null) ? stack + "\r\n\r\nQuery:\r\n" + XmlCommon.FormatXml(queryStr) : stack;
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", details);
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				var queryStr = queryObj as string;
				var details = (queryStr != null) ? "Query:\r\n" + XmlCommon.FormatXml(queryStr) : null;
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.", details);
				throw;
			}
		}

		object ICrmServiceProxy.QueryNative(object queryExpression)
		{
			try
			{
				// Returns the native EntityCollection untouched; the query must already be a
				// QueryBase.
				return invokeGetMult(() => _svc.RetrieveMultiple((QueryBase)queryExpression));
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", getFaultStack(ex));
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				CrmLog.LogException(ex, "Unable to perform query in MSCRM.");
				throw;
			}
		}

		#endregion

		#region Execute Request

		CrmResponse ICrmServiceProxy.Execute(object request)
			=> ((ICrmServiceProxy)this).Execute(request, null);

		/// <summary>
		/// Converts a CrmRequest or passes a native OrganizationRequest through
		/// getOrganizationRequest, executes it and wraps the response. For Create requests the new
		/// id from the response's "id" result is copied back into the Target entity the caller
		/// supplied; other requests return early with the response.
		/// </summary>
		CrmResponse ICrmServiceProxy.Execute(object request, CrmServiceProxyCallContext callContext)
		{
			var result = default(CrmResponse);
			try
			{
				var response = invokeRequest(req => _svc.Execute(req), getOrganizationRequest(request));
				result = response.ToCrmResponse();

				// For a CrmRequest the id goes to the wrapper's CrmEntity Target, not to the
				// native entity built by ToRequest.
				var req = request as CrmRequest;
				if (req != null) //document CrmRequest new id setter
				{
					if (req.RequestName != "Create") return result;
					var entity = req.Get<CrmEntity>("Target");
					entity.UpdateId(result.Get<Guid>("id"));
				}
				else if (request is OrganizationRequest) //document native OrganizationRequest new id setter
				{
					var nativeReq = (OrganizationRequest)request;
					if (nativeReq.RequestName != "Create") return result;
					var entity = (Entity)nativeReq.Parameters["Target"];
					entity.Id = result.Get<Guid>("id");
				}
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the request in MSCRM.\r\n\r\n", getFaultStack(ex));
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the request in MSCRM.", request.GetType().FullName);
				throw;
			}
			return result;
		}

		CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings)
			=> ((ICrmServiceProxy)this).ExecuteMultiple(requests, settings, null);

		CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext)
		{ //the entity ids should always be valid for multiple operations, with or without transactionality
			CrmResponse result;
			try
			{
				var inputRequests = requests.ToList();

				// A null settings argument uses a default CrmExecuteMultipleSettings.
				if (settings == null) settings = new CrmExecuteMultipleSettings();

				var multipleRequest = new ExecuteMultipleRequest
				{
					Requests = new OrganizationRequestCollection(),
					Settings = new ExecuteMultipleSettings
					{
						ContinueOnError = settings.ContinueOnError,
						ReturnResponses = settings.ReturnResponses
					}
				};
				// Requests keep their input order, so each response item's RequestIndex maps back
				// to the same position in inputRequests.
				multipleRequest.Requests.AddRange(inputRequests.Select(getOrganizationRequest));

				var response = invokeRequest(req => (ExecuteMultipleResponse)_svc.Execute(req), multipleRequest);
				result = response.ToCrmResponse();
				// Copies ids of created records back into each Create request's Target, as Execute
				// does for a single request.
				setMultipleCreateIds(inputRequests, result);
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.\r\n\r\n", getFaultStack(ex));
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.");
				throw;
			}
			return result;
		}

		/// <summary>
		/// All requests must be of one kind: if the first is a CrmRequest every request is cast to
		/// CrmRequest, otherwise every request is cast to OrganizationRequest. Null items and
		/// non-Create responses are skipped; a Create at input position 2 yields an item with
		/// RequestIndex 2, whose "id" is written to the Target of request 2.
		/// </summary>
		private static void setMultipleCreateIds(IReadOnlyList<object> requests, CrmResponse response)
		{
			var responseItems = response.Get<List<CrmExecuteMultipleResponseItem>>("Responses");
			IReadOnlyList<CrmRequest> castReqs = null;
			if (requests[0] is CrmRequest)
				castReqs = requests.Select(x => (CrmRequest)x).ToList();
			if (castReqs != null) //document CrmRequest new id setter
			{
				foreach (var item in responseItems)
				{
					if (item?.Response?.ResponseName != "Create") continue;
					var request = castReqs[item.RequestIndex];
					var entity = request.Get<CrmEntity>("Target");
					entity.UpdateId(item.Response.Get<Guid>("id"));
				}
			}
			else //document native OrganizationRequest new id setter
			{
				var nativeReqs = requests.Select(x => (OrganizationRequest)x).ToList();
				foreach (var item in responseItems)
				{
					if (item?.Response?.ResponseName != "Create") continue;
					var request = nativeReqs[item.RequestIndex];
					var entity = (Entity)request.Parameters["Target"];
					entity.Id = item.Response.Get<Guid>("id");
				}
			}
		}

		/// <summary>
		/// Same id write-back as setMultipleCreateIds, reading CrmExecuteTransactionResponseItem
		/// entries from the transaction response instead.
		/// </summary>
		private void setTransactionCreateIds(IReadOnlyList<object> requests, CrmResponse crmResponse)
		{
			var responseItems = crmResponse.Get<List<CrmExecuteTransactionResponseItem>>("Responses");
			IReadOnlyList<CrmRequest> castReqs = null;
			if (requests[0] is CrmRequest)
				castReqs = requests.Select(x => (CrmRequest)x).ToList();
			if (castReqs != null) //document CrmRequest new id setter
			{
				foreach (var item in responseItems)
				{
					if (item?.Response?.ResponseName != "Create") continue;
					var request = castReqs[item.RequestIndex];
					var entity = request.Get<CrmEntity>("Target");
					entity.UpdateId(item.Response.Get<Guid>("id"));
				}
			}
			else //document native OrganizationRequest new id setter
			{
				var nativeReqs = requests.Select(x => (OrganizationRequest)x).ToList();
				foreach (var item in responseItems)
				{
					if (item?.Response?.ResponseName != "Create") continue;
					var request = nativeReqs[item.RequestIndex];
					var entity = (Entity)request.Parameters["Target"];
					entity.Id = item.Response.Get<Guid>("id");
				}
			}
		}

		CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests)
			=> ((ICrmServiceProxy)this).ExecuteTransaction(requests, null);

		/// <summary>
		/// Sends all requests in a single ExecuteTransactionRequest, which the CRM platform runs as
		/// one transaction, then writes ids of created records back into their Targets.
		/// </summary>
		CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext)
		{
			CrmResponse result;
			try
			{
				var inputRequests = requests.ToList();

				var multipleReq = new ExecuteTransactionRequest
				{
					Requests = new OrganizationRequestCollection()
				};
				multipleReq.Requests.AddRange(inputRequests.Select(getOrganizationRequest));

				var response = invokeRequest(req => (ExecuteTransactionResponse)_svc.Execute(req), multipleReq);
				result = response.ToCrmResponse();
				setTransactionCreateIds(inputRequests, result);
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.\r\n\r\n", getFaultStack(ex));
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.");
				throw;
			}
			return result;
		}

		object ICrmServiceProxy.ExecuteNative(object request)
			=> ((ICrmServiceProxy)this).ExecuteNative(request, null);

		/// <summary>
		/// The request must be an OrganizationRequest; the raw OrganizationResponse is returned,
		/// and for Create the "id" result is copied onto the Target entity.
		/// </summary>
		object ICrmServiceProxy.ExecuteNative(object request, CrmServiceProxyCallContext callContext)
		{
			var result = default(OrganizationResponse);
			try
			{
				result = invokeRequest(req => _svc.Execute(req), (OrganizationRequest)request);

				var req = ((OrganizationRequest)request);
				if (req.RequestName != "Create") return result;
				var entity = (Entity)req.Parameters["Target"];
				entity.Id = (Guid)result.Results["id"];
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the request in MSCRM.\r\n\r\n", getFaultStack(ex));
				throw new CrmException(getFaultStack(ex));
			}
			catch (Exception ex)
			{
				if (callContext == null || callContext.LogOnError) CrmLog.LogException(ex, "Unable to execute the request in MSCRM.", request.GetType().FullName);
				throw;
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Created on first use and cached, so later calls return the same helper.
		/// </summary>
		ICrmServiceProxyHelper ICrmServiceProxy.Helper => _helper ?? (_helper = new CrmServiceProxyHelper(this));

		#region Not Yet Implemented

		bool ICrmServiceProxy.Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity) { throw new NotImplementedException("ICrmServiceProxy.Exists() is not yet implemented."); }
		bool ICrmServiceProxy.Exists(CrmName entityName, Guid entityId, out CrmEntity entity) { throw new NotImplementedException("ICrmServiceProxy.Exists() is not yet implemented."); }
		void ICrmServiceProxy.RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext) { throw new NotImplementedException("ICrmServiceProxy.RecalculatePrice() is not implemented."); }
		Task ICrmServiceProxy.RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) { throw new NotImplementedException("ICrmServiceProxy.RecalculatePriceAsync() is not implemented."); }

		#endregion

		#endregion

		#region ICrmServiceProxyCallerImpersonator Members

		/// <summary>
		/// Only affects the web proxy; with the credential-based service proxy the call does
		/// nothing. The "Bearer " text is removed so HeaderToken receives the bare token.
		/// </summary>
		public void ApplyOAuthHeaderToken(string oAuthToken)
		{
			if (_orgWebProxy != null)
			{
				_orgWebProxy.HeaderToken = oAuthToken.Replace("Bearer ", "");
			}
		}

		/// <summary>
		/// Impersonates callerId on the active client; an empty id is rejected. Only one previous
		/// id is kept, so calling this twice before RestoreCallerId makes the restore return to the
		/// first impersonated id rather than the original user.
		/// </summary>
		void ICrmServiceProxyCallerImpersonator.SetCallerId(Guid callerId)
		{
			if (callerId.IsEmpty()) throw new ArgumentException("Unable to impersonate user; invalid systemuserid.");
			_prevUserId = _userId;
			_userId = callerId;

			if (_orgSvcProxy != null)
			{
				_orgSvcProxy.CallerId = callerId;
			}
			else
			{
				_orgWebProxy.CallerId = callerId;
			}
		}

		void ICrmServiceProxyCallerImpersonator.RestoreCallerId()
		{
			// Guid.Empty in _prevUserId means no impersonation is active, so restoring without a
			// prior SetCallerId throws; because the previous id is cleared after restoring, a
			// second restore also throws.
			if (_prevUserId.IsEmpty()) throw new InvalidOperationException("Unable to restore the caller ID on the CrmServiceProxy; not impersonating a user.");
			if (_orgSvcProxy != null)
			{
				_orgSvcProxy.CallerId = _prevUserId;
			}
			else
			{
				_orgWebProxy.CallerId = _prevUserId;
			}
			_userId = _prevUserId;
			_prevUserId = Guid.Empty;
		}

		#endregion

		#region Utility Methods

		/// <summary>
		/// Sends a Create through the timing helper and returns the id the server assigned; an
		/// exception is written to the console and rethrown unchanged.
		/// </summary>
		private Guid create(Entity entity)
		{
			Guid result;
			try
			{
				result = invokeCreate(() => _svc.Create(entity), new CrmName(entity.LogicalName));
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}
			return result;
		}

		/// <summary>
		/// Sends an Update and returns the entity's own id, which lets both save engines return a
		/// Guid whether they created or updated.
		/// </summary>
		private Guid update(Entity entity)
		{
			invokeAction(() => _svc.Update(entity), new CrmName(entity.LogicalName));
			return entity.Id;
		}

		private static ColumnSet getColumnSetSpec(string[] columns)
		{
			// Null or empty columns mean all attributes, through ColumnSet(true).
			return columns == null || columns.Length == 0
				? new ColumnSet(true)
				: new ColumnSet(columns);
		}

		/// <summary>
		/// Resolves the CallerId from the mode: WhoAmI asks the server which user the connection
		/// authenticates as, LookupUser searches systemuser by the current Windows account name in
		/// domainname, and ExplicitUser uses the given id. Any other mode type throws.
		/// </summary>
		private Guid getUserId(CrmUserIdentificationMode identificationMode)
		{
			switch (identificationMode)
			{
				case WhoAmIUserMode _:
					var response = invokeRequest(req => (WhoAmIResponse)_svc.Execute(req), new WhoAmIRequest());
					if (response == null) throw new Exception("User not found in CRM; WhoAmIRequest returned NULL.");
					return response.UserId;

				case LookupUserMode _:
					var me = WindowsIdentity.GetCurrent();
					var query = new QueryByAttribute("systemuser") { ColumnSet = new ColumnSet("systemuserid") };
					query.AddAttributeValue("domainname", me.Name);
					var collection = invokeGetMult(() => _svc.RetrieveMultiple(query));

					if (collection == null || collection.Entities.Count == 0)
						throw new Exception("User not found in CRM: " + me.Name + "; not a valid CRM user.");

					// If several users share the domain name, only the first one returned is used.
					return collection.Entities[0].GetAttributeValue<Guid>("systemuserid");

				case ExplicitUserMode explicitUser:
					return explicitUser.UserId;

				default:
					throw new ArgumentOutOfRangeException(nameof(identificationMode), "Unexpected error calling user identification: " + identificationMode);
			}
		}
		
		private static string getFaultStack(FaultException<OrganizationServiceFault> er)
		{
			return getFaultStack(er.Detail);
		}

		/// <summary>
		/// Flattens a fault and its InnerFault chain into numbered lines, outermost first; a fault
		/// "A" with inner fault "B" gives the header followed by "1: A" and "2: B". A null fault
		/// returns null.
		/// </summary>
		private static string getFaultStack(OrganizationServiceFault fault)
		{
			if (fault == null) return null;
			var stack = new StringBuilder();
			var count = 0;
			stack.AppendLine("Fault Stack:");
			stack.AppendLine("------------------------------");
			while (fault != null)
			{
				stack.AppendFormat("{0}: {1}\r\n", ++count, fault.Message);
				fault = fault.InnerFault;
			}
			return stack.ToString();
		}

		/// <summary>
		/// Strings are treated as FetchXML, CrmQueryBase wrappers are converted with ToQuery, and
		/// anything else must be a QueryBase or the cast throws.
		/// </summary>
		private static QueryBase getQuery(object queryObj)
		{
			var queryStr = queryObj as string;
			if (queryStr != null) return new FetchExpression(queryStr);

			var crmQuery = queryObj as CrmQueryBase;
			return (crmQuery != null) ? crmQuery.ToQuery() : (QueryBase)queryObj;
		}

		/// <summary>
		/// CrmRequest wrappers are converted with ToRequest; anything else must already be an
		/// OrganizationRequest.
		/// </summary>
		private static OrganizationRequest getOrganizationRequest(object request)
		{
			var crmReq = request as CrmRequest;
			return (crmReq != null) ? crmReq.ToRequest() : (OrganizationRequest)request;
		}

		#region Settings

		/// <summary>
		/// Web API client settings read once from configuration; the constructor takes the client
		/// id for federated authentication from here.
		/// </summary>
		private static readonly WebApiClientSettings _webApiClientSettings
			= MSCrmSettings.ApiSettings;

		#endregion

		#endregion
	}
}
