/*
 * Shared test plumbing. A collection fixture starts the sign-in server once for the "sign-in"
 * collection and publishes its address in two environment variables. Site is the base class for
 * test classes. Because xUnit makes a new instance for each test, every test gets its own
 * ExampleHost, client, cookie jar and in-memory users and cache. SignInAsync walks the whole
 * authorization code round trip for a given command and account.
 */
using GrapeCity.Forguncy.Commands;
using GrapeCity.Forguncy.ServerApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Office365LoginExample;
using Office365SignInStandIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Office365LoginCommand.Tests
{
    // Starts the sign-in stand-in once on a free loopback port and points the plug-in at it.
    public class SignInStandInFixture : IAsyncLifetime
    {
        private WebApplication standIn;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port, and Urls reports the port
            // actually bound once StartAsync has finished.
            standIn = SignInStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await standIn.StartAsync();
            // Both variables get the same address because the one server handles the authorize and
            // token routes as well as /v1.0/me.
            Environment.SetEnvironmentVariable("OFFICE365_LOGIN_URL", standIn.Urls.Single());
            Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", standIn.Urls.Single());
        }

        public Task DisposeAsync()
        {
            return standIn.StopAsync();
        }
    }

    /// <summary>
    /// The name must match the [Collection("sign-in")] attribute, and xUnit runs tests in one
    /// collection one after another, which keeps these process-wide environment variables stable.
    /// </summary>
    [CollectionDefinition("sign-in")]
    public class SignInCollection : ICollectionFixture<SignInStandInFixture>
    {
    }

    // A fresh example host on a free loopback port, with a browser-like client that keeps cookies and does not follow redirects.
    public class Site : IAsyncLifetime
    {
        /// <summary>
        /// These are the Office 365 profile ids the tests expect for the Adele and Megan accounts.
        /// </summary>
        public const string AdeleId = "0b9c5a3e-6f2d-4a71-8e1b-2c4d6f8a0b1c";
        public const string MeganId = "7e4a1d2c-9b3f-4c56-a0d8-3e5f7a9b1c2d";

        private WebApplication host;

        /// <summary>
        /// Redirects are not followed, so tests can read Location headers, and the cookie container
        /// carries the sign-in cookie into later requests such as WhoAsync.
        /// </summary>
        public HttpClient Client { get; } = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });

        /// <summary>
        /// These resolve the singletons registered by ExampleHost, so tests read and change the
        /// host's own state.
        /// </summary>
        public UserInfos Users => host.Services.GetRequiredService<UserInfos>();

        public CacheService Cache => host.Services.GetRequiredService<CacheService>();

        public Dictionary<string, Command> Commands => host.Services.GetRequiredService<Dictionary<string, Command>>();

        public async Task InitializeAsync()
        {
            host = ExampleHost.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await host.StartAsync();
            // The trailing slash makes relative paths such as "ServerCommand/Office365Login"
            // resolve under the root instead of replacing its last segment.
            Client.BaseAddress = new Uri(host.Urls.Single() + "/");
        }

        public async Task DisposeAsync()
        {
            await host.StopAsync();
        }

        // Runs the first leg, signs in at the stand-in's form and returns the callback's response.
        public async Task<HttpResponseMessage> SignInAsync(string command, string account, string password)
        {
            // The first leg answers with a redirect to the sign-in server's authorize URL, whose
            // query holds the client_id, redirect_uri and state to post back.
            var authorize = (await Client.GetAsync("ServerCommand/" + command)).Headers.Location;
            var query = HttpUtility.ParseQueryString(authorize.Query);
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", query["client_id"] }, { "redirect_uri", query["redirect_uri"] }, { "state", query["state"] },
                { "account", account }, { "password", password }
            });
            // The form is posted to the authorize path without its query, and the absolute address
            // bypasses the client's BaseAddress.
            var signedIn = await Client.PostAsync(authorize.GetLeftPart(UriPartial.Path), form);
            // On success, the sign-in server redirects to redirect_uri with code and state, so
            // following it runs the command's callback leg.
            return await Client.GetAsync(signedIn.Headers.Location);
        }

        public Task<string> WhoAsync()
        {
            // An empty path resolves to BaseAddress, the home page that reports who is signed in.
            return Client.GetStringAsync("");
        }
    }
}
