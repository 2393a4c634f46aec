/*
 * Runs the Web API proxy against the shared organization fixture. Each test saves, deletes or
 * prices records through an ICrmServiceProxy, then reads the organization's store directly to
 * check the result. The constructor connects with a bearer token, and connect builds proxies with
 * any other auth strategy. HTTP failures come back as HttpRequestException messages that begin
 * with the status code. Tests that change the static consistency model or the organization's token
 * put them back in finally blocks, because every test in the collection shares the fixture and
 * those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Sdk.Crm50.WebApi;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// WebApiServiceProxyImpl over WebApiClient, the execution plans and the auth strategies.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class WebApiProxyTests
    {
        private static readonly CrmName _account = new CrmName("account");
        private readonly StandIn _standIn;
        private readonly ICrmServiceProxy _proxy;

        public WebApiProxyTests(StandIn standIn)
        {
            _standIn = standIn;
            // The header is built from the token as it is at construction time, so the token test
            // below has to reapply it after the organization's token changes.
            _proxy = connect(new BearerTokenAuthStrategy("Bearer " + standIn.Organization.Token));
        }

        /// <summary>
        /// The client options are derived from the same identifier the proxy gets, and the
        /// organization's user id is passed as the caller.
        /// </summary>
        private ICrmServiceProxy connect(IAuthenticationStrategy strategy)
        {
            var identifier = _standIn.NewIdentifier();
            return new WebApiServiceProxyImpl(identifier, WebApiServiceProxyImpl.GetXrmClientOptions(identifier), strategy, _standIn.Organization.UserId);
        }

        private static CrmEntity newAccount(string name)
        {
            var account = new CrmEntity(_account);
            account.SetString("name", name);
            return account;
        }

        private Entity stored(Guid id) => _standIn.Organization.Get("account", id);

        /// <summary>
        /// Returns only the exception message, which callers check by its leading status code, for
        /// example "404".
        /// </summary>
        private static async Task<string> failure(Func<Task> action) => (await Assert.ThrowsAsync<HttpRequestException>(action)).Message;

        [Fact]
        public async Task SaveAsyncCreatesAndUpdates()
        {
            var account = newAccount("Web API");
            account.SetInt("numberofemployees", 7);
            account.SetOwner("ownerid", new CrmEntityIdentifier(CrmName.systemuser, _standIn.Organization.UserId));
            // A create writes the new id back into account.Id, which the next assertion relies on.
            var id = await _proxy.SaveAsync(account, CancellationToken.None);

            Assert.Equal(id, account.Id);
            Assert.Equal(7, stored(id)["numberofemployees"]);
            account.SetString("name", "Web API updated");
            await _proxy.SaveAsync(account, CancellationToken.None);
            Assert.Equal("Web API updated", stored(id)["name"]);

            var count = _standIn.Organization.All("account").Count;
            // The random id makes this an update of a record that does not exist. Under the
            // Eventual model, which the strong test restores, this gives 404, and the unchanged
            // count shows nothing was upserted.
            var missing = new CrmEntity(_account, Guid.NewGuid());
            missing.SetString("name", "Missing");
            Assert.StartsWith("404", await failure(() => _proxy.SaveAsync(missing, CancellationToken.None)));
            Assert.Equal(count, _standIn.Organization.All("account").Count);

            // A CrmEntity made by ToCrmEntity from a native Entity is rejected with
            // ArgumentException.
            var readOnly = new Entity("account", id).ToCrmEntity();
            await Assert.ThrowsAsync<ArgumentException>(() => _proxy.SaveAsync(readOnly, CancellationToken.None));
        }

        [Fact]
        public async Task SaveAsyncDeepInsertsRelatedRecords()
        {
            var line = new CrmEntity(new CrmName("quotedetail"));
            line.SetString("productdescription", "Deep insert");
            var quote = new CrmEntity(new CrmName("quote"));
            quote.SetString("name", "Quote");
            // The line travels with its quote under the "quote_details" navigation name, so a
            // single save creates both records and sets the line's quoteid to the new quote.
            quote.RelatedEntites.Add(new CrmRelatedEntitySet(new CrmName("quotedetail"), "quote_details", new List<CrmEntity> { line }));
            var id = await _proxy.SaveAsync(quote, CancellationToken.None);

            var detail = _standIn.Organization.All("quotedetail").Single(d => d.GetAttributeValue<string>("productdescription") == "Deep insert");
            Assert.Equal(id, ((EntityReference)detail["quoteid"]).Id);
        }

        [Fact]
        public async Task StrongConsistencyUpsertsAndDeletesAFailedCreate()
        {
            // This is a static setting, so it is reset in finally to keep the other tests in the
            // collection on Eventual.
            MSCrmSettings.ApiSettings.ConsistencyModel = ConsistencyModel.Strong;
            try
            {
                var id = await _proxy.SaveAsync(newAccount("Strong"), CancellationToken.None);
                Assert.Equal("Strong", stored(id)["name"]);

                var failing = newAccount("Strong failing");
                // A lookup to a contact that does not exist makes the save fail with 404. The
                // entity then stays new and no account with its name remains, so the record
                // created first has been removed again.
                failing.SetLookup("primarycontactid", new CrmEntityIdentifier(new CrmName("contact"), Guid.NewGuid()));
                Assert.StartsWith("404", await failure(() => _proxy.SaveAsync(failing, CancellationToken.None)));
                Assert.True(failing.IsNew);
                Assert.DoesNotContain(_standIn.Organization.All("account"), a => a.GetAttributeValue<string>("name") == "Strong failing");
            }
            finally
            {
                MSCrmSettings.ApiSettings.ConsistencyModel = ConsistencyModel.Eventual;
            }
        }

        [Fact]
        public async Task SaveNativeAsyncWritesTheNewIdBack()
        {
            // The Money and OptionSetValue attributes are stored as numbers, so they are read back
            // through Convert. The null fax checks that a null attribute does not stop the create.
            var entity = new Entity("account") { ["name"] = "Native Web API", ["revenue"] = new Money(10m), ["industrycode"] = new OptionSetValue(3), ["fax"] = null };
            var contact = new Entity("contact") { ["lastname"] = "Native related" };
            // Related contacts ride on the contact_customer_accounts relationship, and the child's
            // accountid must point to the new account.
            entity.RelatedEntities[new Relationship("contact_customer_accounts")] = new EntityCollection(new List<Entity> { contact }) { EntityName = "contact" };
            var id = await _proxy.SaveNativeAsync(entity, CancellationToken.None);

            Assert.Equal(id, entity.Id);
            Assert.Equal(10m, Convert.ToDecimal(stored(id)["revenue"]));
            Assert.Equal(3, Convert.ToInt32(stored(id)["industrycode"]));
            var child = _standIn.Organization.All("contact").Single(c => c.GetAttributeValue<string>("lastname") == "Native related");
            Assert.Equal(id, ((EntityReference)child["accountid"]).Id);
        }

        [Fact]
        public async Task DeleteAsyncRemovesRecords()
        {
            var ids = new List<Guid>();
            for (var i = 0; i < 4; i++)
                ids.Add(await _proxy.SaveAsync(newAccount("Delete " + i), CancellationToken.None));

            // Each of the four DeleteAsync overloads removes one of the four records, two of them
            // with a null or an empty call context.
            await _proxy.DeleteAsync(_account, ids[0], CancellationToken.None);
            await _proxy.DeleteAsync(new CrmEntityIdentifier(_account, ids[1]), CancellationToken.None);
            await _proxy.DeleteAsync(_account, ids[2], null, CancellationToken.None);
            await _proxy.DeleteAsync(new CrmEntityIdentifier(_account, ids[3]), new CrmServiceProxyCallContext(), CancellationToken.None);

            Assert.All(ids, id => Assert.Null(stored(id)));
            // Deleting a record that is already gone reports 404.
            Assert.StartsWith("404", await failure(() => _proxy.DeleteAsync(_account, ids[0], CancellationToken.None)));
        }

        [Fact]
        public async Task RecalculatePriceAsyncTotalsTheLines()
        {
            // Two lines of 10 and 32.5 must recalculate to a totalamount of 42.5.
            var quoteId = _standIn.Organization.Add(new Entity("quote") { ["name"] = "Priced" });
            foreach (var amount in new[] { 10m, 32.5m })
                _standIn.Organization.Add(new Entity("quotedetail") { ["quoteid"] = new EntityReference("quote", quoteId), ["extendedamount"] = new Money(amount) });

            await _proxy.RecalculatePriceAsync(new CrmEntity(new CrmName("quote"), quoteId), null, CancellationToken.None);
            Assert.Equal(42.5m, ((Money)_standIn.Organization.Get("quote", quoteId)["totalamount"]).Value);

            Assert.StartsWith("404", await failure(() => _proxy.RecalculatePriceAsync(new CrmEntity(new CrmName("quote"), Guid.NewGuid()), null, CancellationToken.None)));
        }

        [Fact]
        public async Task RequestsCarryTheCallerAndTheCurrentToken()
        {
            // SetCallerId makes later requests act as this user, as shown by createdby, and
            // RestoreCallerId returns to the organization user.
            var otherUser = _standIn.Organization.Add(new Entity("systemuser") { ["fullname"] = "Web API user" });
            var impersonator = (ICrmServiceProxyCallerImpersonator)_proxy;
            impersonator.SetCallerId(otherUser);
            var asOther = await _proxy.SaveAsync(newAccount("As other"), CancellationToken.None);
            impersonator.RestoreCallerId();
            var asSelf = await _proxy.SaveAsync(newAccount("As self"), CancellationToken.None);
            Assert.Equal(otherUser, ((EntityReference)stored(asOther)["createdby"]).Id);
            Assert.Equal(_standIn.Organization.UserId, ((EntityReference)stored(asSelf)["createdby"]).Id);
            // A second restore, with no impersonation active, throws. Retrieve and Helper also
            // throw on this proxy.
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());
            Assert.Throws<InvalidOperationException>(() => _proxy.Retrieve(_account, asSelf, null));
            Assert.Throws<InvalidOperationException>(() => _proxy.Helper);

            var token = _standIn.Organization.Token;
            try
            {
                // Replacing the organization's token makes the proxy's old header stale (401).
                // ApplyOAuthHeaderToken updates the same proxy without reconnecting it.
                _standIn.Organization.Token = Guid.NewGuid().ToString("N");
                Assert.StartsWith("401", await failure(() => _proxy.SaveAsync(newAccount("Stale token"), CancellationToken.None)));
                impersonator.ApplyOAuthHeaderToken("Bearer " + _standIn.Organization.Token);
                await _proxy.SaveAsync(newAccount("Renewed token"), CancellationToken.None);

                var windows = connect(new WindowsAuthStrategy(new NetworkCredential("user", "password")));
                Assert.NotEqual(Guid.Empty, await windows.SaveAsync(newAccount("Windows"), CancellationToken.None));
            }
            finally
            {
                // Restoring the token keeps the constructor-built proxies of later tests valid.
                _standIn.Organization.Token = token;
            }
        }

        [Fact]
        public async Task RetriesAndUnexpectedAnswersFailThePlan()
        {
            // With the fixture's ApiSettings.RetryLimit of 2, two forced 503 answers are absorbed
            // and the save still succeeds. Three 503 answers exhaust the retries, and the last
            // status is surfaced.
            _standIn.Organization.FailNext(2, HttpStatusCode.ServiceUnavailable);
            var retried = await _proxy.SaveAsync(newAccount("Retried"), CancellationToken.None);
            Assert.NotNull(stored(retried));

            _standIn.Organization.FailNext(3, HttpStatusCode.ServiceUnavailable);
            Assert.StartsWith("503", await failure(() => _proxy.SaveAsync(newAccount("Given up"), CancellationToken.None)));

            // A forced 204 answer makes the create fail with an InvalidOperationException that
            // names the OData-EntityId header.
            _standIn.Organization.FailNext(1, HttpStatusCode.NoContent);
            var noEntityId = await Assert.ThrowsAsync<InvalidOperationException>(() => _proxy.SaveAsync(newAccount("No id"), CancellationToken.None));
            Assert.Contains("OData-EntityId", noEntityId.Message);
        }
    }
}
