using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// The logical name of a CRM entity.
    /// </summary>
    public sealed class CrmName
    {
        public static readonly CrmName systemuser = new CrmName("systemuser");
        public static readonly CrmName usersettings = new CrmName("usersettings");
        public static readonly CrmName exp_setting = new CrmName("exp_setting");
        public static readonly CrmName exp_configuration = new CrmName("exp_configuration");
        public static readonly CrmName exp_configurationchunk = new CrmName("exp_configurationchunk");

        public CrmName(string logicalName)
        {
            if (string.IsNullOrEmpty(logicalName)) throw new ArgumentNullException(nameof(logicalName));
            Value = logicalName;
        }

        /// <summary>
        /// The entity's logical name.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// The entity set name used by the Web API (the plural of the logical name).
        /// </summary>
        public string PluralValue
        {
            get
            {
                if (Value.EndsWith("y") && Value.Length > 1 && "aeiou".IndexOf(Value[Value.Length - 2]) < 0)
                    return Value.Substring(0, Value.Length - 1) + "ies";
                if (Value.EndsWith("s") || Value.EndsWith("x") || Value.EndsWith("ch") || Value.EndsWith("sh"))
                    return Value + "es";
                return Value + "s";
            }
        }

        public static implicit operator string(CrmName name)
        {
            return name?.Value;
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
