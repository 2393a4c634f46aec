/*
 * Sort key of a SimpleQuery: a column name and a direction, which defaults to Ascending.
 */
namespace Renlerio.MPC.Common.Integration.Query
{
    public class Order
    {
        public string ColumnName { get; set; }
        public OrderDirection Direction { get; set; }

        public enum OrderDirection
        {
            Ascending,
            Descending
        }
    }
}
