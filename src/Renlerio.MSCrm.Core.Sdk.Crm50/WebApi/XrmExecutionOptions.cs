/*
 * Base class for request descriptions: subclasses supply the HTTP method and relative address, and
 * may name a user to impersonate. The helpers build collection and single-record addresses from
 * entity names.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using MPC.Common.Network.WebClients;

    public abstract class XrmExecutionOptions
    {
        public Guid? ImpersonatedUser { get; set; }

        protected internal abstract HttpMethod Method { get; }

        protected internal abstract FluentUri Uri { get; }

        protected static FluentUri CreateCollectionUri(CrmEntity entity)
            => new FluentUri(entity.Name.PluralValue);

        /// <summary>
        /// For example, plural name "accounts" with an Id gives "accounts(&lt;Id&gt;)", the OData
        /// form for a single record.
        /// </summary>
        protected static FluentUri CreateReferenceUri(CrmEntity entity)
            => new FluentUri($"{entity.Name.PluralValue}({entity.Id})");

        protected static FluentUri CreateReferenceUri(CrmEntityIdentifier entityReference)
            => new FluentUri($"{entityReference.LogicalName.PluralValue}({entityReference.Id})");
    }
}
