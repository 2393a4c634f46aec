using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MSCrm.Core.Exceptions;
using Renlerio.MSCrm.Core.Query;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// CrmServiceProxyImpl (with Conv and ExtensionMethods) against the stand-in organization.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class SdkProxyTests
    {
        private static readonly CrmName _account = new CrmName("account");
        private readonly StandIn _standIn;
        private readonly ICrmServiceProxy _proxy;

        public SdkProxyTests(StandIn standIn)
        {
            _standIn = standIn;
            _proxy = standIn.Connect();
        }

        private CrmEntity newAccount(string name)
        {
            var account = new CrmEntity(_account);
            account.SetString("name", name);
            return account;
        }

        [Fact]
        public void ConnectsAsTheGivenOrTheLookedUpUser()
        {
            var userId = Guid.NewGuid();
            // ExplicitUserMode takes the given id as it is, even one the organization does not
            // hold. LookupUserMode asks the organization for the user.
            ICrmServiceProxy explicitUser = new CrmServiceProxyImpl(_standIn.NewIdentifier(), null, new ExplicitUserMode(userId));
            ICrmServiceProxy lookedUp = new CrmServiceProxyImpl(_standIn.NewIdentifier(), null, new LookupUserMode());
            Assert.Equal(userId, explicitUser.UserId);
            Assert.Equal(_standIn.Organization.UserId, lookedUp.UserId);

            ((IDisposable)lookedUp).Dispose();
            // ThrowsAny because a derived ObjectDisposedException also counts.
            Assert.ThrowsAny<ObjectDisposedException>(() => lookedUp.Retrieve(_account, Guid.NewGuid(), null));
        }

        [Fact]
        public void SaveCreatesThenUpdates()
        {
            var account = newAccount("Save");
            account.SetInt("numberofemployees", 5);
            // Save writes the new id into the entity, so the next Save on it updates instead of
            // creating.
            var id = _proxy.Save(account);

            Assert.Equal(id, account.Id);
            account.SetString("name", "Saved");
            Assert.Equal(id, _proxy.Save(account));
            var stored = _standIn.Organization.Get("account", id);
            Assert.Equal("Saved", stored["name"]);
            // The update sent only the changed name, and the earlier employee count is kept.
            Assert.Equal(5, stored["numberofemployees"]);
            Assert.Equal(_standIn.Organization.UserId, ((EntityReference)stored["createdby"]).Id);

            var asyncId = _proxy.SaveAsync(newAccount("SaveAsync"), CancellationToken.None).Result;
            Assert.Equal("SaveAsync", _standIn.Organization.Get("account", asyncId)["name"]);
        }

        [Fact]
        public void SaveUnderWriteTransactionRollsBackAFailedUpdate()
        {
            // This setting is static and seen by every test in the collection. The finally block
            // puts back IndependentWriteRead so later tests do not run inside transactions.
            MSCrmSettings.SdkSettings.ConsistencyModel = ConsistencyModel.WriteTransaction;
            try
            {
                var account = newAccount("Transaction");
                var id = _proxy.Save(account);
                Assert.Equal("Transaction", _standIn.Organization.Get("account", id)["name"]);

                var count = _standIn.Organization.All("account").Count;
                var failing = newAccount("Rolled back");
                // This id names no stored contact, so the lookup makes the create fail.
                var missingContact = Guid.NewGuid();
                failing.SetLookup("primarycontactid", new CrmEntityIdentifier(new CrmName("contact"), missingContact));
                var saving = _proxy.SaveAsync(failing, CancellationToken.None);
                // The wait is bounded. The failure arrives as an AggregateException whose inner
                // exception is the CrmException.
                var error = Assert.IsType<CrmException>(Assert.Throws<AggregateException>(() => saving.Wait(TimeSpan.FromSeconds(30))).InnerException);
                Assert.Contains("contact With Id = " + missingContact, error.Message);
                // A failed save leaves the entity new, with no id written back, so it can be
                // corrected and saved again below.
                Assert.True(failing.IsNew);
                // No account row may survive the rolled-back create.
                Assert.Equal(count, _standIn.Organization.All("account").Count);

                var contactId = _standIn.Organization.Add(new Entity("contact") { ["lastname"] = "Corrected" });
                failing.SetLookup("primarycontactid", new CrmEntityIdentifier(new CrmName("contact"), contactId));
                Assert.Equal(contactId, ((EntityReference)_standIn.Organization.Get("account", _proxy.Save(failing))["primarycontactid"]).Id);

                var native = new Entity("account") { ["primarycontactid"] = new EntityReference("contact", missingContact) };
                var savingNative = _proxy.SaveNativeAsync(native, CancellationToken.None);
                Assert.IsType<CrmException>(Assert.Throws<AggregateException>(() => savingNative.Wait(TimeSpan.FromSeconds(30))).InnerException);
                // A failed native save leaves the SDK entity's Id empty.
                Assert.Equal(Guid.Empty, native.Id);
            }
            finally
            {
                MSCrmSettings.SdkSettings.ConsistencyModel = ConsistencyModel.IndependentWriteRead;
            }
        }

        [Fact]
        public void SaveCreatesRelatedRecordsAndRefusesReadOnlyEntities()
        {
            var contact = new CrmEntity(new CrmName("contact"));
            contact.SetString("lastname", "Related");
            var account = newAccount("Parent");
            // The related contact is created with the account and linked through the named
            // relationship.
            account.RelatedEntites.Add(new CrmRelatedEntitySet(new CrmName("contact"), "contact_customer_accounts", new List<CrmEntity> { contact }));
            var id = _proxy.Save(account);

            var child = _standIn.Organization.All("contact").Single(c => (string)c["lastname"] == "Related");
            Assert.Equal(id, ((EntityReference)child["accountid"]).Id);

            var readOnly = _proxy.Retrieve(_account, id, null);
            // Retrieve gives a read-only entity, and Save refuses it.
            Assert.Throws<ArgumentException>(() => _proxy.Save(readOnly));
        }

        [Fact]
        public void SaveNativeWritesTheNewIdBack()
        {
            var entity = new Entity("account") { ["name"] = "Native" };
            // SaveNative writes the new id into the SDK entity.
            var id = _proxy.SaveNative(entity);
            Assert.Equal(id, entity.Id);
            entity["name"] = "Native updated";
            _proxy.SaveNativeAsync(entity, CancellationToken.None).Wait();
            Assert.Equal("Native updated", _standIn.Organization.Get("account", id)["name"]);
        }

        [Fact]
        public void RetrieveReadsRecordsAndGivesNullForMissingOnes()
        {
            var id = _proxy.Save(newAccount("Retrieve"));

            Assert.Equal("Retrieve", _proxy.Retrieve(new CrmEntityIdentifier(_account, id), new[] { "name" }).GetString("name", null));
            Assert.Equal("Retrieve", _proxy.Retrieve(_account, id, null).GetString("name", null));
            Assert.NotNull(_proxy.Retrieve(_account, id, new[] { "name" }, new CrmServiceProxyCallContext()));
            var columns = _proxy.Retrieve(new CrmEntityIdentifier(_account, id), new[] { "name" }, null).EnumProperties().Select(p => p.Name);
            // The column list limits the properties returned.
            Assert.DoesNotContain("createdon", columns);
            // A missing record gives null rather than an exception.
            Assert.Null(_proxy.Retrieve(_account, Guid.NewGuid(), null));
        }

        [Fact]
        public void DeleteRemovesRecords()
        {
            // Eight records, one for each Delete overload below.
            var ids = Enumerable.Range(0, 8).Select(i => _proxy.Save(newAccount("Delete " + i))).ToArray();
            var context = new CrmServiceProxyCallContext();

            _proxy.Delete(_account, ids[0]);
            _proxy.Delete(new CrmEntityIdentifier(_account, ids[1]));
            _proxy.DeleteAsync(_account, ids[2], CancellationToken.None).Wait();
            _proxy.DeleteAsync(new CrmEntityIdentifier(_account, ids[3]), CancellationToken.None).Wait();
            _proxy.Delete(_account, ids[4], context);
            _proxy.Delete(new CrmEntityIdentifier(_account, ids[5]), context);
            _proxy.DeleteAsync(_account, ids[6], context, CancellationToken.None).Wait();
            _proxy.DeleteAsync(new CrmEntityIdentifier(_account, ids[7]), context, CancellationToken.None).Wait();

            Assert.All(ids, id => Assert.Null(_standIn.Organization.Get("account", id)));
            // Deleting a record that is already gone raises CrmException.
            Assert.Throws<CrmException>(() => _proxy.Delete(_account, ids[0]));
        }

        [Fact]
        public void QueriesOfEveryKindFindTheRecords()
        {
            var tag = Guid.NewGuid().ToString("N");
            // Created out of order so the result order can only come from the query's sort.
            foreach (var n in new[] { 3, 1, 2 })
            {
                var account = newAccount(tag + " " + n);
                account.SetInt("numberofemployees", n);
                var id = _proxy.Save(account);
                foreach (var c in new[] { "a", "b" })
                    _standIn.Organization.Add(new Entity("contact") { ["lastname"] = c, ["parentcustomerid"] = new EntityReference("account", id) });
            }

            var expression = new CrmQueryExpression("account") { ColumnSet = new CrmColumnSet("name", "numberofemployees") };
            // Name like tag AND (employees = 1 OR employees > 2) matches the accounts with 3 and 1
            // and leaves out 2.
            expression.Criteria = new CrmFilterExpression(LogicalOperator.And);
            expression.Criteria.Conditions.Add(new CrmConditionExpression("name", CrmConditionOperator.Like, tag + "%"));
            var either = new CrmFilterExpression(LogicalOperator.Or);
            either.Conditions.Add(new CrmConditionExpression("numberofemployees", CrmConditionOperator.Equal, 1));
            either.Conditions.Add(new CrmConditionExpression("numberofemployees", CrmConditionOperator.GreaterThan, 2));
            expression.Criteria.Filters.Add(either);
            expression.Orders.Add(new CrmOrderExpression("numberofemployees", OrderType.Descending));
            expression.LinkEntities = new[]
            {
                new CrmLinkEntity("account", "contact", "accountid", "parentcustomerid", CrmJoinOperator.Inner) { EntityAlias = "c", Columns = new CrmColumnSet("lastname") }
            };
            var found = _proxy.Query(expression);
            // The inner join gives one row per contact, two per matching account: 3, 3, 1, 1 in
            // descending order.
            Assert.Equal(new[] { 3, 3, 1, 1 }, found.Select(e => e.GetInt("numberofemployees").Value));
            // Columns of the linked entity come back under the alias prefix "c.".
            Assert.Equal(new[] { "a", "b" }, found.Take(2).Select(e => e.GetString("c.lastname", null)).OrderBy(n => n));
            // The link is dropped so paging counts accounts rather than joined account-contact
            // rows.
            expression.LinkEntities = new CrmLinkEntity[0];

            var byAttribute = new CrmQueryByAttribute("account");
            byAttribute.AddAttributeValue("name", tag + " 2");
            Assert.Single(_proxy.Query(byAttribute));

            var fetch = $"<fetch><entity name='account'><attribute name='name'/><filter><condition attribute='name' operator='like' value='{tag}%'/></filter></entity></fetch>";
            // The fetch has no employee filter, so all three tagged accounts match.
            Assert.Equal(3, _proxy.Query(fetch).Length);

            var native = new QueryExpression("account") { ColumnSet = new ColumnSet("name") };
            native.Criteria.AddCondition("name", ConditionOperator.Equal, tag + " 1");
            Assert.Single(_proxy.Query(native));
            Assert.Single(((EntityCollection)_proxy.QueryNative(native)).Entities);

            // Page size 1 over the two matches, 3 then 1: page 1 holds 3 and reports more records.
            // Page 2, given the cookie, holds 1 and is the last.
            expression.PageInfo = new CrmPagingInfo { Count = 1, PageNumber = 1 };
            var page = _proxy.QueryPaged(expression);
            Assert.Equal(3, page.Entities.Single().GetInt("numberofemployees"));
            Assert.True(page.MoreRecords);
            Assert.NotNull(page.PagingCookie);
            expression.PageInfo = new CrmPagingInfo { Count = 1, PageNumber = 2, PagingCookie = page.PagingCookie };
            var last = _proxy.QueryPaged(expression);
            Assert.Equal(1, last.Entities.Single().GetInt("numberofemployees"));
            Assert.False(last.MoreRecords);

            Assert.Throws<CrmException>(() => _proxy.Query("<fetch><entity name='account'><filter><condition attribute='name' operator='unknown' value='x'/></filter></entity></fetch>"));
        }

        [Fact]
        public void ExecuteRunsRequestsAndWritesNewIdsBack()
        {
            var target = newAccount("Execute");
            var create = new CrmRequest("Create");
            create.Set("Target", target);
            Assert.Equal("Create", _proxy.Execute(create).ResponseName);
            // Executing Create writes the new id back into the CrmEntity target.
            Assert.False(target.IsNew);

            target.SetString("name", "Executed");
            var update = new CrmRequest("Update");
            update.Set("Target", target);
            _proxy.Execute(update);
            Assert.Equal("Executed", _standIn.Organization.Get("account", target.Id)["name"]);

            var retrieve = new CrmRequest("Retrieve");
            // Target is passed as a property with an explicit XrmEntityReference kind, and
            // ColumnSet as a native SDK value.
            retrieve.Set("Target", CrmProperty.FromSource("Target", new CrmEntityIdentifier(_account, target.Id), CrmPropType.XrmEntityReference, typeof(EntityReference)));
            retrieve.Set("ColumnSet", new ColumnSet("name"));
            Assert.Equal("Executed", _proxy.Execute(retrieve).Get<Entity>("Entity")["name"]);

            var delete = new CrmRequest("Delete");
            delete.Set("Target", target);
            _proxy.Execute(delete);
            Assert.Null(_standIn.Organization.Get("account", target.Id));

            var native = new Entity("account") { ["name"] = "Native request" };
            _proxy.Execute(new CreateRequest { Target = native });
            Assert.NotNull(_standIn.Organization.Get("account", native.Id));
            var nativeToo = new Entity("account") { ["name"] = "ExecuteNative" };
            var response = (CreateResponse)_proxy.ExecuteNative(new CreateRequest { Target = nativeToo });
            Assert.Equal(response.id, nativeToo.Id);

            // An unknown message name surfaces as CrmException.
            Assert.Throws<CrmException>(() => _proxy.Execute(new OrganizationRequest("NoSuchMessage")));
        }

        [Fact]
        public void ExecuteMultipleAndTransactionWriteNewIdsBack()
        {
            var first = newAccount("Multiple 1");
            var second = newAccount("Multiple 2");
            // The Select is lazy and only runs when ExecuteMultiple enumerates it. The new ids
            // must still reach first and second.
            var requests = new[] { first, second }.Select(e => { var r = new CrmRequest("Create"); r.Set("Target", e); return r; });
            _proxy.ExecuteMultiple(requests, new CrmExecuteMultipleSettings { ReturnResponses = true });
            Assert.NotNull(_standIn.Organization.Get("account", first.Id));
            Assert.NotNull(_standIn.Organization.Get("account", second.Id));

            var native = new Entity("account") { ["name"] = "Multiple native" };
            var missing = new DeleteRequest { Target = new EntityReference("account", Guid.NewGuid()) };
            // ContinueOnError lets the create run after the delete fails. The delete's fault is
            // kept in the response for index 0.
            var result = _proxy.ExecuteMultiple(new object[] { missing, new CreateRequest { Target = native } }, new CrmExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true });
            Assert.NotNull(_standIn.Organization.Get("account", native.Id));
            Assert.NotNull(result.Get<List<CrmExecuteMultipleResponseItem>>("Responses").Single(i => i.RequestIndex == 0).Fault);

            var inTransaction = newAccount("Transaction 1");
            var create = new CrmRequest("Create");
            create.Set("Target", inTransaction);
            _proxy.ExecuteTransaction(new[] { create });
            Assert.NotNull(_standIn.Organization.Get("account", inTransaction.Id));

            var count = _standIn.Organization.All("account").Count;
            var rolledBack = new Entity("account") { ["name"] = "Rolled back" };
            // The second request fails, so the first create is rolled back and the account count
            // is unchanged.
            Assert.Throws<CrmException>(() => _proxy.ExecuteTransaction(new object[] { new CreateRequest { Target = rolledBack }, missing }));
            Assert.Equal(count, _standIn.Organization.All("account").Count);
        }

        [Fact]
        public void ImpersonationAndTokensFollowTheCaller()
        {
            var otherUser = _standIn.Organization.Add(new Entity("systemuser") { ["fullname"] = "Other user" });
            var impersonator = (ICrmServiceProxyCallerImpersonator)_proxy;
            // Restoring before any SetCallerId is refused, and Guid.Empty is not taken as a
            // caller.
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());
            Assert.Throws<ArgumentException>(() => impersonator.SetCallerId(Guid.Empty));

            impersonator.SetCallerId(otherUser);
            var asOther = _proxy.Save(newAccount("Impersonated"));
            impersonator.RestoreCallerId();
            var asSelf = _proxy.Save(newAccount("Not impersonated"));
            // createdby shows which caller each save ran as.
            Assert.Equal(otherUser, ((EntityReference)_standIn.Organization.Get("account", asOther)["createdby"]).Id);
            Assert.Equal(_standIn.Organization.UserId, ((EntityReference)_standIn.Organization.Get("account", asSelf)["createdby"]).Id);

            var token = _standIn.Organization.Token;
            try
            {
                // After the organization's token changes, the proxy's old token is refused until a
                // new bearer header is applied. The finally block restores the token for the other
                // tests.
                _standIn.Organization.Token = Guid.NewGuid().ToString("N");
                Assert.Throws<CrmException>(() => _proxy.Retrieve(_account, asSelf, null));
                impersonator.ApplyOAuthHeaderToken("Bearer " + _standIn.Organization.Token);
                Assert.NotNull(_proxy.Retrieve(_account, asSelf, null));
            }
            finally
            {
                _standIn.Organization.Token = token;
            }

            Assert.IsType<WebApiServiceProxyImpl>(_proxy.WebApiProxy);
        }
    }
}
