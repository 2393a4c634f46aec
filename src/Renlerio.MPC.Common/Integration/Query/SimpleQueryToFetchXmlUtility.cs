/*
 * Helpers for writing SimpleQuery conditions as FetchXML. One recognises the eight date operators
 * listed, and the other renders a condition value as culture-invariant text.
 */
using System;
using System.Globalization;

namespace Renlerio.MPC.Common.Integration.Query
{
    public static class SimpleQueryToFetchXmlUtility
    {
        public static bool IsDateOnlyOperator(ConditionOperator op)
        {
            switch (op)
            {
                case ConditionOperator.On:
                case ConditionOperator.NotOn:
                case ConditionOperator.After:
                case ConditionOperator.Before:
                case ConditionOperator.OnOrAfter:
                case ConditionOperator.OnOrBefore:
                case ConditionOperator.DateBetween:
                case ConditionOperator.DateNotBetween:
                    return true;
                default:
                    return false;
            }
        }

        public static string PrepConditionValue(object value, BaseValueType baseValueType)
        {
            // Null passes through as null, whatever the value kind.
            if (value == null) return null;
            // Datetime values are parsed with the invariant culture and written in the "s"
            // pattern, yyyy-MM-ddTHH:mm:ss, with no fraction or offset.
            if (baseValueType == BaseValueType.Datetime)
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("s", CultureInfo.InvariantCulture);
            // Other values use invariant text, so 1.5 keeps a period as its decimal separator
            // whatever the current culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
