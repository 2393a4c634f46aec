/*
 * Saves or deletes one entity through an ICrmServiceProxy and reports the outcome as a Result
 * instead of throwing. Delete sends only the entity's identifier; any other operation saves the
 * whole entity. Any exception from the proxy is logged with the entity's identifier and turned
 * into Result(false). The shorter overload always saves.
 */
using System;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    public static class CrmEntityDataEngine
    {
        public static Result SaveEntity(ICrmServiceProxy proxy, CrmServiceProxyCallContext callContext, CrmEntity entity)
        {
            return SaveEntity(proxy, callContext, entity, CrmOperationType.Save);
        }

        public static Result SaveEntity(ICrmServiceProxy proxy, CrmServiceProxyCallContext callContext, CrmEntity entity, CrmOperationType operation)
        {
            try
            {
                if (operation == CrmOperationType.Delete)
                    proxy.Delete(entity.GetIdentifier(), callContext);
                else
                    proxy.Save(entity, callContext);
                return new Result(true);
            }
            catch (Exception ex)
            {
                CrmLog.LogException(ex, "Unable to " + (operation == CrmOperationType.Delete ? "delete" : "save") + " the business entity (" + entity.GetIdentifier() + ").");
                return new Result(false);
            }
        }

        public class Result
        {
            public Result(bool success)
            {
                Success = success;
            }

            public bool Success { get; }
        }
    }
}
