/*
 * Runs the library end to end against the organization that CrmOrganization.Start opens. It
 * connects a service proxy using an OAuth header, then creates an account and queries it back. It
 * stores a setting and a configuration XML for that account and reads both back. Last, it updates
 * and deletes the account through the Web API proxy and checks each result directly in the
 * organization. The account id returned by the first save flows into every later step, so the
 * steps must run in this order.
 */
using System;
using System.Linq;
using System.Threading;
using CrmStandIn;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Query;
using Renlerio.MSCrm.Core.Sdk.Crm50;
using Renlerio.MSCrm.Core.Sdk.Crm50.Sys;
using Renlerio.MSCrm.Core.Sys;

namespace Example
{
    /// <summary>
    /// Runs a few of the library's operations against the stand-in CRM organization (stubs/CrmStandIn).
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Returns 0 when every step succeeds; nothing is caught, so a failing step ends the run
        /// with an unhandled exception.
        /// </summary>
        private static int Main()
        {
            // The organization is disposed when this block ends, after the last check against it.
            using (var organization = CrmOrganization.Start())
            {
                // CrmWebUrl resolves "/" against the Web API URL, which keeps the scheme, host and
                // port and drops the path.
                var identifier = new CrmIdentifier
                {
                    CrmVersion = MSCrmVersion.v90,
                    OAuthHeader = "Bearer " + organization.Token,
                    CrmServiceUrl = organization.OrganizationServiceUrl,
                    CrmWebUrl = new Uri(new Uri(organization.WebApiUrl), "/").AbsoluteUri,
                    CrmWebApiUrl = organization.WebApiUrl
                };
                ICrmServiceProxy proxy = new CrmServiceProxyImpl(identifier, null, new LookupUserMode());
                Console.WriteLine("Connected as user " + proxy.UserId);

                var account = new CrmEntity(new CrmName("account"));
                account.SetString("name", "Contoso Ltd.");
                account.SetInt("numberofemployees", 120);
                // The returned id is reused by the configuration calls and by the Web API update
                // and delete below.
                var accountId = proxy.Save(account);
                Console.WriteLine("Saved account " + accountId);

                var query = new CrmQueryExpression("account") { ColumnSet = new CrmColumnSet("name", "numberofemployees") };
                query.Criteria = new CrmFilterExpression(LogicalOperator.And);
                // Like treats % as a wildcard, so this matches every name that starts with
                // Contoso.
                query.Criteria.Conditions.Add(new CrmConditionExpression("name", CrmConditionOperator.Like, "Contoso%"));
                foreach (var found in proxy.Query(query))
                    Console.WriteLine("Queried account: " + found.GetString("name", null) + ", " + found.GetInt("numberofemployees") + " employees");

                ISettingsWorker settingsWorker = new SettingsWorkerImpl();
                var settings = new Settings();
                settings.Add(new Setting(Guid.Empty, "QuoteValidityDays", "30"));
                // affected receives a count from the commit, which the next line prints.
                settingsWorker.CommitSettings(proxy, settings, out var affected);
                Console.WriteLine("Committed " + affected + " setting(s); QuoteValidityDays = " + settingsWorker.RetrieveSetting(proxy, "QuoteValidityDays", 0));

                IConfigurationWorker configurationWorker = new ConfigurationWorkerImpl();
                // Holds two lineitem elements, which Configuration.GetLineItemCount would count as
                // 2.
                var configuration = "<mpcconfiguration><lineitem id=\"1\"/><lineitem id=\"2\"/></mpcconfiguration>";
                configurationWorker.SaveConfiguration(proxy, new CrmName("account"), accountId, configuration);
                var header = configurationWorker.GetConfigurationHeader(proxy, new CrmName("account"), accountId);
                Console.WriteLine("Configuration read back: " + configurationWorker.GetConfiguration(proxy, new CrmName("account"), accountId));
                Console.WriteLine("Configuration header: revision " + header.RevisionNumber + ", " + header.ConfigCount + " line items, " + header.ChunkCount + " chunk(s)");

                // A second proxy of the same contract; the update and delete below go through it.
                var webApi = proxy.WebApiProxy;
                // Built with the saved id so that it refers to the existing account.
                var update = new CrmEntity(new CrmName("account"), accountId);
                update.SetString("name", "Contoso Pharmaceuticals");
                // Wait blocks until the task ends, and a failure surfaces as an
                // AggregateException.
                webApi.SaveAsync(update, CancellationToken.None).Wait();
                // Reads the record straight from the organization, bypassing both proxies, to show
                // what the Web API save stored.
                Console.WriteLine("Web API update; the organization now holds: " + organization.Get("account", accountId)["name"]);
                webApi.DeleteAsync(new CrmName("account"), accountId, CancellationToken.None).Wait();
                Console.WriteLine("Web API delete; accounts left: " + organization.All("account").Count());
            }
            return 0;
        }
    }
}
