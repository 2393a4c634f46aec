/*
 * Wraps a CRM entity logical name. It provides shared instances for commonly used names, an
 * English plural form and an implicit conversion to string.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public sealed class CrmName
    {
        public static readonly CrmName systemuser = new CrmName("systemuser");
        public static readonly CrmName usersettings = new CrmName("usersettings");
        public static readonly CrmName exp_setting = new CrmName("exp_setting");
        public static readonly CrmName exp_configuration = new CrmName("exp_configuration");
        public static readonly CrmName exp_configurationchunk = new CrmName("exp_configurationchunk");

        public CrmName(string logicalName)
        {
            Value = logicalName;
        }

        public string Value { get; }

        public string PluralValue
        {
            get
            {
                // A y after a consonant becomes ies, so territory gives territories, while survey
                // keeps its y and gives surveys.
                if (Value.EndsWith("y") && Value.Length > 1 && "aeiou".IndexOf(Value[Value.Length - 2]) < 0)
                    return Value.Substring(0, Value.Length - 1) + "ies";
                // address gives addresses and tax gives taxes; any other name adds s, so account
                // gives accounts.
                if (Value.EndsWith("s") || Value.EndsWith("x") || Value.EndsWith("ch") || Value.EndsWith("sh"))
                    return Value + "es";
                return Value + "s";
            }
        }

        /// <summary>
        /// A null CrmName converts to null instead of throwing.
        /// </summary>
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
