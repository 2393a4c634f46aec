/*
 * Converts this library's query, request and response objects to and from the Microsoft.Xrm.Sdk
 * types that the organization service uses. ToQuery checks the query's runtime type and builds a
 * QueryExpression or QueryByAttribute, recursing through filters and link entities. ToRequest
 * builds an OrganizationRequest whose parameter handling depends on the message name. The
 * ToCrmResponse overloads copy SDK result bags back into CrmResponse, unwrapping the child
 * responses of batches and transactions. The class has no fields, so its methods share no state
 * and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.MSCrm.Core.Query;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    static class Conv
    {
        /// <summary>
        /// Only the two subclasses below are handled; any other CrmQueryBase, and null (for which
        /// both is-checks are false), throws ArgumentException.
        /// </summary>
        public static Microsoft.Xrm.Sdk.Query.QueryBase ToQuery(this CrmQueryBase src)
        {
            if (src is CrmQueryExpression) return toQueryExpression((CrmQueryExpression)src);
            if (src is CrmQueryByAttribute) return toQueryByAttribute((Query.CrmQueryByAttribute)src);
            throw new ArgumentException("Query was not of expected type.");
        }

        public static Microsoft.Xrm.Sdk.OrganizationRequest ToRequest(this CrmRequest src)
        {
            // A null request yields null instead of throwing.
            Microsoft.Xrm.Sdk.OrganizationRequest output = null;
            if (src != null)
            {
                output = new Microsoft.Xrm.Sdk.OrganizationRequest(src.RequestName);
                // The name is compared after ToUpperInvariant, so "create" and "Create" both take
                // the entity-converting path; any other message, such as "Assign", goes through
                // the generic parameter copy.
                if(src.RequestName.ToUpperInvariant()=="CREATE" || src.RequestName.ToUpperInvariant() == "UPDATE")
                {
                    output.Parameters = getCreateOrUpdateParams(src);
                }
                else if(src.RequestName.ToUpperInvariant() == "DELETE")
                {
                    output.Parameters = getDeleteParams(src);
                }
                else
                {
                    output.Parameters = getRequestParameters(src);
                }
            }
            return output;
        }
        /// <summary>
        /// Values that are CrmProperty are converted with ToProp, and every other value is added as
        /// it is, so values already in SDK types pass through unchanged.
        /// </summary>
        private static Microsoft.Xrm.Sdk.ParameterCollection getRequestParameters(CrmRequest src) {
            Microsoft.Xrm.Sdk.ParameterCollection output = new Microsoft.Xrm.Sdk.ParameterCollection();
            foreach (KeyValuePair<string, object> kvp in src.EnumProperties())
            {
                if (kvp.Value is CrmProperty)
                {
                    CrmProperty crmValue = kvp.Value as CrmProperty;
                    
                    output.Add(kvp.Key, crmValue.ToProp());
                }
                else
                {
                    output.Add(kvp);
                }
            }

            return output;
        }
        private static Microsoft.Xrm.Sdk.ParameterCollection getCreateOrUpdateParams(CrmRequest src)
        {
            Microsoft.Xrm.Sdk.ParameterCollection output = new Microsoft.Xrm.Sdk.ParameterCollection();
            foreach (KeyValuePair<string,object> kvp in src.EnumProperties())
            {
                // Only a CrmEntity stored under a key spelled "target" in any case is converted,
                // and it is re-added under the exact key "Target". A Target value of any other
                // type keeps its original key and value.
                if(kvp.Value is CrmEntity && kvp.Key.ToUpperInvariant() == "TARGET")
                {
                    CrmEntity val = (CrmEntity)kvp.Value;
                    output.Add("Target", val.ToEntity());
                }
                else
                {
                    output.Add(kvp);
                }
            }
            
            return output;
        }

        private static Microsoft.Xrm.Sdk.ParameterCollection getDeleteParams(CrmRequest src)
        {
            Microsoft.Xrm.Sdk.ParameterCollection output = new Microsoft.Xrm.Sdk.ParameterCollection();
            foreach (KeyValuePair<string, object> kvp in src.EnumProperties())
            {
                if (kvp.Value is CrmEntity && kvp.Key.ToUpperInvariant() == "TARGET")
                {
                    CrmEntity val = (CrmEntity)kvp.Value;
                    // Delete gets an EntityReference built from the entity's Name and Id, so the
                    // entity's attribute values are not sent.
                    output.Add("Target", new Microsoft.Xrm.Sdk.EntityReference(val.Name, val.Id));
                }
                else
                {
                    output.Add(kvp);
                }
            }

            return output;
        }

        /// <summary>
        /// Every result key and value is copied unchanged through InternalSet; a null response maps
        /// to null.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.OrganizationResponse src)
        {
            CrmResponse output = null;
            if (src != null)
            {
                output = new CrmResponse(src.ResponseName);
                foreach (KeyValuePair<string, object> kvp in src.Results)
                    output.InternalSet(kvp.Key, kvp.Value);
            }

            return output;
        }

        /// <summary>
        /// Overload resolution happens at compile time, so this overload runs only when the
        /// argument's static type is ExecuteMultipleResponse; the same object passed as
        /// OrganizationResponse takes the plain copy above.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.Messages.ExecuteMultipleResponse src)
        {
            CrmResponse output = null;
            if (src != null)
            {
                output = new CrmResponse(src.ResponseName);
                foreach (KeyValuePair<string, object> kvp in src.Results)
                {
                    switch (kvp.Key)
                    {
                        case "Responses":
                            {
                                // The "Responses" value is cast directly to the SDK item
                                // collection, while every other result key is copied unchanged in
                                // the default branch.
                                Microsoft.Xrm.Sdk.ExecuteMultipleResponseItemCollection responsesCol = (Microsoft.Xrm.Sdk.ExecuteMultipleResponseItemCollection)kvp.Value;
                                // Fault text joins the outer and inner messages. With no inner
                                // fault the null-conditional gives null, which interpolates as
                                // empty, for example "Timeout Inner Fault: ". RequestIndex ties
                                // each item to its request's position in the batch, and a present
                                // child Response is converted recursively through the
                                // OrganizationResponse overload.
                                var responsesItem = responsesCol.Select(item => new CrmExecuteMultipleResponseItem(
                                    item.Fault == null ? null : $"{item.Fault.Message} Inner Fault: {item.Fault.InnerFault?.Message}",
                                    item.RequestIndex,
                                    item.Response?.ToCrmResponse()));
                                // ToList runs the lazy Select at this point, so the stored value
                                // is a finished list and not a deferred query over the SDK
                                // collection.
                                output.InternalSet(kvp.Key, responsesItem.ToList());
                                break;
                            }
                        default:
                            output.InternalSet(kvp.Key, kvp.Value);
                            break;
                    }
                }
            }

            return output;
        }
        /// <summary>
        /// Only the child responses are copied into the result, under the key "Responses"; other
        /// entries of the SDK Results are not carried over.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.Messages.ExecuteTransactionResponse src)
        {
            CrmResponse output = null;
            if(src !=null)
            {
                output = new CrmResponse(src.ResponseName);
                List<CrmExecuteTransactionResponseItem> crmResponseList = new List<CrmExecuteTransactionResponseItem>();
                // The loop counter becomes each item's index, so the first child response is item
                // 0 and the third is item 2, matching request order.
                for (int i = 0; i < src.Responses.Count; i++)
                {
                    Microsoft.Xrm.Sdk.OrganizationResponse childResponse = src.Responses[i];
                    crmResponseList.Add(new CrmExecuteTransactionResponseItem(i, childResponse?.ToCrmResponse()));
                    
                }
                output.InternalSet("Responses", crmResponseList.ToList());
            }

            return output;
        }

        private static Microsoft.Xrm.Sdk.Query.QueryExpression toQueryExpression(CrmQueryExpression src)
        {
            // A null ColumnSet, PageInfo or Criteria on the source becomes null on the SDK query.
            Microsoft.Xrm.Sdk.Query.QueryExpression output = new Microsoft.Xrm.Sdk.Query.QueryExpression(src.EntityName)
            {
                ColumnSet = convColumnSet(src.ColumnSet),
                Distinct = src.Distinct,
                PageInfo = convPagingInfo(src.PageInfo),
                NoLock = src.NoLock,
                Criteria = convCriteria(src.Criteria)
            };
            // Orders are appended in source order, which sets their sort priority.
            foreach (var order in src.Orders)
                output.AddOrder(order.AttributeName, order.OrderType);
            // src.LinkEntities must be non-null because convLinkEntities reads its Length; ToArray
            // runs the iterator once so the count can be checked.
            var linkEntities = convLinkEntities(src.LinkEntities).ToArray();
            if (linkEntities.Length > 0)
                output.LinkEntities.AddRange(linkEntities);

            return output;
        }
        /// <summary>
        /// QueryByAttribute carries no criteria, Distinct, NoLock or link entities, so only
        /// columns, paging, orders and attribute/value pairs are mapped.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.QueryByAttribute toQueryByAttribute(Query.CrmQueryByAttribute src)
        {
            Microsoft.Xrm.Sdk.Query.QueryByAttribute output = new Microsoft.Xrm.Sdk.Query.QueryByAttribute(src.EntityName)
            {
                ColumnSet = convColumnSet(src.ColumnSet),
                PageInfo = convPagingInfo(src.PageInfo)
            };
            foreach (var order in src.Orders)
                output.AddOrder(order.AttributeName, order.OrderType);
            // Each pair's First becomes the attribute name and Second its value, added in
            // enumeration order.
            foreach (var attr in src.EnumAttributes())
                output.AddAttributeValue(attr.First, attr.Second);

            return output;
        }
        private static Microsoft.Xrm.Sdk.Query.ColumnSet convColumnSet(Query.CrmColumnSet src)
        {
            if (src == null) return null;
            // A value equal to the shared CrmColumnSet.All asks for every column; any other value
            // requests only the names listed in Columns.
            return Query.CrmColumnSet.All == src
                ? new Microsoft.Xrm.Sdk.Query.ColumnSet(true)
                : new Microsoft.Xrm.Sdk.Query.ColumnSet(src.Columns);
        }
        private static Microsoft.Xrm.Sdk.Query.PagingInfo convPagingInfo(CrmPagingInfo src)
        {
            if (src == null) return null;
            // The paging cookie is copied so a follow-up page can continue from the previous
            // result.
            return new Microsoft.Xrm.Sdk.Query.PagingInfo()
            {
                Count = src.Count,
                PageNumber = src.PageNumber,
                PagingCookie = src.PagingCookie,
                ReturnTotalRecordCount = src.ReturnTotalRecordCount
            };
        }
        private static Microsoft.Xrm.Sdk.Query.FilterExpression convCriteria(CrmFilterExpression src)
        {
            if (src == null) return null;
            return convFilterExpression(src);
        }
        private static Microsoft.Xrm.Sdk.Query.ConditionExpression convConditionExpression(CrmConditionExpression src)
        {
            // The operator is mapped by name through ToString and Enum.Parse, so the two enums
            // must use identical member names; a name with no SDK member throws ArgumentException.
            return new Microsoft.Xrm.Sdk.Query.ConditionExpression(src.AttributeName, (ConditionOperator)Enum.Parse(typeof(ConditionOperator), src.Operator.ToString()), src.Values);
        }
        private static Microsoft.Xrm.Sdk.Query.FilterExpression convFilterExpression(CrmFilterExpression src)
        {
            // Conditions are added first, then nested filters, each converted recursively, so the
            // filter tree keeps its depth and grouping.
            Microsoft.Xrm.Sdk.Query.FilterExpression output = new Microsoft.Xrm.Sdk.Query.FilterExpression(src.FilterOperator);
            foreach (var condition in src.Conditions)
                output.AddCondition(convConditionExpression(condition));
            foreach (var filter in src.Filters)
                output.AddFilter(convFilterExpression(filter));
            return output;
        }
        private static IEnumerable<Microsoft.Xrm.Sdk.Query.LinkEntity> convLinkEntities(CrmLinkEntity[] src)
        {
            // An empty array yields no link entities; because this is an iterator, nothing runs
            // until the caller enumerates.
            if (src.Length == 0) yield break;
            foreach (var linkEntity in src)
            {
                // The join operator is mapped by name in the same way as condition operators and
                // fails the same way when a name is missing.
                Microsoft.Xrm.Sdk.Query.LinkEntity le = new Microsoft.Xrm.Sdk.Query.LinkEntity(linkEntity.LinkFromEntityName, linkEntity.LinkToEntityName, linkEntity.LinkFromAttributeName, linkEntity.LinkToAttributeName, (JoinOperator)Enum.Parse(typeof(JoinOperator), linkEntity.JoinOperator.ToString()))
                {
                    Columns = convColumnSet(linkEntity.Columns),
                    EntityAlias = linkEntity.EntityAlias,
                    LinkCriteria = convCriteria(linkEntity.LinkCriteria)
                };
                // Child links are converted by the same method, so nested joins keep their full
                // depth under each parent link.
                var children = convLinkEntities(linkEntity.LinkEntities).ToArray();
                if (children.Length > 0)
                    le.LinkEntities.AddRange(children);
                yield return le;
            }
        }
    }
}
