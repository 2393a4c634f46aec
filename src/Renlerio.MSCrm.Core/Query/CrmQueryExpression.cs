/*
 * Query with distinct and no-lock flags, an optional criteria tree that starts null, and joins
 * that start empty.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public class CrmQueryExpression : CrmQueryBase
    {
        public CrmQueryExpression(string entityName)
            : base(entityName)
        {
        }

        public bool Distinct { get; set; }
        public bool NoLock { get; set; }
        public CrmFilterExpression Criteria { get; set; }
        public CrmLinkEntity[] LinkEntities { get; set; } = new CrmLinkEntity[0];
    }
}
