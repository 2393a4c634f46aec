namespace Renlerio.MSCrm.Core
{
    // The Crm* kinds are values read from CRM; the Xrm* kinds are values ready to be written back (ExtensionMethods.ToProp); a null read from CRM is XrmNone.
    public enum CrmPropType
    {
        /// <summary>
        /// No member has an explicit value, so inserting one renumbers every later member and
        /// shifts any stored or cast integer.
        /// </summary>
        String,
        Boolean,
        DateTime,
        Decimal,
        Float,
        Double,
        Money,
        Integer,
        Long,
        Guid,
        CrmOptionSet,
        CrmOptionSetStateCode,
        CrmOptionSetStatusCode,
        CrmMultiSelect,
        CrmEntityIdentifier,
        CrmBooleanManagedProperty,

        XrmNone,
        XrmString,
        XrmInteger,
        XrmLong,
        XrmBoolean,
        XrmDateTime,
        XrmDecimal,
        XrmFloat,
        XrmDouble,
        XrmGuid,
        XrmMoney,
        XrmOptionSet,
        XrmOptionSetStatusCode,
        XrmOptionSetStateCode,
        XrmMultiSelect,
        XrmLookup,
        XrmCustomer,
        XrmOwner,
        XrmEntityReference,
        XrmBooleanManagedProperty
    }
}
