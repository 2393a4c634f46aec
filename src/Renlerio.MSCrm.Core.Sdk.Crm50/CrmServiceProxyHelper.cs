/*
 * Wraps a CRM service proxy to answer higher-level questions: license headroom; the identity,
 * roles, teams and settings of a system user; a single aggregate value from FetchXML; and a native
 * QueryExpression built from a SimpleQuery. Every server call goes through the Proxy inherited
 * from the base class, using SDK requests such as RetrieveLicenseInfo, RetrieveTeamsSystemUser and
 * FetchXmlToQueryExpression. User settings resolve the CRM time zone code to a TimeZoneInfo by
 * matching standard names against a per-instance snapshot of system zones, with a table of name
 * aliases as fallback. Query building starts from the server's translation of the FetchXML source,
 * then adds paging, a recursively built filter tree and sort orders, routing "alias.attribute"
 * names to the matching link entity. Date-only operators become half-open day ranges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.Common;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Sdk.Crm50.Properties;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.Query;
using IntegrationQuery = Renlerio.MPC.Common.Integration.Query;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    /// <summary>
    /// All data access is delegated to the Proxy supplied to the base constructor; the only state
    /// this class adds is the time-zone snapshot.
    /// </summary>
    public class CrmServiceProxyHelper : CrmServiceProxyHelperBase
    {
        /// <summary>
        /// Captured once per instance when the helper is created, so zones added or changed on the
        /// machine later are not seen. getTimeZone searches this list by StandardName, not by Id.
        /// </summary>
        private readonly ReadOnlyCollection<System.TimeZoneInfo> _systemTimeZones = TimeZoneInfo.GetSystemTimeZones();

        /// <summary>
        /// Internal, so only code in this assembly can wrap a proxy in this helper.
        /// </summary>
        internal CrmServiceProxyHelper(ICrmServiceProxy proxy) : base(proxy)
        {
        }

        /// <summary>
        /// Returns Unlimited in V60 mode without contacting CRM. Otherwise it first counts users in
        /// the configurator role, then asks CRM for granted and available license counts, and
        /// combines the three into a LicenseInfo. A failure in either step is logged and yields
        /// Unlicensed rather than an exception.
        /// </summary>
        public override LicenseInfo GetLicense()
        {
            LicenseInfo licInfo;

            if (IntegratorMode.V60 == MSCrmSettings.Mode)
            {
                licInfo = LicenseInfo.Unlimited;
            }
            else
            {
                int renlerioUserCount;
                try
                {
                    // The user count is fetched first; if it fails, the method returns before any
                    // license request is sent.
                    renlerioUserCount = GetRenlerioUserCount();
                }
                catch (Exception x)
                {
                    Log.WriteException(x, "Unable to retrieve the Renlerio user count.");
                    return LicenseInfo.Unlicensed;
                }

                try
                {
                    RetrieveLicenseInfoRequest crmRequest = new RetrieveLicenseInfoRequest();
                    RetrieveLicenseInfoResponse response = (RetrieveLicenseInfoResponse)this.Proxy.ExecuteNative(crmRequest);

                    // Diagnostic level 1; the message is built inside a lambda, so it is only
                    // assembled if the logger invokes it.
                    Renlerio.Common.Utility.Log.WriteDiagIf(1, () => "License check:\r\nGranted:    " + response.GrantedLicenseCount + "\r\nAvailable:  " + response.AvailableCount + "\r\nRenlerio: " + renlerioUserCount);

                    // Argument order is granted count, configurator-user count, then available
                    // count.
                    licInfo = new LicenseInfo(response.GrantedLicenseCount, renlerioUserCount, response.AvailableCount);
                }
                catch (Exception x)
                {
                    Log.WriteException(x, "Unable to retrieve CRM license information.");
                    licInfo = LicenseInfo.Unlicensed;
                }
            }

            return licInfo;
        }

        /// <summary>
        /// Identifies the proxy's own user by passing Proxy.UserId on to another overload with the
        /// same flags.
        /// </summary>
        public override CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default)
        {
            return WhoAmI(this.Proxy.UserId, flags);
        }
        /// <summary>
        /// Resolves a login name to a systemuser id by an exact match on domainname, then defers to
        /// the Guid overload. Only the id column is fetched here. If several users share the name,
        /// the first returned wins. No match, or a null result, gives CrmWhoAmI.Unspecified.
        /// </summary>
        public override CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default)
        {
            CrmWhoAmI whoAmI = CrmWhoAmI.Unspecified;

            QueryByAttribute query = new QueryByAttribute(CrmName.systemuser);
            query.ColumnSet = new ColumnSet("systemuserid");
            query.AddAttributeValue("domainname", userName);

            var results = (EntityCollection)this.Proxy.QueryNative(query);
            if (results != null && results.Entities.Count > 0)
                whoAmI = WhoAmI(results.Entities[0].Id, flags);

            return whoAmI;
        }
        public override CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.Default)
        {
            // IncludeAllUserInfo widens the column set by siteid, territoryid and domainname;
            // without it, those three columns are not requested from CRM.
            var columns = ((flags & CrmWhoAmIFlags.IncludeAllUserInfo) == CrmWhoAmIFlags.IncludeAllUserInfo) ? new string[] { "systemuserid", "accessmode", "organizationid", "businessunitid", "isdisabled", "siteid", "territoryid", "domainname", "fullname" } : new string[] { "systemuserid", "accessmode", "organizationid", "businessunitid", "isdisabled", "fullname" };

            CrmEntity user = this.Proxy.Retrieve(CrmName.systemuser, systemuserid, columns);
            // A null retrieve result short-circuits to Unspecified before any .Value access below.
            if (user == null) return CrmWhoAmI.Unspecified;

            // accessmode, organizationid and isdisabled are read with .Value, so this relies on
            // them being present on the record. The lookups fall back to CrmEntityIdentifier.Null
            // and the strings to null.
            CrmWhoAmI whoAmI = new CrmWhoAmI(
                user.GetKey("systemuserid").Value,
                (CrmAccessMode)user.GetPicklist("accessmode", null).Value,
                user.GetGuid("organizationid", null).Value,
                user.GetLookup("businessunitid", CrmEntityIdentifier.Null),
                user.GetBoolean("isdisabled", null).Value,
                user.GetLookup("siteid", CrmEntityIdentifier.Null),
                user.GetLookup("territoryid", CrmEntityIdentifier.Null),
                user.GetString("domainname", null),
                user.GetString("fullname", null)
            );

            // Each optional part costs one extra server round trip. Each is tested with (flags &
            // X) == X, so a combined flag value only matches when all of its bits are set.
            if ((flags & CrmWhoAmIFlags.IncludeRolesInfo) == CrmWhoAmIFlags.IncludeRolesInfo)
                whoAmI.SetRoles(getUserRoles(systemuserid));

            if ((flags & CrmWhoAmIFlags.IncludeTeamsInfo) == CrmWhoAmIFlags.IncludeTeamsInfo)
                whoAmI.SetTeams(getUserTeams(systemuserid));

            if ((flags & CrmWhoAmIFlags.IncludeUserSettings) == CrmWhoAmIFlags.IncludeUserSettings)
                whoAmI.UserSettings = getUserSettings(systemuserid);

            return whoAmI;
        }

        /// <summary>
        /// Runs aggregate FetchXML and returns the first attribute of the first row as an int; an
        /// empty result gives 0.
        /// </summary>
        public override int RetrieveFirstAggregateValue(string fetchXml)
        {
            FetchExpression query = new FetchExpression(fetchXml);

            EntityCollection recordsResult = (EntityCollection)this.Proxy.QueryNative(query);

            if (recordsResult.Entities.Count == 0)
            {
                return 0;
            }

            // Take the first record in the result because the sum record i.e. count or sum is always the first
            Entity recordResult = recordsResult.Entities[0];

            // Take the keys for the attributes of first record
            var attributeKeys = recordResult.Attributes.Keys;

            // Take first key out of the keys because the sum keys always comes first i.e. name like ss_count or sum_revenue
            string key = attributeKeys.First();

            // The cast unboxes AliasedValue.Value, so the aggregate must arrive as a boxed int; a
            // count or sum returned as another numeric type would throw InvalidCastException.
            return (int)((AliasedValue)recordResult[key]).Value;
        }

        /// <summary>
        /// Builds the QueryExpression, then normalizes its top-level criteria so the returned root
        /// does not hold both direct conditions and sub-filters.
        /// </summary>
        public override object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query)
        {
            QueryExpression expression = getQueryExpressionFromSimpleQuery(query);

            var expCriteria = expression.Criteria;
            var expConditions = expCriteria?.Conditions;
            var expFilters = expCriteria?.Filters;

            // Example: a top-level Or with conditions c1, c2 and sub-filter f1 becomes And(f1,
            // Or(c1, c2)). The conditions move into a new child filter that keeps the old
            // operator, and the parent switches to And.
            if (expConditions != null && expFilters != null && expConditions.Any() && expFilters.Any())
            {
                FilterExpression newCriteria = new FilterExpression(expCriteria.FilterOperator);
                newCriteria.Conditions.AddRange(expConditions);
                expFilters.Add(newCriteria);

                // Cleared only after AddRange has copied the conditions into the new child filter.
                expConditions.Clear();
                expCriteria.FilterOperator = LogicalOperator.And;
            }

            return expression;
        }


        /// <summary>
        /// Counts members of the configurator user role by substituting the role name into a
        /// resource FetchXML template and scraping the user_count value out of the raw XML reply.
        /// Query failures are rethrown as InvalidOperationException carrying the query text; parse
        /// failures are rethrown as Exception carrying the reply.
        /// </summary>
        internal int GetRenlerioUserCount()
        {
            string query = Resources.RoleMemberCount_FetchXML.Replace("{ROLE_NAME}", "Renlerio Configurator - User");

            string fetchResult;
            try { fetchResult = this.Proxy.QueryFetch(query); }
            catch (Exception x) { throw new InvalidOperationException("Unable to perform query in CRM:\r\n" + query, x); }

            try
            {
                // The search starts at the first "<user_count" tag, compared case-insensitively.
                // If the tag is absent, IndexOf returns -1, Match rejects that start position, and
                // the outer catch reports it like any other parse failure.
                int resultBegUserCount = fetchResult.IndexOf("<user_count", System.StringComparison.InvariantCultureIgnoreCase);
                // ExplicitCapture keeps only the named USERCOUNT group. The closing tag is matched
                // case-sensitively and the value must be plain digits, e.g. ">12</user_count>"
                // yields 12.
                Regex result = new Regex(@">(?'USERCOUNT'\d+)</user_count>", RegexOptions.Singleline | RegexOptions.ExplicitCapture);
                Match match = result.Match(fetchResult, resultBegUserCount);

                if (match.Success)
                {
                    // int.Parse throws OverflowException for a digit run beyond int range, which
                    // the catch below also wraps.
                    var rv = int.Parse(match.Groups["USERCOUNT"].Value);
                    Log.WriteDiagIf(1, () => fetchResult + "\r\n\r\nResult: " + rv);
                    return rv;
                }
                else
                {
                    // Wrapped by the catch below, so callers see the outer message with this one
                    // as InnerException.
                    throw new Exception("Unexpected FetchXML result.");
                }
            }
            catch (Exception x) { throw new Exception("Error processing license result:\r\n" + fetchResult, x); }
        }


        #region Utility Methods and Classes
        /// <summary>
        /// Team ids are stored in TypedSecurableId as their string form.
        /// </summary>
        private static TypedSecurableId toSecId(SecurableTypeId typeId, Guid id, string name)
        {
            return new TypedSecurableId(typeId, id.ToString(), name);
        }

        /// <summary>
        /// Query shape: role is joined to systemuserroles on roleid, which is joined to systemuser
        /// on systemuserid with the user id as link criteria. Only roles linked to that user
        /// through systemuserroles come back.
        /// </summary>
        private IEnumerable<CrmWhoAmI.CrmRole> getUserRoles(Guid userId)
        {
            LinkEntity linkUserRoles = new LinkEntity("systemuserroles", "systemuser", "systemuserid", "systemuserid", JoinOperator.Inner);
            linkUserRoles.LinkCriteria.AddCondition("systemuserid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, userId);

            LinkEntity linkRoles = new LinkEntity("role", "systemuserroles", "roleid", "roleid", JoinOperator.Inner);
            linkRoles.LinkEntities.Add(linkUserRoles);

            var relateRole = new QueryExpression("role");
            relateRole.ColumnSet = new ColumnSet("roleid", "parentrootroleid", "name");
            relateRole.LinkEntities.Add(linkRoles);

            var roles = this.Proxy.Query(relateRole);

            // The projection is a deferred LINQ query: CrmRole objects are created when the caller
            // enumerates it, and again on each enumeration. A missing parentrootroleid becomes the
            // Id of CrmEntityIdentifier.Null.
            return
                from r in roles
                select new CrmWhoAmI.CrmRole(r.GetKey("roleid").GetValueOrDefault(), r.GetLookup("parentrootroleid", CrmEntityIdentifier.Null).Id, r.GetString("name", null));
        }

        /// <summary>
        /// Asks CRM for the user's teams with RetrieveTeamsSystemUser, fetching only teamid and
        /// name, and maps each team to a TypedSecurableId of type Team.
        /// </summary>
        private IEnumerable<TypedSecurableId> getUserTeams(Guid userId)
        {
            RetrieveTeamsSystemUserRequest userTeams = new RetrieveTeamsSystemUserRequest();
            userTeams.EntityId = userId;
            userTeams.ColumnSet = new ColumnSet("teamid", "name");

            var teams = (RetrieveTeamsSystemUserResponse)this.Proxy.ExecuteNative(userTeams);

            // Also deferred. The direct casts expect teamid and name to be populated on every
            // returned entity.
            return
                from t in teams.EntityCollection.Entities
                select toSecId(SecurableTypeId.Team, (Guid)t["teamid"], (string)t["name"]);
        }

        /// <summary>
        /// Reads the user's usersettings row, keyed by the same id as the user, and turns its codes
        /// into .NET objects. A localeid or uilanguageid of 0 yields a null culture. Any other
        /// value is passed to CultureInfo as an LCID, which throws if the platform does not know
        /// it.
        /// </summary>
        private CrmWhoAmI.CrmUserSettings getUserSettings(Guid userId)
        {
            CrmEntity settings = this.Proxy.Retrieve(CrmName.usersettings, userId, new[] { "timezonecode", "localeid", "uilanguageid" });
            // The time zone lookup is a further server query, run on every settings retrieval.
            TimeZoneInfo timeZone = getTimeZoneFromCrmTimeZoneCode(settings.GetInt("timezonecode", 0).Value);
            int cultureCode = settings.GetInt("localeid", 0).Value;
            int uiCultureCode = settings.GetInt("uilanguageid", 0).Value;

            CultureInfo cultureInfo = (cultureCode == 0) ? null : new CultureInfo(cultureCode);
            CultureInfo uiCultureInfo = (uiCultureCode == 0) ? null : new CultureInfo(uiCultureCode);

            return new CrmWhoAmI.CrmUserSettings(settings, timeZone, cultureInfo, uiCultureInfo);
        }

        /// <summary>
        /// Looks up the timezonedefinition row for the code, reads its standardname, and finds the
        /// system zone with that StandardName; names that don't match directly go through the alias
        /// table below. If nothing matches, result stays null and null is returned. Only an
        /// exception inside the try falls back to the server's local zone; exceptions from the
        /// query itself are not caught here.
        /// </summary>
        private System.TimeZoneInfo getTimeZoneFromCrmTimeZoneCode(int timeZoneCode)
        {
            // Create criteria and columnset for query expression.
            QueryByAttribute query = new QueryByAttribute("timezonedefinition") { ColumnSet = new ColumnSet(true) };
            query.AddAttributeValue("timezonecode", timeZoneCode);

            // Return query result.
            var queryResult = (EntityCollection)this.Proxy.QueryNative(query);

            // Only the first matching definition is used.
            var timeZone = queryResult[0].ToCrmEntity();
            string standardName = timeZone.GetString("standardname", null);

            TimeZoneInfo result;
            try
            {
                result = getTimeZone(standardName);
                if (result == null)
                {
                    // Try special cases

                    switch (standardName.ToLowerInvariant())
                    {
                        case "ekaterinburg standard time":
                            result = getTimeZone("Russia TZ 4 Standard Time");
                            break;

                        case "utc":
                            result = getTimeZone("Coordinated Universal Time");
                            break;

                        case "e.australia standard time":
                            result = getTimeZone("AUS Eastern Standard Time");
                            break;

                        case "cape verde standard time":
                            result = getTimeZone("Cabo Verde Standard Time");
                            break;

                        case "russia time zone 10":
                            result = getTimeZone("Russia TZ 10 Standard Time");
                            break;

                        case "e.europe standard time":
                            result = getTimeZone("E. Europe Standard Time");
                            break;

                        case "n.central asia standard time":
                            result = getTimeZone("Russia TZ 5 Standard Time");
                            break;

                        case "russia time zone 3":
                            result = getTimeZone("Russia TZ 3 Standard Time");
                            break;

                        case "north asia standard time":
                            result = getTimeZone("Russia TZ 6 Standard Time");
                            break;

                        case "yakutsk standard time":
                            result = getTimeZone("Russia TZ 8 Standard Time");
                            break;

                        case "vladivostok standard time":
                            result = getTimeZone("Russia TZ 9 Standard Time");
                            break;

                        case "north asia east standard time":
                            result = getTimeZone("Russia TZ 7 Standard Time");
                            break;

                        case "russia time zone 11":
                            result = getTimeZone("Russia TZ 11 Standard Time");
                            break;

                        case "e.africa standard time":
                            result = getTimeZone("E. Africa Standard Time");
                            break;

                        case "kaliningrad standard time":
                            result = getTimeZone("Russia TZ 1 Standard Time");
                            break;

                        case "w.australia standard time":
                            result = getTimeZone("W. Australia Standard Time");
                            break;

                        case "singapore standard time":
                            result = getTimeZone("Taipei Standard Time");
                            break;

                        case "russian standard time":
                            result = getTimeZone("Russia TZ 2 Standard Time");
                            break;

                        case "e.south america standard time":
                            result = getTimeZone("E. South America Standard Time");
                            break;

                        case "w.europe standard time":
                            result = getTimeZone("W. Europe Standard Time");
                            break;

                        case "cen.australia standard time":
                            result = getTimeZone("Cen. Australia Standard Time");
                            break;

                        case "w.central africa standard time":
                            result = getTimeZone("W. Central Africa Standard Time");
                            break;

                        // Two CRM names share one target zone by falling through to the same case
                        // body.
                        case "canberra, melbourne, sydney(commonwealth games 2006)":
                        case "hobart (commonwealth games 2006)":
                            result = getTimeZone("AUS Eastern Standard Time");
                            break;

                        case "mexico standard time":
                            result = getTimeZone("Central Standard Time (Mexico)");
                            break;

                        case "mexico standard time 2":
                            result = getTimeZone("Mountain Standard Time (Mexico)");
                            break;

                        case "adelaide (commonwealth games 2006)":
                            result = getTimeZone("AUS Central Standard Time");
                            break;
                    }
                }
            }
            catch (Exception x)
            {
                // The log entry carries both the numeric code and the CRM name, and the server's
                // own zone is used instead.
                Log.WriteException(x, string.Format("Unable to resolve user's preferred time zone: ({0}) {1}\r\nDefaulting to server time zone.", timeZoneCode, standardName));
                result = TimeZoneInfo.Local;
            }

            return result;
        }

        /// <summary>
        /// Returns the first snapshot zone whose StandardName equals the given name under AreEqual,
        /// or null if none does.
        /// </summary>
        private TimeZoneInfo getTimeZone(string standardName)
        {
            return _systemTimeZones.FirstOrDefault(tz => tz.StandardName.AreEqual(standardName));
        }
        #endregion

        #region Query Expression Building
        /// <summary>
        /// Asks the server to translate query.Source from FetchXML into a QueryExpression, then
        /// applies the SimpleQuery's paging, extra criteria and sort on top of it.
        /// </summary>
        private QueryExpression getQueryExpressionFromSimpleQuery(Renlerio.MPC.Common.Integration.Query.SimpleQuery query)
        {
            FetchXmlToQueryExpressionRequest request = new FetchXmlToQueryExpressionRequest { FetchXml = query.Source };
            FetchXmlToQueryExpressionResponse response = (FetchXmlToQueryExpressionResponse)this.Proxy.ExecuteNative(request);

            QueryExpression expression = response.Query;

            // Paging values overwrite whatever the FetchXML specified, and a null PagingToken
            // clears the cookie.
            expression.PageInfo.PageNumber = query.Page;
            expression.PageInfo.Count = query.RecordsPerPage;
            expression.PageInfo.PagingCookie = query.PagingToken?.ToString();

            // The FetchXML's own criteria become the first child of a new root that uses the
            // SimpleQuery's operator, so under Or the original filter is one alternative alongside
            // the added conditions. The root only replaces expression.Criteria inside buildFilter,
            // when the filter has conditions or sub-filters; otherwise the original criteria
            // remain.
            if (query.HasCriteria)
            {
                FilterExpression newFilter = new FilterExpression(query.Criteria.FilterOperator);
                newFilter.Filters.Add(expression.Criteria);

                buildFilter(query.Criteria, expression, newFilter);
            }

            if (query.HasSort)
            {
                foreach (var order in query.Sort)
                {
                    // A name like "alias.attribute" sorts on the link entity with that alias,
                    // found at any depth. An unknown alias skips that sort entry silently, and
                    // only the first two dot-separated parts are used.
                    if (order.ColumnName.Contains('.'))
                    {
                        var orderNameParts = order.ColumnName.Split('.');
                        string linkEntityAlias = orderNameParts[0];
                        string attributeName = orderNameParts[1];

                        var linkEntity = findLinkEntity(expression.LinkEntities, linkEntityAlias);
                        if (linkEntity == null) 
                            continue;

                        linkEntity.Orders.Add(new OrderExpression(attributeName, getFetchOrder(order.Direction)));
                    }
                    else
                    {
                        // Plain names sort on the root entity, in the order the sort entries are
                        // listed.
                        expression.Orders.Add(new OrderExpression(order.ColumnName, getFetchOrder(order.Direction)));
                    }
                }
            }

            return expression;
        }

        /// <summary>
        /// Recursively copies a SimpleQuery filter into newFilter. Conditions on "alias.attribute"
        /// go to that link entity's LinkCriteria instead of newFilter, always And-ed with what it
        /// already had, whatever the filter's own operator; each such condition wraps the existing
        /// criteria one level deeper.
        /// </summary>
        private static void buildFilter(Renlerio.MPC.Common.Integration.Query.Filter filter, QueryExpression expression, FilterExpression newFilter)
        {
            if (filter.HasConditions)
            {
                foreach (Condition condition in filter.Conditions)
                {
                    if (condition.AttributeName.Contains('.'))
                    {
                        string[] attributeNameParts = condition.AttributeName.Split('.');
                        string linkEntityAlias = attributeNameParts[0];
                        string attributeName = attributeNameParts[1];

                        var linkEntity = findLinkEntity(expression.LinkEntities, linkEntityAlias);
                        if (linkEntity == null) 
                            continue;

                        // Wrapping rather than appending keeps the link's existing criteria intact
                        // under their own operator.
                        var linkCriteria = new FilterExpression(LogicalOperator.And);
                        linkCriteria.Filters.Add(linkEntity.LinkCriteria);

                        addCondition(linkCriteria, attributeName, condition.Operator, condition.Values.ToArray(), condition.BaseValueType);

                        linkEntity.LinkCriteria = linkCriteria;
                    }
                    else
                    {
                        addCondition(newFilter, condition.AttributeName, condition.Operator, condition.Values.ToArray(), condition.BaseValueType);
                    }
                }

                // Installs newFilter as the query's root criteria.
                expression.Criteria = newFilter;
            }

            if (filter.HasFilters)
            {
                foreach (var subFilter in filter.Filters)
                {
                    // The child filter is attached before recursing, so nested conditions land in
                    // the tree in source order.
                    var subExpression = new FilterExpression(subFilter.FilterOperator);
                    newFilter.AddFilter(subExpression);
                    // The recursive call also assigns its own sub-filter to expression.Criteria
                    // whenever that sub-filter has conditions or filters.
                    buildFilter(subFilter, expression, subExpression);
                }
                // Reassigned after the loop because the recursive calls overwrite
                // expression.Criteria with their sub-filters; without this, the root could end up
                // pointing at the last nested filter.
                expression.Criteria = newFilter;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search of the link entity tree. The first link whose EntityAlias
        /// equals the alias under ordinal, case-sensitive == wins; otherwise null.
        /// </summary>
        private static LinkEntity findLinkEntity(IEnumerable<LinkEntity> linkEntities, string linkEntityAlias)
        {
            foreach (var linkEntity in linkEntities)
            {
                if (linkEntity.EntityAlias == linkEntityAlias)
                {
                    return linkEntity;
                }

                if (linkEntity.LinkEntities.Any())
                {
                    var subLinkEntity = findLinkEntity(linkEntity.LinkEntities, linkEntityAlias);
                    if (subLinkEntity != null) return subLinkEntity;
                }
            }
            return null;
        }

        /// <summary>
        /// Date-only operators, as classified by SimpleQueryToFetchXmlUtility, take the day-range
        /// path; everything else becomes a direct comparison.
        /// </summary>
        private static void addCondition(FilterExpression filter, string attribute, Renlerio.MPC.Common.Integration.Query.ConditionOperator expOperator, object[] values, IntegrationQuery.BaseValueType baseValueType)
        {
            if (isDateOnlyOperator(expOperator))
            {
                addDateExpression(filter, attribute, expOperator, values);
            }
            else
            {
                addExpression(filter, attribute, expOperator, values, baseValueType);
            }
        }

        /// <summary>
        /// Converts day-level date operators into half-open ranges on midnight boundaries, so time
        /// parts never affect the match. Values that are not DateTime are treated as missing. With
        /// no first date nothing is added, and operators not listed below add nothing either.
        /// </summary>
        private static void addDateExpression(FilterExpression filter, string attribute, IntegrationQuery.ConditionOperator expOperator, object[] values)
        {
            // Time of day is dropped from both values before any comparison is built.
            DateTime? value1 = values.Length < 1 ? (DateTime?)null : (values[0] as DateTime?)?.Date;
            DateTime? value2 = values.Length < 2 ? (DateTime?)null : (values[1] as DateTime?)?.Date;

            if (value1 == null)
                return;

            switch (expOperator)
            {
                // After day D means on or after midnight of D+1; e.g., After the 5th becomes >=
                // the 6th at 00:00.
                case IntegrationQuery.ConditionOperator.After:
                    {
                        DateTime date = value1.Value.AddDays(1);

                        string value = prepConditionValue(date, IntegrationQuery.BaseValueType.Datetime);
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.GreaterEqual), value));
                    }
                    break;
                // Before D becomes < midnight of D.
                case IntegrationQuery.ConditionOperator.Before:
                    {
                        string value = prepConditionValue(value1.Value, IntegrationQuery.BaseValueType.Datetime);
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.LessThan), value));
                    }
                    break;
                case IntegrationQuery.ConditionOperator.OnOrAfter:
                    {
                        string value = prepConditionValue(value1.Value, IntegrationQuery.BaseValueType.Datetime);
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.GreaterEqual), value));
                    }
                    break;
                // On or before D becomes < midnight of D+1, so the whole of day D is included.
                case IntegrationQuery.ConditionOperator.OnOrBefore:
                    {
                        DateTime date = value1.Value.AddDays(1);
                        string value = prepConditionValue(date, IntegrationQuery.BaseValueType.Datetime);
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.LessThan), value));
                    }
                    break;
                // Both range operators need a second date; without one, no condition is added.
                case IntegrationQuery.ConditionOperator.DateBetween:
                    if (value2 == null) break;
                    addDateBetweenFilter(filter, attribute, value1.Value, value2.Value);
                    break;
                case IntegrationQuery.ConditionOperator.DateNotBetween:
                    if (value2 == null) break;
                    addDateNotBetweenFilter(filter, attribute, value1.Value, value2.Value);
                    break;
                // NotOn and On reuse the range builders with the same day as both ends; e.g., On D
                // becomes >= D and < D+1.
                case IntegrationQuery.ConditionOperator.NotOn:
                    addDateNotBetweenFilter(filter, attribute, value1.Value, value1.Value);
                    break;
                case IntegrationQuery.ConditionOperator.On:
                    addDateBetweenFilter(filter, attribute, value1.Value, value1.Value);
                    break;
            }
        }

        /// <summary>
        /// Adds an Or group: attribute &lt; D1 or attribute &gt;= D2+1. This excludes every moment
        /// from the start of D1 to the end of D2.
        /// </summary>
        private static void addDateNotBetweenFilter(FilterExpression filter, string attribute, DateTime date1, DateTime date2)
        {
            FilterExpression dateFilter = new FilterExpression(LogicalOperator.Or);

            string value1 = prepConditionValue(date1, IntegrationQuery.BaseValueType.Datetime);
            dateFilter.AddCondition(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.LessThan), value1);

            DateTime date = date2.AddDays(1);
            string value2 = prepConditionValue(date, IntegrationQuery.BaseValueType.Datetime);
            dateFilter.AddCondition(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.GreaterEqual), value2);

            filter.AddFilter(dateFilter);
        }

        /// <summary>
        /// Adds an And group: attribute &gt;= D1 and &lt; D2+1, covering the whole of day D2.
        /// Example: D1 = D2 = day D gives exactly that one day.
        /// </summary>
        private static void addDateBetweenFilter(FilterExpression filter, string attribute, DateTime date1, DateTime date2)
        {
            FilterExpression dateFilter = new FilterExpression(LogicalOperator.And);

            string value1 = prepConditionValue(date1, IntegrationQuery.BaseValueType.Datetime);
            dateFilter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.GreaterEqual), value1));

            DateTime date = date2.AddDays(1);
            string value2 = 
                prepConditionValue(date, IntegrationQuery.BaseValueType.Datetime);
            dateFilter.AddCondition(new ConditionExpression(attribute, getFetchOperator(IntegrationQuery.ConditionOperator.LessThan), value2));

            filter.AddFilter(dateFilter);
        }
        /// <summary>
        /// Formats up to two values via prepConditionValue and adds one condition for the operator.
        /// Conditions whose required values format to null or empty are skipped rather than added,
        /// and unknown operators only log a warning at level 2.
        /// </summary>
        private static void addExpression(FilterExpression filter, string attribute, IntegrationQuery.ConditionOperator expOperator, object[] values, IntegrationQuery.BaseValueType baseValueType)
        {
            var value1 = (values.Length >= 1) ? prepConditionValue(values[0], baseValueType) : null;
            var value2 = (values.Length >= 2) ? prepConditionValue(values[1], baseValueType) : null;

            switch (expOperator)
            {
                // Between and NotBetween pass both values to the condition; if either is missing,
                // the condition is dropped.
                case IntegrationQuery.ConditionOperator.Between:
                case IntegrationQuery.ConditionOperator.NotBetween:
                    if (!string.IsNullOrEmpty(value1) &&
                        !string.IsNullOrEmpty(value2))
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), value1, value2));
                    break;
                // BeginsWith becomes Like "value%", and Contains and DoesNotContain become Like
                // and NotLike "%value%". Like and NotLike use the value as given, so callers
                // supply their own wildcards.
                case IntegrationQuery.ConditionOperator.BeginsWith:
                    if (!string.IsNullOrEmpty(value1))
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), value1 + '%'));
                    break;
                case IntegrationQuery.ConditionOperator.Contains:
                case IntegrationQuery.ConditionOperator.DoesNotContain:
                    if (!string.IsNullOrEmpty(value1))
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), '%' + value1 + '%'));
                    break;
                case IntegrationQuery.ConditionOperator.Equal:
                case IntegrationQuery.ConditionOperator.GreaterEqual:
                case IntegrationQuery.ConditionOperator.GreaterThan:
                case IntegrationQuery.ConditionOperator.LessEqual:
                case IntegrationQuery.ConditionOperator.LessThan:
                case IntegrationQuery.ConditionOperator.Like:
                case IntegrationQuery.ConditionOperator.NotEqual:
                case IntegrationQuery.ConditionOperator.NotLike:
                    if (!string.IsNullOrEmpty(value1))
                        filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), value1));
                    break;
                // Null and NotNull take no value, so they are added even when values is empty.
                case IntegrationQuery.ConditionOperator.NotNull:
                case IntegrationQuery.ConditionOperator.Null:
                    filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator)));
                    break;
                default:
                    Log.WriteWarningIf(2, string.Format("Encountered invalid ConditionOperator while building fetch query. Operator: {0}.", expOperator));
                    break;
            }
        }

        /// <summary>
        /// Maps the integration operator to the SDK operator. The three pattern-style operators
        /// collapse to Like, the two negative ones to NotLike, and anything unlisted throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.ConditionOperator getFetchOperator(IntegrationQuery.ConditionOperator conditionOperator)
        {
            switch (conditionOperator)
            {
                case IntegrationQuery.ConditionOperator.BeginsWith:
                case IntegrationQuery.ConditionOperator.Contains:
                case IntegrationQuery.ConditionOperator.Like:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.Like;

                case IntegrationQuery.ConditionOperator.DoesNotContain:
                case IntegrationQuery.ConditionOperator.NotLike:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.NotLike;

                case IntegrationQuery.ConditionOperator.Equal:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal;

                case IntegrationQuery.ConditionOperator.Between:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.Between;

                case IntegrationQuery.ConditionOperator.NotBetween:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.NotBetween;

                case IntegrationQuery.ConditionOperator.GreaterEqual:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterEqual;

                case IntegrationQuery.ConditionOperator.GreaterThan:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterThan;

                case IntegrationQuery.ConditionOperator.LessEqual:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.LessEqual;

                case IntegrationQuery.ConditionOperator.LessThan:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.LessThan;

                case IntegrationQuery.ConditionOperator.NotEqual:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.NotEqual;

                case IntegrationQuery.ConditionOperator.NotNull:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.NotNull;

                case IntegrationQuery.ConditionOperator.Null:
                    return Microsoft.Xrm.Sdk.Query.ConditionOperator.Null;

                default:
                    throw new ArgumentOutOfRangeException("conditionOperator", conditionOperator, "Unsupported condition operator.");

            }
        }

        /// <summary>
        /// Any direction other than Ascending sorts descending.
        /// </summary>
        private static OrderType getFetchOrder(Order.OrderDirection direction)
        {
            return direction == Order.OrderDirection.Ascending ? OrderType.Ascending : OrderType.Descending;
        }

        /// <summary>
        /// Delegates the date-only classification to SimpleQueryToFetchXmlUtility.
        /// </summary>
        private static bool isDateOnlyOperator(IntegrationQuery.ConditionOperator op)
        {
            return SimpleQueryToFetchXmlUtility.IsDateOnlyOperator(op);
        }

        /// <summary>
        /// Formatting of condition values is delegated to SimpleQueryToFetchXmlUtility.
        /// addExpression and the date builders pass its string result straight into the conditions.
        /// </summary>
        private static string prepConditionValue(object value, IntegrationQuery.BaseValueType baseValueType)
        {
            return SimpleQueryToFetchXmlUtility.PrepConditionValue(value, baseValueType);
        }
        #endregion
    }
}
