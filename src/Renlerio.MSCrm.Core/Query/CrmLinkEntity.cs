/*
 * Join from one entity to another on a pair of attributes, with the join kind fixed when it is
 * built. Columns starts as a new empty column set rather than the shared CrmColumnSet.All,
 * LinkCriteria starts null and LinkEntities starts empty. Adding to LinkEntities nests further
 * joins under this one.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public class CrmLinkEntity
    {
        public CrmLinkEntity(string linkFromEntityName, string linkToEntityName, string linkFromAttributeName, string linkToAttributeName, CrmJoinOperator joinOperator)
        {
            LinkFromEntityName = linkFromEntityName;
            LinkToEntityName = linkToEntityName;
            LinkFromAttributeName = linkFromAttributeName;
            LinkToAttributeName = linkToAttributeName;
            JoinOperator = joinOperator;
        }

        public string LinkFromEntityName { get; }
        public string LinkToEntityName { get; }
        public string LinkFromAttributeName { get; }
        public string LinkToAttributeName { get; }
        public CrmJoinOperator JoinOperator { get; }
        public CrmColumnSet Columns { get; set; } = new CrmColumnSet();
        public string EntityAlias { get; set; }
        public CrmFilterExpression LinkCriteria { get; set; }
        public CrmLinkEntity[] LinkEntities { get; set; } = new CrmLinkEntity[0];
    }
}
