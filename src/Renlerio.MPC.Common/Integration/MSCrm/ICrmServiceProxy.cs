/*
 * Contract for reading and writing CRM records over one connection. Records are addressed either
 * by a CrmEntityIdentifier or by a CrmName plus a Guid. Entity calls use CrmEntity, while the
 * Native members take and return untyped objects. Save, SaveNative, Delete and RecalculatePrice
 * have Task-returning forms that take a CancellationToken. The Retrieve, Save, Delete and Execute
 * families also accept a CrmServiceProxyCallContext carrying per-call logging options.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmServiceProxy
    {
        #region Identity

        /// <summary>
        /// The example prints this right after constructing the proxy.
        /// </summary>
        Guid UserId { get; }
        /// <summary>
        /// A second proxy with the same contract; the example sends its update and delete through
        /// it.
        /// </summary>
        ICrmServiceProxy WebApiProxy { get; }

        #endregion

        #region Basic CRUD

        CrmEntity Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns);
        CrmEntity Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns, CrmServiceProxyCallContext callContext);
        CrmEntity Retrieve(CrmName entityName, Guid entityId, string[] columns);
        CrmEntity Retrieve(CrmName entityName, Guid entityId, string[] columns, CrmServiceProxyCallContext callContext);

        /// <summary>
        /// Returns the record's id; the example saves a new CrmEntity here and later saves one
        /// built with that id.
        /// </summary>
        Guid Save(CrmEntity entity);
        Task<Guid> SaveAsync(CrmEntity entity, CancellationToken cancellationToken);
        Guid Save(CrmEntity entity, CrmServiceProxyCallContext callContext);
        Task<Guid> SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken);

        Guid SaveNative(object entity);
        Task<Guid> SaveNativeAsync(object entity, CancellationToken cancellationToken);
        Guid SaveNative(object entity, CrmServiceProxyCallContext callContext);
        Task<Guid> SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken);

        void Delete(CrmEntityIdentifier entityIdentifier);
        Task DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken);
        void Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext);
        Task DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken);
        void Delete(CrmName entityName, Guid entityId);
        Task DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken);
        void Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext);
        Task DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken);

        /// <summary>
        /// Returns whether the record exists and hands it back through the out parameter.
        /// </summary>
        bool Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity);
        bool Exists(CrmName entityName, Guid entityId, out CrmEntity entity);

        #endregion

        #region Query

        /// <summary>
        /// The query is untyped; the example passes a CrmQueryExpression and gets an array of
        /// entities.
        /// </summary>
        CrmEntity[] Query(object query);
        /// <summary>
        /// Takes FetchXML text and returns the result as a string.
        /// </summary>
        string QueryFetch(string fetchXml);
        /// <summary>
        /// Returns one page, whose MoreRecords and PagingCookie describe the page that follows.
        /// </summary>
        CrmEntityPage QueryPaged(object query);
        /// <summary>
        /// The SimpleQuery carries its own Page, RecordsPerPage and PagingToken.
        /// </summary>
        CrmEntityPage QueryPaged(SimpleQuery query);
        object QueryNative(object query);

        #endregion

        #region Execute Request

        /// <summary>
        /// Wraps the result of an untyped request in a CrmResponse; ExecuteMultiple batches
        /// requests under CrmExecuteMultipleSettings, and ExecuteTransaction takes a batch without
        /// those settings.
        /// </summary>
        CrmResponse Execute(object request);
        CrmResponse Execute(object request, CrmServiceProxyCallContext callContext);
        CrmResponse ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings);
        CrmResponse ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext);
        CrmResponse ExecuteTransaction(IEnumerable<object> requests);
        CrmResponse ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext);
        object ExecuteNative(object request);
        object ExecuteNative(object request, CrmServiceProxyCallContext callContext);

        #endregion

        /// <summary>
        /// Unlike Save and Delete, this has no overload without a call context.
        /// </summary>
        void RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext);
        Task RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken);

        /// <summary>
        /// Groups the license, WhoAmI, aggregate and query-conversion operations.
        /// </summary>
        ICrmServiceProxyHelper Helper { get; }
    }
}
