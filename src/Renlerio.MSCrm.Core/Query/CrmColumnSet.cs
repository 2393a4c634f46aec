namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// The columns a query returns; <see cref="All"/> for every column.
    /// </summary>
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
