/*
 * Sends create, update, delete and price-recalculation requests for CRM business entities as
 * execution plans through a Web API client, and rejects every other proxy operation with
 * InvalidOperationException. All instances share one static retry-plus-circuit-breaker policy and
 * one per-URL cache of client options, both built from the API settings when the type is first
 * used. Each write builds an options object, wraps it in a plan, starts the plan on the client and
 * awaits the plan's Completion task, optionally timing it. Save operations choose between a single
 * write and a create-then-upsert sequence that deletes the new record if the second step fails.
 * The impersonated user ID is held per instance and is stamped onto create, upsert and delete
 * plans when they are built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Renlerio.Common.Configuration;
using Renlerio.Common.Exceptions;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Integration.MSCrm.Entities;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Exceptions;
using Renlerio.MSCrm.Core.Logging;
using Renlerio.MSCrm.Core.Sdk.Crm50.WebApi;
using Microsoft.Xrm.Sdk;
using Polly;
using Polly.CircuitBreaker;

namespace Renlerio.MSCrm.Core.Sdk.Crm50 {
	/// <summary>
	/// CRM service proxy that talks to the CRM Web API.  Supports creating, updating and
	/// deleting business entities and recalculating prices; all other operations are not
	/// supported.  Requests are retried and guarded by a circuit breaker configured from
	/// the <see cref="MSCrmSettings"/> API settings.
	/// </summary>
	public sealed class WebApiServiceProxyImpl : ProxyBase, ICrmServiceProxy, ICrmProxyBase, IDisposable, ICrmServiceProxyCallerImpersonator {
		/// <summary>
		/// Cache shared by all instances, keyed by the CRM web URL, so every proxy for the same
		/// organisation reuses one options object and with it one policy and concurrency limit.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WebApiClientOptions> _xrmClientOptions = new ConcurrentDictionary<string, WebApiClientOptions>();
		/// <summary>
		/// Static initializers run in textual order, so this field must stay above the two policy
		/// fields that read it; otherwise they would see null.
		/// </summary>
		private static readonly WebApiClientSettings _webApiClientSettings = MSCrmSettings.ApiSettings;
		private static readonly CircuitBreakerPolicy<HttpResponseMessage> _apiCircuitBreaker = CreateCircuitBreakerPolicy();
		/// <summary>
		/// Built after _apiCircuitBreaker because CreateResiliencyPolicy wraps that field and reads
		/// its state when computing delays; swapping the two lines would wrap a null breaker.
		/// </summary>
		private static readonly IAsyncPolicy<HttpResponseMessage> _apiPolicy = CreateResiliencyPolicy();
		private static readonly Random _random = new Random();

		/// <summary>
		/// Fallback base address used whenever the identifier has no Web API URL, so a Uri can
		/// still be built.
		/// </summary>
		private const string BlankUri = "http://my-crm-org";
		private readonly WebApiClient _xrmClient;
		private readonly ICrmIdentifier _crmId;
		private readonly MSCrmVersion _targetVersion;
		/// <summary>
		/// Sent as ImpersonatedUser on create, upsert and delete plans; it is read when each plan
		/// is built, so SetCallerId affects only operations started afterwards.
		/// </summary>
		private Guid _userId;
		/// <summary>
		/// Holds the ID replaced by SetCallerId; Guid.Empty means no impersonation is active.
		/// </summary>
		private Guid _prevUserId;

		#region Dispose Flag

		// To detect redundant calls
		private bool disposedValue = false;

		#endregion

		#region Constructor(s)

		/// <summary>
		/// (Constructor)
		/// </summary>
		/// <param name="crmIdentifier"></param>
		/// <param name="options"></param>
		/// <param name="authStrategy"></param>
		/// <param name="userId"></param>
		public WebApiServiceProxyImpl(ICrmIdentifier crmIdentifier, WebApiClientOptions options, IAuthenticationStrategy authStrategy, Guid userId) {
			// The identifier is cloned so later changes to the caller's object cannot alter this
			// proxy's target.
			_crmId = (ICrmIdentifier)crmIdentifier.Clone();
			_targetVersion = _crmId.CrmVersion;
			_userId = userId;
			_xrmClient = new WebApiClient(options, authStrategy);
		}

		#endregion

		/// <summary>
		/// Random delay of 250 to 999 ms added to each retry wait so clients do not retry in
		/// lockstep; the lock is needed because Random is not thread-safe and the policy is shared.
		/// </summary>
		private static int Jitter { get { lock (_random) return _random.Next(250, 1000); } }

		/// <summary>
		/// Awaits the operation and, at diagnostics level 2 or higher, logs its duration in seconds
		/// under the calling method's name; for example 1234 ms is logged as "createAsync took
		/// 1.234 seconds".
		/// </summary>
		private static async Task<Guid> invokeActionAsync(Func<Task<Guid>> fn, CrmName targetEntityName, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "") {
			if (ExpSettings.Diagnostics.Level >= 2) {
				Stopwatch sw = Stopwatch.StartNew();
				Guid result = await fn();
				sw.Stop();
				Log.WriteDiag($"CRM proxy (Web API){callingMethodName} took {sw.ElapsedMilliseconds / 1000.0} seconds to complete ({targetEntityName.PluralValue}).");
				return result;
			}
			return await fn();
		}

		/// <summary>
		/// Counts HTTP request exceptions, timeouts and responses whose status code is in
		/// RetryStatusCodes as failures; when the failure ratio over the sampling window reaches
		/// the threshold with enough throughput, calls are blocked for ServiceDownDuration.
		/// </summary>
		private static CircuitBreakerPolicy<HttpResponseMessage> CreateCircuitBreakerPolicy() {
			return Policy
				.Handle<HttpRequestException>()
				.Or<TimeoutException>()
				.OrResult<HttpResponseMessage>(response => _webApiClientSettings.RetryStatusCodes.Contains(response.StatusCode))
				.AdvancedCircuitBreakerAsync(
					_webApiClientSettings.ServiceDownThreshold,
					_webApiClientSettings.ServiceDownSamplingWindow,
					_webApiClientSettings.ServiceDownThroughput,
					_webApiClientSettings.ServiceDownDuration,
					onBreak: (result, delay) =>
						Log.WriteError($"CRM Service administratively down for {_webApiClientSettings.ServiceDownDuration:g}."),
					onReset: () => Log.WriteError("CRM Service administratively restored.")
				);
		}

		/// <summary>
		/// Retries the same failures as the breaker plus BrokenCircuitException, up to RetryLimit
		/// times, and wraps the breaker so every attempt passes through it.
		/// </summary>
		private static IAsyncPolicy<HttpResponseMessage> CreateResiliencyPolicy() {
			return Policy
				.Handle<HttpRequestException>()
				.Or<TimeoutException>()
				.Or<BrokenCircuitException>()
				.OrResult<HttpResponseMessage>(response => _webApiClientSettings.RetryStatusCodes.Contains(response.StatusCode))
				.WaitAndRetryAsync(
					_webApiClientSettings.RetryLimit,
					retryAttempt => _apiCircuitBreaker.CircuitState == CircuitState.Closed
						? TimeSpan.FromMilliseconds(Jitter + Math.Pow(retryAttempt, 2.0) * _webApiClientSettings.RetryDelayScale)
						: TimeSpan.FromMilliseconds(Jitter + _webApiClientSettings.ServiceDownDuration.TotalMilliseconds * 1.5),
					async (result, timeSpan, retryCount, context) => {
						// Prefers the response body as the failure reason and falls back to the
						// exception message when there is no response or no content.
						var failureReason = await (result.Result?.Content?.ReadAsStringAsync() ?? Task.FromResult<string>(null)) ?? result.Exception?.Message;
						// Reads the plan that the client is expected to store in the Polly context
						// under this key; the as-cast yields null for any other type, which logs
						// an empty correlation ID.
						var plan = context["@@ExecutionPlan"] as ExecutionPlanBase;

						Log.WriteWarning($"Retry {retryCount} ({(long)timeSpan.TotalMilliseconds}ms) implemented on plan {plan?.CorrelationId} by policy due to attempt failure: {failureReason}");
					})
				.WrapAsync(_apiCircuitBreaker);
		}

		/// <summary>
		/// Execute is called without being awaited; the outcome, including the new record's ID, is
		/// observed only through the plan's Completion task.
		/// </summary>
		private System.Threading.Tasks.Task<Guid> createAsync(CreateExecutionPlan plan, CrmName entityName, CancellationToken cToken) {
			_xrmClient.Execute(plan, cToken);
			return invokeActionAsync(() => plan.Completion, entityName);
		}

		/// <summary>
		/// The first call for a given web URL fixes the options; later calls with the same web URL
		/// get the cached options even if their Web API URL differs.
		/// </summary>
		public static WebApiClientOptions GetXrmClientOptions(ICrmIdentifier crmIdentifier) => _xrmClientOptions.GetOrAdd(crmIdentifier.CrmWebUrl, _ => new WebApiClientOptions(new Uri(crmIdentifier.CrmWebApiUrl ?? BlankUri), _apiPolicy, _webApiClientSettings.ConcurrencyLimit));

		private static async Task invokeActionAsync(Func<Task> fn, CrmName targetEntityName, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "") {
			if (ExpSettings.Diagnostics.Level >= 2) {
				Stopwatch sw = Stopwatch.StartNew();
				await fn();
				sw.Stop();
				Log.WriteDiag($"CRM proxy (Web API){callingMethodName} took {sw.ElapsedMilliseconds / 1000.0} seconds to complete ({targetEntityName.PluralValue}).");
			} else {
				await fn();
			}
		}

		/// <summary>
		/// Same pattern as createAsync: start the plan, then await its completion with optional
		/// timing.
		/// </summary>
		private System.Threading.Tasks.Task upsertAsync(UpsertExecutionPlan plan, CrmName entityName, CancellationToken cToken) {
			_xrmClient.Execute(plan, cToken);
			return invokeActionAsync(() => plan.Completion, entityName);
		}

		private System.Threading.Tasks.Task deleteAsync(DeleteExecutionPlan plan, CrmName entityName, CancellationToken cToken) {
			_xrmClient.Execute(plan, cToken);
			return invokeActionAsync(() => plan.Completion, entityName);
		}

		/// <summary>
		/// Returns the current impersonated user, which changes between SetCallerId and
		/// RestoreCallerId.
		/// </summary>
		Guid ICrmServiceProxy.UserId => _userId;

		ICrmServiceProxy ICrmServiceProxy.WebApiProxy => this;

		MSCrmVersion ICrmProxyBase.CrmVersion => _targetVersion;

		/// <summary>
		/// Throws on property access, not only on use of the helper.
		/// </summary>
		ICrmServiceProxyHelper ICrmServiceProxy.Helper => throw new InvalidOperationException("This method is not supported.");

		/// <summary>
		/// Returns a fresh clone each time so callers cannot mutate the stored identifier.
		/// </summary>
		ICrmIdentifier ICrmProxyBase.CrmIdentifier => (ICrmIdentifier)_crmId.Clone();

		/// <summary>
		/// Builds a new Uri on every access, using the blank fallback when no Web API URL is
		/// configured.
		/// </summary>
		Uri ICrmProxyBase.ServiceUri => new Uri(_crmId.CrmWebApiUrl ?? BlankUri);

		/// <summary>
		/// The synchronous members of the proxy all throw; only the asynchronous create, update,
		/// delete and price-recalculation paths are implemented.
		/// </summary>
		void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier) => throw new InvalidOperationException("This method is not supported.");

		void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId) => throw new InvalidOperationException("This method is not supported.");

		/// <summary>
		/// The convenience overloads funnel into the four-argument DeleteAsync; a null call context
		/// there means errors are logged.
		/// </summary>
		Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken) {
			return ((ICrmServiceProxy)this).DeleteAsync(entityIdentifier, null, cancellationToken);
		}

		Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) {
			return ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), callContext, cancellationToken);
		}

		Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken) {
			return ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), null, cancellationToken);
		}

		/// <summary>
		/// Deletes one record as the current impersonated user; any failure is logged unless the
		/// context disables it, then rethrown unchanged.
		/// </summary>
		async Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) {
			try {
				// Diagnostic logging is opt-in per call through the context's level, in addition
				// to the global level checked by WriteDiagIf.
				if (callContext is object && callContext.DiagnosticLoggingLevel > 0)
					Log.WriteDiagIf(1, () => $"Deleting {entityIdentifier.LogicalName} ({entityIdentifier.Id})");
				DeleteOptions deleteOptions = new DeleteOptions(entityIdentifier) {
					ImpersonatedUser = _userId
				};
				DeleteExecutionPlan deletePlan = new DeleteExecutionPlan(deleteOptions);
				await deleteAsync(deletePlan, entityIdentifier.LogicalName, cancellationToken);
			} catch (Exception er) {
				if (callContext == null || callContext.LogOnError) {
					CrmLog.LogException(er, "Failed to delete business entity (" + entityIdentifier + ").");
				}

				throw;
			}
		}

		CrmResponse ICrmServiceProxy.Execute(object request) => throw new InvalidOperationException("This method is not supported.");

		CrmResponse ICrmServiceProxy.Execute(object request, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings) => throw new InvalidOperationException("This method is not supported.");

		CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		object ICrmServiceProxy.ExecuteNative(object request) => throw new InvalidOperationException("This method is not supported.");

		object ICrmServiceProxy.ExecuteNative(object request, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests) => throw new InvalidOperationException("This method is not supported.");

		bool ICrmServiceProxy.Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity) => throw new InvalidOperationException("This method is not supported.");

		bool ICrmServiceProxy.Exists(CrmName entityName, Guid entityId, out CrmEntity entity) => throw new InvalidOperationException("This method is not supported.");

		void ICrmServiceProxy.RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		/// <summary>
		/// The identifier is taken before the try block, so a failure to obtain it is not logged by
		/// this method.
		/// </summary>
		async Task ICrmServiceProxy.RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) {
			CrmEntityIdentifier entityIdentifier = entity.GetIdentifier();
			try {
				if (callContext is object && callContext.DiagnosticLoggingLevel > 0)
					Log.WriteDiagIf(3, () => $"Recalculating price for {entityIdentifier.LogicalName} ({entityIdentifier.Id})");
				RecalculatePriceOptions options = new RecalculatePriceOptions(entityIdentifier);
				RecalculatePriceExecutionPlan plan = new RecalculatePriceExecutionPlan(options);
				// This plan carries no impersonated user, unlike the create, upsert and delete
				// plans.
				await recalculatePriceAsync(plan, entityIdentifier.LogicalName, cancellationToken);
			} catch (Exception er) {
				if (callContext == null || callContext.LogOnError) {
					CrmLog.LogException(er, "Failed to recalculate price for entity (" + entityIdentifier + ").");
				}

				throw;
			}
		}

		private System.Threading.Tasks.Task recalculatePriceAsync(RecalculatePriceExecutionPlan plan, CrmName entityName, CancellationToken cToken) {
			_xrmClient.Execute(plan, cToken);
			return invokeActionAsync(() => plan.Completion, entityName);
		}

		CrmEntity[] ICrmServiceProxy.Query(object query) => throw new InvalidOperationException("This method is not supported.");

		string ICrmServiceProxy.QueryFetch(string fetchXml) => throw new InvalidOperationException("This method is not supported.");

		object ICrmServiceProxy.QueryNative(object query) => throw new InvalidOperationException("This method is not supported.");

		CrmEntityPage ICrmServiceProxy.QueryPaged(object query) => throw new InvalidOperationException("This method is not supported.");

		CrmEntityPage ICrmServiceProxy.QueryPaged(SimpleQuery query) => throw new InvalidOperationException("This method is not supported.");

		CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns) => throw new InvalidOperationException("This method is not supported.");

		CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns) => throw new InvalidOperationException("This method is not supported.");

		CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns, CrmServiceProxyCallContext callContext) => throw new InvalidOperationException("This method is not supported.");

		Guid ICrmServiceProxy.Save(CrmEntity entity) {
			throw new InvalidOperationException("This method is not supported.");
		}

		Guid ICrmServiceProxy.Save(CrmEntity entity, CrmServiceProxyCallContext callContext) {
			throw new InvalidOperationException("This method is not supported.");
		}

		Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CancellationToken cancellationToken) {
			return ((ICrmServiceProxy)this).SaveAsync(entity, null, cancellationToken);
		}

		/// <summary>
		/// Saves a writable entity and returns its ID; a new entity receives the assigned ID via
		/// UpdateId, and on rollback its ID is reset to Guid.Empty.
		/// </summary>
		async Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) {
			try {
				// Thrown inside the try, so this argument error is also logged before being
				// rethrown.
				if (entity.IsReadOnly) throw new ArgumentException("Unable to save a readonly CrmEntity; a new instance must be created.");

				if (callContext is object && callContext.DiagnosticLoggingLevel > 0)
					Log.WriteDiagIf(1, () => (entity.IsNew ? "Create" : "Update") + "\r\n\r\n" + entity.ToDiagString());

				// Any related entities force the single-request eventual path; only entities
				// without related records use the configured consistency model.
				ConsistencyModel consistencyModelSource = entity.RelatedEntites.Any()
					? ConsistencyModel.Eventual
					: MSCrmSettings.ApiSettings.ConsistencyModel;

				Func<Task<Guid>> consistencyEngine = consistencyModelSource switch {
					ConsistencyModel.Eventual => async () => {
						if (entity.IsNew) {
							CreateOptions createOptions = new CreateOptions(entity) {
								ImpersonatedUser = _userId
							};
							CreateExecutionPlan createPlan = new CreateExecutionPlan(createOptions);
							var id = await createAsync(createPlan, entity.Name, cancellationToken);
							entity.UpdateId(id);
							return id;
						} else {
							// PreventCreate makes the upsert update only, so an existing-looking
							// entity whose record is gone is not silently recreated.
							UpsertOptions updateOptions = new UpsertOptions(entity) {
								ImpersonatedUser = _userId,
								Restriction = UpsertRestriction.PreventCreate
							};
							UpsertExecutionPlan updatePlan = new UpsertExecutionPlan(updateOptions);
							await upsertAsync(updatePlan, entity.Name, cancellationToken);
						}
						return entity.Id;
					},
					ConsistencyModel.Strong => async () => {
						// Guid.Empty marks that no record has been created yet, which the rollback
						// filter below relies on.
						Guid assignedId = Guid.Empty;
						bool isNew = entity.IsNew;
						try {
							if (isNew) {
								// Creates an empty shell first to obtain an ID, then writes all
								// attributes with the upsert below.
								CreateOptions createOptions = new CreateOptions(entity.ToEmptyCrmEntity()) {
									ImpersonatedUser = _userId
								};
								CreateExecutionPlan createPlan = new CreateExecutionPlan(createOptions);
								assignedId = await createAsync(createPlan, entity.Name, cancellationToken);
								entity.UpdateId(assignedId);
							}
							UpsertOptions upsertOptions = new UpsertOptions(entity) {
								ImpersonatedUser = _userId
							};
							UpsertExecutionPlan upsertPlan = new UpsertExecutionPlan(upsertOptions);
							await upsertAsync(upsertPlan, entity.Name, cancellationToken);
							return entity.Id;
						} catch when (isNew && assignedId != Guid.Empty) {
							DeleteOptions deleteOptions = new DeleteOptions(entity.GetIdentifier()) {
								ImpersonatedUser = _userId
							};
							DeleteExecutionPlan deletePlan = new DeleteExecutionPlan(deleteOptions);
							// CancellationToken.None lets the compensating delete run even when
							// the failure came from the caller's cancellation.
							await deleteAsync(deletePlan, entity.Name, CancellationToken.None);
							entity.UpdateId(Guid.Empty);
							throw;
						}
					},
					_ => throw new NotSupportedException($"The consistency model {MSCrmSettings.ApiSettings.ConsistencyModel} is not supported by this integration.")
				};

				// Both engines are lambdas, so nothing is sent until this call.
				return await consistencyEngine();
			} catch (Exception er) {
				if (callContext == null || callContext.LogOnError) {
					CrmLog.LogException(er, $"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{entity.ToDiagString()}");
				}

				throw;
			}
		}

		Guid ICrmServiceProxy.SaveNative(object entity) {
			throw new InvalidOperationException("This method is not supported.");
		}

		Guid ICrmServiceProxy.SaveNative(object entity, CrmServiceProxyCallContext callContext) {
			throw new InvalidOperationException("This method is not supported.");
		}

		Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CancellationToken cancellationToken) {
			return ((ICrmServiceProxy)this).SaveNativeAsync(entity, null, cancellationToken);
		}

		/// <summary>
		/// Converts a native SDK Entity into a writable CrmEntity, saves it with the same
		/// consistency rules as SaveAsync, and keeps the native entity's Id in step with the saved
		/// one.
		/// </summary>
		async Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) {
			// The cast sits outside the try, so a non-Entity argument throws InvalidCastException
			// without being logged here.
			Entity nativeEntity = (Entity)entity;
			// Each attribute is converted together with the entity's formatted values, and the
			// read-only result is made writable using each property's target type.
			CrmEntity toWritableCrmEntity(Entity e) => CrmEntity.CreateReadOnly(new CrmName(e.LogicalName), e.Id, e.Attributes.Select(kvp => kvp.FromProp(e.FormattedValues))).MakeWritable(x => x.GetTargetPropType());
			CrmEntity crmEntity = toWritableCrmEntity(nativeEntity);
			// Related entity sets are copied into the converted entity so that the eventual path
			// sends them with it.
			foreach (var related in nativeEntity.RelatedEntities)
				crmEntity.RelatedEntites.Add(new CrmRelatedEntitySet(new CrmName(related.Value.EntityName), related.Key.SchemaName, related.Value.Entities.Select(toWritableCrmEntity)));

			try {
				if (callContext is object && callContext.DiagnosticLoggingLevel > 0)
					Log.WriteDiagIf(1, () => (crmEntity.IsNew ? "Create" : "Update") + "\r\n\r\n" + "Native Entity");
				ConsistencyModel consistencyModelSource = nativeEntity.RelatedEntities.Any()
					? ConsistencyModel.Eventual
					: MSCrmSettings.ApiSettings.ConsistencyModel;

				Func<Task<Guid>> consistencyEngine = consistencyModelSource switch {
					ConsistencyModel.Eventual => async () => {
						if (crmEntity.IsNew) {
							CreateOptions createOptions = new CreateOptions(crmEntity) {
								ImpersonatedUser = _userId
							};
							CreateExecutionPlan createPlan = new CreateExecutionPlan(createOptions);
							Guid id = (await createAsync(createPlan, crmEntity.Name, cancellationToken));
							crmEntity.UpdateId(id);
							nativeEntity.Id = id;
							return id;
						} else {
							UpsertOptions updateOptions = new UpsertOptions(crmEntity) {
								ImpersonatedUser = _userId,
								Restriction = UpsertRestriction.PreventCreate
							};
							UpsertExecutionPlan updatePlan = new UpsertExecutionPlan(updateOptions);
							await upsertAsync(updatePlan, crmEntity.Name, cancellationToken);
						}
						return nativeEntity.Id;
					},
					ConsistencyModel.Strong => async () => {
						Guid assignedId = Guid.Empty;
						bool isNew = crmEntity.IsNew;
						try {
							if (isNew) {
								// Unlike SaveAsync, the create here sends the full entity rather
								// than an empty shell, and the upsert then sends it again.
								CreateOptions createOptions = new CreateOptions(crmEntity) {
									ImpersonatedUser = _userId
								};
								CreateExecutionPlan createPlan = new CreateExecutionPlan(createOptions);
								assignedId = await createAsync(createPlan, crmEntity.Name, cancellationToken);
								crmEntity.UpdateId(assignedId);
								// The native entity gets the new ID immediately, so a failure
								// after this point must reset it as the rollback below does.
								nativeEntity.Id = crmEntity.Id;
							}
							UpsertOptions upsertOptions = new UpsertOptions(crmEntity) {
								ImpersonatedUser = _userId
							};
							UpsertExecutionPlan upsertPlan = new UpsertExecutionPlan(upsertOptions);
							await upsertAsync(upsertPlan, crmEntity.Name, cancellationToken);
							return nativeEntity.Id;
						} catch when (isNew && assignedId != Guid.Empty) {
							DeleteOptions deleteOptions = new DeleteOptions(crmEntity.GetIdentifier()) {
								ImpersonatedUser = _userId
							};
							DeleteExecutionPlan deletePlan = new DeleteExecutionPlan(deleteOptions);
							await deleteAsync(deletePlan, crmEntity.Name, CancellationToken.None);
							crmEntity.UpdateId(Guid.Empty);
							// Both copies of the ID are cleared so the caller's native entity
							// still looks new after the rollback.
							nativeEntity.Id = Guid.Empty;
							throw;
						}
					},
					_ => throw new NotSupportedException($"The consistency model {MSCrmSettings.ApiSettings.ConsistencyModel} is not supported by this integration.")
				};

				return await consistencyEngine();
			} catch (Exception er) {
				if (callContext == null || callContext.LogOnError) {
					// Logs the CrmEntity ID, which is Guid.Empty after a rolled-back create.
					CrmLog.LogException(er, "Failed to save business entity (" + crmEntity.Id + ").");
				}

				throw;
			}
		}

		#region IDisposable Support

		/// <summary>
		/// Standard dispose pattern; the flag only makes repeated calls harmless.
		/// </summary>
		private void Dispose(bool disposing) {
			if (!disposedValue) {
				if (disposing) {
				}

				disposedValue = true;
			}
		}

		void IDisposable.Dispose() {
			Dispose(true);
		}

		#endregion

		/// <inheritdoc />
		public void ApplyOAuthHeaderToken(string oAuthToken) {
			// Only a bearer-token strategy takes the new token; the null-conditional call does
			// nothing when no such strategy comes back.
			BearerTokenAuthStrategy strategy = _xrmClient.GetStrategy<BearerTokenAuthStrategy>();
			strategy?.UpdateBearerToken(oAuthToken);
		}

		/// <summary>
		/// Only one level is remembered: a second SetCallerId before restoring makes the first
		/// impersonated ID the one RestoreCallerId returns to.
		/// </summary>
		void ICrmServiceProxyCallerImpersonator.SetCallerId(System.Guid callerId) {
			if (callerId.IsEmpty()) throw new ArgumentException("Unable to impersonate user; invalid systemuserid.");

			_prevUserId = _userId;
			_userId = callerId;
		}

		void ICrmServiceProxyCallerImpersonator.RestoreCallerId() {
			// Guid.Empty in _prevUserId is the "not impersonating" marker, so restoring twice in a
			// row throws.
			if (_prevUserId.IsEmpty()) throw new InvalidOperationException("Unable to restore the caller ID on the CrmServiceProxy; not impersonating a user.");

			_userId = _prevUserId;
			// Resetting to Guid.Empty ends impersonation so a later SetCallerId starts from the
			// restored user.
			_prevUserId = Guid.Empty;
		}
	}
}
