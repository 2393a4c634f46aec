namespace Renlerio.MPC.Common.Integration.Query
{
    /// <summary>
    /// A sort column ("column" or "alias.column") and direction.
    /// </summary>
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
