namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// An entity joined to a query.
    /// </summary>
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

        public string LinkFromEntityName { get; set; }
        public string LinkToEntityName { get; set; }
        public string LinkFromAttributeName { get; set; }
        public string LinkToAttributeName { get; set; }
        public CrmJoinOperator JoinOperator { get; set; }
        public CrmColumnSet Columns { get; set; } = new CrmColumnSet();
        public string EntityAlias { get; set; }
        public CrmFilterExpression LinkCriteria { get; set; }
        public CrmLinkEntity[] LinkEntities { get; set; } = new CrmLinkEntity[0];
    }
}
