// Stand-in of the host server's execute context for one server command request.
using GrapeCity.Forguncy.ServerApi;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;

namespace GrapeCity.Forguncy.Commands
{
    public class ServerCommandExecuteContext : IServerCommandExecuteContext
    {
        public ServerCommandExecuteContext(HttpContext context, string commandName, IUserInfos userInfos, ICacheService cacheService)
        {
            Context = context;
            CurrentServerCommandName = commandName;
            UserInfos = userInfos;
            CacheService = cacheService;
            Parameters = context.Request.Query.ToDictionary(parameter => parameter.Key, parameter => (object)parameter.Value.ToString());
            AppBaseUrl = context.Request.Scheme + "://" + context.Request.Host + context.Request.PathBase + "/";
        }

        public IUserInfos UserInfos { get; }

        public ICacheService CacheService { get; }

        public Dictionary<string, object> Parameters { get; }

        public HttpContext Context { get; }

        public string AppBaseUrl { get; }

        public string CurrentServerCommandName { get; }

        /// <summary>
        /// Here only a text of the form =Name is evaluated, as a lookup of query parameter Name;
        /// the host server evaluates full formulas.
        /// </summary>
        public object EvaluateFormula(object formula)
        {
            if (formula is string text && text.StartsWith("="))
            {
                return Parameters.TryGetValue(text.Substring(1), out var value) ? value : null;
            }
            return formula;
        }
    }
}
