// The start: a short web app that plays the host server's part. It creates the real command classes
// from example.json and serves them at /ServerCommand/{name}, with the home page and the bind page.
using GrapeCity.Forguncy.Commands;
using GrapeCity.Forguncy.ServerApi;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Office365LoginCommand;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Office365LoginExample
{
    public static class ExampleHost
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            // example.json is read from beside the built program and needs the AuthenticationMode,
            // Users and Commands keys.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example.json")));
            var userInfos = new UserInfos { AuthenticationMode = settings["AuthenticationMode"].ToObject<AuthMode>() };
            foreach (var user in settings["Users"])
            {
                // Build is synchronous, so each add is waited on; a repeated UserName replaces the
                // earlier password and profile.
                userInfos.AddUserAsync((string)user["UserName"], (string)user["Password"], (string)user["Email"], (string)user["FullName"], null).Wait();
            }
            var cache = new CacheService();
            var commands = new Dictionary<string, Command>();
            foreach (var command in (JObject)settings["Commands"])
            {
                // Type names a class in the plug-in's assembly under the Office365LoginCommand
                // namespace. Newtonsoft.Json copies the entry's other fields onto that class's
                // matching public members, and the key becomes the name served at
                // /ServerCommand/{name}.
                var type = typeof(Offic365LoginCommand).Assembly.GetType("Office365LoginCommand." + (string)command.Value["Type"]);
                commands[command.Key] = (Command)command.Value.ToObject(type);
            }

            var builder = WebApplication.CreateBuilder(args);
            // This is the same cookie scheme that UserInfos.LoginAsync signs in with, so
            // UseAuthentication reads that cookie back on later requests.
            builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
            // They are registered under their concrete types, so tests can resolve these same
            // instances.
            builder.Services.AddSingleton(userInfos).AddSingleton(cache).AddSingleton(commands);
            var app = builder.Build();
            app.UseAuthentication();

            app.MapGet("/", (HttpContext context) => context.User.Identity.IsAuthenticated
                ? "Signed in as " + context.User.Identity.Name
                : "Nobody is signed in.");

            app.MapGet("/ServerCommand/{name}", async (string name, HttpContext context) =>
            {
                // The lookup is case-sensitive, so "office365login" gives 404 when the key is
                // "Office365Login".
                if (!commands.TryGetValue(name, out var command))
                {
                    return Results.NotFound();
                }
                try
                {
                    // A fresh context is built for each request from its query string. A command
                    // that does not implement the async interface fails the cast and ends up in
                    // the catch below.
                    var result = await ((ICommandExecutableInServerSideAsync)command).ExecuteAsync(new ServerCommandExecuteContext(context, name, userInfos, cache));
                    // Results.Json uses ASP.NET Core's camelCase defaults, so ErrCode is written
                    // as errCode. When a command clears AllowWriteResultToResponse, Results.Empty
                    // leaves whatever it already put on the response, such as a redirect.
                    return result.AllowWriteResultToResponse ? Results.Json(result) : Results.Empty;
                }
                catch (Exception e)
                {
                    // The exception's message becomes the plain-text body of a 500, which is what
                    // the state-mismatch test reads.
                    return Results.Text(e.Message, statusCode: 500);
                }
            });

            app.MapGet("/{page}", (string page, HttpRequest request) =>
            {
                // Only a page named by some login command's RelativeUserPageName, such as BindUser
                // in the tests, is served; every other single-segment path gets 404.
                if (!commands.Values.OfType<Offic365LoginCommand>().Any(command => command.RelativeUserPageName == page))
                {
                    return Results.NotFound();
                }
                // The token is HTML-encoded into a hidden field. The relative GET action resolves
                // from /BindUser to /ServerCommand/BindUserToOffice365 and sends the three fields
                // as query parameters, which become the context's Parameters.
                return Results.Content("<html><body><h1>Bind your Office 365 account to a user</h1><form action=\"ServerCommand/BindUserToOffice365\">" +
                    "<input type=\"hidden\" name=\"Office365UserToken\" value=\"" + WebUtility.HtmlEncode(request.Query["Office365UserToken"]) + "\">" +
                    "<p>User name <input name=\"UserName\"></p><p>Password <input name=\"Password\" type=\"password\"></p>" +
                    "<button>Bind</button></form></body></html>", "text/html");
            });

            return app;
        }
    }
}
