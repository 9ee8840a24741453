// Stand-in of the host server's command API: only the members that the plug-in calls.
using GrapeCity.Forguncy.ServerApi;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GrapeCity.Forguncy.Commands
{
    public enum CommandScope
    {
        Server
    }

    public abstract class Command
    {
        public virtual CommandScope GetCommandScope()
        {
            return CommandScope.Server;
        }

        public virtual bool GetDesignerPropertyVisible(string propertyName, CommandScope commandScope)
        {
            return true;
        }
    }

    public interface ICommandExecutableInServerSideAsync
    {
        Task<ExecuteResult> ExecuteAsync(IServerCommandExecuteContext dataContext);
    }

    public interface IServerCommandExecuteContext
    {
        object EvaluateFormula(object formula);

        IUserInfos UserInfos { get; }

        ICacheService CacheService { get; }

        Dictionary<string, object> Parameters { get; }

        HttpContext Context { get; }

        string AppBaseUrl { get; }

        string CurrentServerCommandName { get; }
    }

    public class ExecuteResult
    {
        public int ErrCode { get; set; }

        public string Message { get; set; }

        public bool AllowWriteResultToResponse { get; set; } = true;
    }
}
