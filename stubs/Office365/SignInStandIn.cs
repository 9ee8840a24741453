// Stand-in of the Microsoft identity platform (authorize and token) and of Microsoft Graph /v1.0/me,
// serving the authorization code flow for the accounts in accounts.json. It is not the real service.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;

namespace Office365SignInStandIn
{
    public static class SignInStandIn
    {
        private class Grant
        {
            public JsonNode Profile;
            public string RedirectUri;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var directory = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")));
            var tenantId = (string)directory["TenantId"];
            var clientId = (string)directory["ClientId"];
            var clientSecret = (string)directory["ClientSecret"];
            var accounts = directory["Accounts"].AsArray();
            var codes = new ConcurrentDictionary<string, Grant>();
            var tokens = new ConcurrentDictionary<string, JsonNode>();

            var app = WebApplication.CreateBuilder(args).Build();

            IResult UnknownApp(string tenant, string clientIdValue)
            {
                return tenant == tenantId && clientIdValue == clientId
                    ? null
                    : Results.Content("<html><body>Unknown tenant or application.</body></html>", "text/html", null, 400);
            }

            IResult SignInForm(string clientIdValue, string redirectUri, string state, string message)
            {
                var e = (Func<string, string>)WebUtility.HtmlEncode;
                return Results.Content("<html><body><h1>Sign in</h1><p>" + e(message) + "</p><form method=\"post\">" +
                    "<input type=\"hidden\" name=\"client_id\" value=\"" + e(clientIdValue) + "\">" +
                    "<input type=\"hidden\" name=\"redirect_uri\" value=\"" + e(redirectUri) + "\">" +
                    "<input type=\"hidden\" name=\"state\" value=\"" + e(state) + "\">" +
                    "<p>Account <input name=\"account\"></p><p>Password <input name=\"password\" type=\"password\"></p>" +
                    "<button>Sign in</button></form></body></html>", "text/html");
            }

            app.MapGet("/{tenant}/oauth2/v2.0/authorize", (string tenant, HttpRequest request) =>
            {
                return UnknownApp(tenant, request.Query["client_id"]) ?? SignInForm(clientId, request.Query["redirect_uri"], request.Query["state"], "");
            });

            app.MapPost("/{tenant}/oauth2/v2.0/authorize", (string tenant, HttpRequest request) =>
            {
                var form = request.Form;
                var unknownApp = UnknownApp(tenant, form["client_id"]);
                if (unknownApp != null)
                {
                    return unknownApp;
                }
                var account = accounts.FirstOrDefault(a => (string)a["Profile"]["userPrincipalName"] == form["account"] && (string)a["Password"] == form["password"]);
                if (account == null)
                {
                    return SignInForm(clientId, form["redirect_uri"], form["state"], "Wrong account or password.");
                }
                var code = Guid.NewGuid().ToString("N");
                string redirectUri = form["redirect_uri"];
                // Any redirect_uri is accepted here and later only compared with the token
                // request's, whereas the Microsoft identity platform also requires it to be
                // registered for the application.
                codes[code] = new Grant { Profile = account["Profile"], RedirectUri = redirectUri };
                return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(form["state"]));
            });

            app.MapPost("/{tenant}/oauth2/v2.0/token", (string tenant, HttpRequest request) =>
            {
                var form = request.Form;
                // Only the authorization code grant is served, unlike the real token endpoint,
                // which also accepts others such as refresh_token.
                if (form["grant_type"] != "authorization_code")
                {
                    return Results.Json(new { error = "unsupported_grant_type", error_description = "Only authorization_code is supported." }, statusCode: 400);
                }
                if (tenant != tenantId || form["client_id"] != clientId || form["client_secret"] != clientSecret)
                {
                    return Results.Json(new { error = "invalid_client", error_description = "Unknown client or wrong client secret." }, statusCode: 400);
                }
                if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"])
                {
                    return Results.Json(new { error = "invalid_grant", error_description = "The code is unknown, spent or issued for another request." }, statusCode: 400);
                }
                // The access token is a random string kept in memory that never expires despite
                // expires_in, while the real service issues tokens that do expire.
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = grant.Profile;
                return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600 });
            });

            app.MapGet("/v1.0/me", (HttpRequest request) =>
            {
                var token = request.Headers.Authorization.ToString();
                token = token.StartsWith("Bearer ") ? token.Substring(7) : token;
                return tokens.TryGetValue(token, out var profile)
                    ? Results.Content(profile.ToJsonString(), "application/json")
                    : Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is unknown." } }, statusCode: 401);
            });

            return app;
        }
    }
}
