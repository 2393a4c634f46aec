/*
 * Answers Dynamics CRM metadata queries through a single SDK OrganizationServiceProxy and turns
 * the SDK's entity, attribute, option set and relationship metadata into the program's own Crm*
 * metadata types. The constructor stores a cloned identifier and builds the proxy once, and every
 * query then sends its request through that shared proxy. Responses are mapped by the private
 * static converters at the bottom. Entity retrievals set RetrieveAsIfPublished to true, so
 * unpublished customizations are included. Labels are reduced to their user-localized text, and
 * nullable SDK values are replaced with defaults such as 0, Guid.Empty, false or NoCascade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel.Description;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Types;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    /// <summary>
    /// Implements the metadata proxy for the CRM 5.0 SDK; the connection setup comes from
    /// ProxyBase.GetOrganizationServiceProxy.
    /// </summary>
    public sealed class CrmMetadataServiceProxyImpl : ProxyBase, ICrmMetadataServiceProxy
    {
        /// <summary>
        /// Private copy of the identifier passed in, which is never handed out directly.
        /// </summary>
        private readonly ICrmIdentifier _crmId;
        /// <summary>
        /// Shared SDK proxy, created once in the constructor and used by every request.
        /// </summary>
        private readonly OrganizationServiceProxy _svc;

        /// <summary>
        /// A null crmIdentifier fails at Clone before any proxy is built; note that the proxy is
        /// built from the caller's instance, not from the stored clone.
        /// </summary>
        public CrmMetadataServiceProxyImpl(ICrmIdentifier crmIdentifier, NetworkCredential credentials)
        {
            _crmId = (ICrmIdentifier) crmIdentifier.Clone();
            _svc = GetOrganizationServiceProxy(crmIdentifier, credentials);
        }

        public void Dispose()
        {
        }

        #region ICrmProxyBase Members

        MSCrmVersion ICrmProxyBase.CrmVersion
        {
            get { return MSCrmVersion.SDK_CRM50; }
        }

        ICrmIdentifier ICrmProxyBase.CrmIdentifier
        {
            // Returns a fresh Clone on each read instead of the stored instance, so callers cannot
            // change the field.
            get { return (ICrmIdentifier) _crmId.Clone(); }
        }

        Uri ICrmProxyBase.ServiceUri
        {
            // Read live from the proxy's current endpoint configuration rather than from the
            // identifier.
            get { return _svc.ServiceConfiguration.CurrentServiceEndpoint.Address.Uri; }
        }

        #endregion

        #region ICrmMetadataServiceProxy Members

        object ICrmMetadataServiceProxy.Execute(object request)
        {
            // Any request that is not an OrganizationRequest or a subclass of one, including null,
            // is rejected here before anything is sent.
            var orgRequest = request as Microsoft.Xrm.Sdk.OrganizationRequest;
            if (orgRequest == null)
                throw new ArgumentException("Invalid request for metadata service. OrganizationRequest expected.");

            Microsoft.Xrm.Sdk.OrganizationResponse result = null;
            try
            {
                // Failures are logged with the request's type name, and then `throw;` rethrows the
                // original exception with its stack trace intact.
                result = _svc.Execute(orgRequest);
            }
            catch (Exception ex)
            {
                CrmLog.LogException(ex, "Unable to execute the metadata service request in MSCRM", request.GetType().FullName);
                throw;
            }
            return result;
        }

        CrmEntityMetadata ICrmMetadataServiceProxy.GetEntityMetadata(CrmName name, CrmMetadataItems metadataItems)
        {
            // metadataItems picks which parts of the entity are returned; the name and filter
            // values are converted implicitly to the SDK's string and EntityFilters types.
            var req = new RetrieveEntityRequest {LogicalName = name, RetrieveAsIfPublished = true, EntityFilters = metadataItems};
            var resp = (RetrieveEntityResponse) _svc.Execute(req);
            var entityMetadata = resp.EntityMetadata;
            // Any collection that the response leaves null becomes an empty array, a null
            // ObjectTypeCode becomes 0 and a null MetadataId becomes Guid.Empty.
            return new CrmEntityMetadata
                       {
                           LogicalName = new CrmName(entityMetadata.LogicalName),
                           ObjectTypeCode = entityMetadata.ObjectTypeCode ?? 0,
                           EntityName = getLabelValue(entityMetadata.DisplayName),
                           PluralEntityName = getLabelValue(entityMetadata.DisplayCollectionName),
                           MetadataId = entityMetadata.MetadataId ?? Guid.Empty,
                           Attributes = entityMetadata.Attributes == null ? new CrmAttributeMetadata[0] : entityMetadata.Attributes.Select(getAttribute).ToArray(),
                           ManyToManyRelationships = entityMetadata.ManyToManyRelationships == null ? new CrmManyToManyRelationshipMetadata[0] : entityMetadata.ManyToManyRelationships.Select(getManyToManyRelationship).ToArray(),
                           ManyToOneRelationships = entityMetadata.ManyToOneRelationships == null ? new CrmOneToManyRelationshipMetadata[0] : entityMetadata.ManyToOneRelationships.Select(getOneToManyRelationship).ToArray(),
                           OneToManyRelationships = entityMetadata.OneToManyRelationships == null ? new CrmOneToManyRelationshipMetadata[0] : entityMetadata.OneToManyRelationships.Select(getOneToManyRelationship).ToArray()
                       };
        }

        IEnumerable<CrmEntityMetadata> ICrmMetadataServiceProxy.GetEntityMetadata(IEnumerable<CrmName> names, CrmMetadataItems metadataItems)
        {
            // Select is lazy, so one RetrieveEntityRequest is sent per name only when the result
            // is enumerated, and sent again on every re-enumeration; the cast is needed because
            // the single-name overload is an explicit interface member.
            return names.Select(name => ((ICrmMetadataServiceProxy) this).GetEntityMetadata(name, metadataItems));
        }

        IEnumerable<CrmEntityMetadata> ICrmMetadataServiceProxy.GetAllEntitiesMetadata()
        {
            // Only EntityFilters.Entity is requested, so attribute and relationship collections
            // usually come back null and are mapped to empty arrays.
            var req = new RetrieveAllEntitiesRequest { RetrieveAsIfPublished = true, EntityFilters = EntityFilters.Entity };
            var resp = (RetrieveAllEntitiesResponse)_svc.Execute(req);
            var entityMetadata = resp.EntityMetadata;
            // The request has already run, but the mapping is deferred and repeats each time the
            // result is enumerated.
            return entityMetadata.Select(e => new CrmEntityMetadata
                                                  {
                                                      LogicalName = new CrmName(e.LogicalName),
                                                      ObjectTypeCode = e.ObjectTypeCode ?? 0,
                                                      EntityName = getLabelValue(e.DisplayName),
                                                      PluralEntityName = getLabelValue(e.DisplayCollectionName),
                                                      MetadataId = e.MetadataId ?? Guid.Empty,
                                                      Attributes = e.Attributes == null ? new CrmAttributeMetadata[0] : e.Attributes.Select(getAttribute).ToArray(),
                                                      ManyToManyRelationships = e.ManyToManyRelationships == null ? new CrmManyToManyRelationshipMetadata[0] : e.ManyToManyRelationships.Select(getManyToManyRelationship).ToArray(),
                                                      ManyToOneRelationships = e.ManyToOneRelationships == null ? new CrmOneToManyRelationshipMetadata[0] : e.ManyToOneRelationships.Select(getOneToManyRelationship).ToArray(),
                                                      OneToManyRelationships = e.OneToManyRelationships == null ? new CrmOneToManyRelationshipMetadata[0] : e.OneToManyRelationships.Select(getOneToManyRelationship).ToArray()
                                                  });
        }

        CrmOptionSetMetadata ICrmMetadataServiceProxy.GetOptionSetMetadata(CrmName entityName, string attributeName)
        {
            // Unlike the entity queries, RetrieveAsIfPublished is not set here, so the SDK default
            // of false applies and only published metadata is read.
            var req = new RetrieveAttributeRequest {EntityLogicalName = entityName, LogicalName = attributeName};
            var resp = (RetrieveAttributeResponse) _svc.Execute(req);
            var attrMetadata = resp.AttributeMetadata;
            var enumAttr = attrMetadata as EnumAttributeMetadata;
            // Picklist, state and status attribute metadata all derive from EnumAttributeMetadata;
            // any other attribute type ends up here.
            if (enumAttr == null) throw new Exception("Attribute '" + attrMetadata.LogicalName + "' does not represent an enumerable set of value; must be a picklist, state, or status field.");
            return getOptionSet(enumAttr);
        }

        public CrmRelationshipMetadataBase GetRelationshipMetadata(string relationshipName)
        {
            var req = new RetrieveRelationshipRequest { Name = relationshipName };
            var resp = (RetrieveRelationshipResponse)_svc.Execute(req);
            // Only OneToManyRelationship takes the first branch; every other relationship type is
            // treated as many-to-many.
            if (resp.RelationshipMetadata.RelationshipType == RelationshipType.OneToManyRelationship)
            {
                return getOneToManyRelationship(resp.RelationshipMetadata as OneToManyRelationshipMetadata);
            }
            return getManyToManyRelationship(resp.RelationshipMetadata as ManyToManyRelationshipMetadata);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Lookup attributes become CrmLookupAttributeMetadata carrying their Targets, and all
        /// other attributes become the base type.
        /// </summary>
        private static CrmAttributeMetadata getAttribute(AttributeMetadata a)
        {
            CrmAttributeMetadata output;
            var attr = a as LookupAttributeMetadata;
            if (attr != null)
            {
                output = new CrmLookupAttributeMetadata { Targets = attr.Targets };
            }
            else
            {
                output = new CrmAttributeMetadata();
            }
            output.LogicalName = a.LogicalName;
            output.DataType = a.AttributeType;
            // For example, AttributeTypeCode.String gives "String"; the .Value reads here and
            // below throw InvalidOperationException when the SDK leaves the value null.
            output.DataTypeName = a.AttributeType.Value.ToString();
            output.AttributeTypeName = a.AttributeTypeName?.Value;
            output.IsCustomField = a.IsCustomAttribute.Value;
            output.Description = getLabelValue(a.Description);
            output.DisplayName = getLabelValue(a.DisplayName);
            output.IsValidForCreate = a.IsValidForCreate.Value;
            output.IsValidForRead = a.IsValidForRead.Value;
            output.IsValidForUpdate = a.IsValidForUpdate.Value;
            output.AttributeOf = a.AttributeOf;
            // Calculation and aggregate sources are not taken from the SDK metadata and are always
            // left null.
            output.CalculationOf = null;
            output.AggregateOf = null;
            output.MaxLength = getMaxLength(a);
            output.MetadataId = a.MetadataId ?? Guid.Empty;
            return output;
        }

        /// <summary>
        /// Converts the option set of an enum attribute, taking MetadataId and Name from the
        /// attribute itself rather than from the option set.
        /// </summary>
        private static CrmOptionSetMetadata getOptionSet(EnumAttributeMetadata a)
        {
            var optionSetMd = a.OptionSet;
            return new CrmOptionSetMetadata
                       {
                           DisplayName = getLabelValue(optionSetMd.DisplayName), 
                           Description = getLabelValue(optionSetMd.Description), 
                           IsCustomizable = optionSetMd.IsCustomizable.Value, 
                           IsGlobal = optionSetMd.IsGlobal.Value, 
                           MetadataId = a.MetadataId.Value,
                           Name = a.LogicalName, 
                           Options = optionSetMd.Options.Select(o => new CrmOption {Label = getLabelValue(o.Label), Value = o.Value.Value, State = o is StatusOptionMetadata ? ((StatusOptionMetadata)o).State : (int?)null}).ToArray()
                       };
        }

        /// <summary>
        /// A null MetadataId becomes Guid.Empty, and null custom or managed flags become false;
        /// IsCustomizable is a managed property read through .Value.
        /// </summary>
        private static CrmManyToManyRelationshipMetadata getManyToManyRelationship(ManyToManyRelationshipMetadata r)
        {
            return new CrmManyToManyRelationshipMetadata
                       {
                           MetadataId = r.MetadataId ?? Guid.Empty,
                           IsCustomizable = r.IsCustomizable.Value,
                           IsCustomRelationship = r.IsCustomRelationship ?? false,
                           IsManaged = r.IsManaged ?? false,
                           SchemaName = r.SchemaName,

                           Entity1LogicalName = new CrmName(r.Entity1LogicalName),
                           Entity1IntersectAttribute = r.Entity1IntersectAttribute,

                           Entity2LogicalName = new CrmName(r.Entity2LogicalName),
                           Entity2IntersectAttribute = r.Entity2IntersectAttribute,

                           IntersectEntityName = new CrmName(r.IntersectEntityName)
                       };
        }

        /// <summary>
        /// Maps both ManyToOne and OneToMany collections, since the SDK uses the same metadata type
        /// for both directions.
        /// </summary>
        private static CrmOneToManyRelationshipMetadata getOneToManyRelationship(OneToManyRelationshipMetadata r)
        {
            return new CrmOneToManyRelationshipMetadata
                       {
                           MetadataId = r.MetadataId ?? Guid.Empty,
                           IsCustomizable = r.IsCustomizable.Value,
                           IsCustomRelationship = r.IsCustomRelationship ?? false,
                           IsManaged = r.IsManaged ?? false,
                           SchemaName = r.SchemaName,

                           ReferencedEntity = new CrmName(r.ReferencedEntity),
                           ReferencedAttribute = r.ReferencedAttribute,

                           ReferencingEntity = new CrmName(r.ReferencingEntity),
                           ReferencingAttribute = r.ReferencingAttribute,

                           CascadeConfiguration = new CrmCascadeConfiguration
                                                      {
                                                          Assign = r.CascadeConfiguration.Assign ?? CascadeType.NoCascade,
                                                          Delete = r.CascadeConfiguration.Delete ?? CascadeType.NoCascade,
                                                          Merge = r.CascadeConfiguration.Merge ?? CascadeType.NoCascade,
                                                          Reparent = r.CascadeConfiguration.Reparent ?? CascadeType.NoCascade,
                                                          Share = r.CascadeConfiguration.Share ?? CascadeType.NoCascade,
                                                          Unshare = r.CascadeConfiguration.Unshare ?? CascadeType.NoCascade
                                                      }
                       };
        }

        private static int? getMaxLength(AttributeMetadata attributeMetadata)
        {
            // Only string attributes yield a maximum length; every other attribute type gives
            // null.
            return (attributeMetadata as StringAttributeMetadata)?.MaxLength;
        }

        private static string getLabelValue(Label label)
        {
            // Only the label in the user's language is used, and other localized labels are
            // ignored; the result is null when the label or its user-localized part is missing.
            return label != null && label.UserLocalizedLabel != null ? label.UserLocalizedLabel.Label : null;
        }

        #endregion
    }
}
