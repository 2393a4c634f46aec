/*
 * List of column names for a query; All is one shared instance that holds an empty array.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public class CrmColumnSet
    {
        public static readonly CrmColumnSet All = new CrmColumnSet();

        public CrmColumnSet(params string[] columns)
        {
            Columns = columns;
        }

        public string[] Columns { get; }
    }
}
