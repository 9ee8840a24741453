/*
 * Drives both login commands against the sign-in server. It covers the first leg that redirects to
 * authorize and caches the state, and a callback that creates or refreshes a local user in
 * new-user mode. In related-user mode, it checks that a bound user is signed in and an unbound
 * account is sent to the bind page. It also checks that a forged state, a rejected code, or
 * Windows authentication stops the sign-in. Each test starts from a fresh host, so changes to
 * users or AuthenticationMode stay within that test.
 */
using GrapeCity.Forguncy.ServerApi;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Office365LoginCommand.Tests
{
    [Collection("sign-in")]
    public class LoginTests : Site
    {
        [Fact]
        public async Task NewUserModeCreatesSignsInAndUpdatesTheUser()
        {
            // A call without a code starts the first leg, and the authorize path carries the
            // tenant id configured for the command.
            var authorize = (await Client.GetAsync("ServerCommand/Office365Login")).Headers.Location;
            var query = HttpUtility.ParseQueryString(authorize.Query);
            Assert.EndsWith("/5f1c2b7e-3a4d-4e8f-9b0a-1c2d3e4f5a6b/oauth2/v2.0/authorize", authorize.AbsolutePath);
            Assert.Equal(Client.BaseAddress + "ServerCommand/Office365Login", query["redirect_uri"]);
            // The state is cached under its own value, which lets the callback check that it
            // issued that state.
            Assert.Equal(query["state"], Cache.Get(query["state"]));

            var callback = await SignInAsync("Office365Login", "adele@contoso.test", "Adele-pass1");
            Assert.Equal(Client.BaseAddress, callback.Headers.Location);
            // An expires attribute shows the cookie is persistent rather than a session cookie.
            Assert.Contains("expires=", callback.Headers.GetValues("Set-Cookie").Single());
            // In new-user mode the local user name is the Office 365 profile id, AdeleId, not the
            // sign-in address.
            Assert.Equal("Signed in as " + Site.AdeleId, await WhoAsync());
            var user = Users.GetUserInfo(Site.AdeleId);
            Assert.Equal("Adele Vance", user.FullName);
            Assert.Equal(new[] { "Adele", "Vance", "Retail Manager", "+1 425 555 0109" },
                new[] { "GivenName", "Surname", "JobTitle", "MobilePhone" }.Select(user.GetPropertyValue));

            // After a local edit, a second sign-in restores FullName and JobTitle from Office 365
            // but leaves the local Email as it is.
            await Users.UpdateUserAsync(Site.AdeleId, "adele@example.com", "Adele", new Dictionary<string, string> { { "JobTitle", "Clerk" } });
            await SignInAsync("Office365Login", "adele@contoso.test", "Adele-pass1");
            user = Users.GetUserInfo(Site.AdeleId);
            Assert.Equal(("adele@example.com", "Adele Vance", "Retail Manager"), (user.Email, user.FullName, user.GetPropertyValue("JobTitle")));
        }

        [Fact]
        public async Task RelatedUserModeSignsInTheBoundUserOrSendsTheAccountToTheBindPage()
        {
            // Setting Office365Id by hand binds Adele's Office 365 id to alice, so related-user
            // mode signs alice in.
            await Users.UpdateUserAsync("alice", "alice@example.com", "Alice Local", new Dictionary<string, string> { { "Office365Id", Site.AdeleId } });
            var bound = await SignInAsync("Office365LoginRelativeToUser", "adele@contoso.test", "Adele-pass1");
            Assert.Equal(Client.BaseAddress, bound.Headers.Location);
            Assert.Equal("Signed in as alice", await WhoAsync());

            var unbound = (await SignInAsync("Office365LoginRelativeToUser", "megan@contoso.test", "Megan-pass1")).Headers.Location;
            // An unbound account goes to the BindUser page with a cached token, and the page
            // echoes that token in its hidden field.
            Assert.Equal(Client.BaseAddress + "BindUser", unbound.GetLeftPart(System.UriPartial.Path));
            var token = HttpUtility.ParseQueryString(unbound.Query)["Office365UserToken"];
            Assert.NotNull(Cache.Get(token));
            Assert.Contains(token, await Client.GetStringAsync(unbound));
        }

        [Fact]
        public async Task StateTokenErrorsAndOtherAuthenticationModesStopTheSignIn()
        {
            // A state that was never cached makes the command throw, and the host turns the
            // exception into a 500 with the message as the body.
            var wrongState = await Client.GetAsync("ServerCommand/Office365Login?code=abc&state=forged");
            Assert.Equal(HttpStatusCode.InternalServerError, wrongState.StatusCode);
            Assert.Equal(Resource.Office365LoginCommand_StateNotMatch, await wrongState.Content.ReadAsStringAsync());

            // Here the state is genuine but the code is unknown, so the token endpoint's
            // invalid_grant comes back as errCode 1 rather than as an exception.
            var state = HttpUtility.ParseQueryString((await Client.GetAsync("ServerCommand/Office365Login")).Headers.Location.Query)["state"];
            var tokenError = await Client.GetStringAsync("ServerCommand/Office365Login?code=unknown&state=" + state);
            Assert.StartsWith("{\"errCode\":1,\"message\":\"invalid_grant:", tokenError);

            // In Windows authentication mode the command answers 200 with an error message instead
            // of redirecting.
            Users.AuthenticationMode = AuthMode.WindowsAuthentication;
            var otherMode = await Client.GetAsync("ServerCommand/Office365Login");
            Assert.Equal(HttpStatusCode.OK, otherMode.StatusCode);
            Assert.Contains(Resource.Command_ErrorMessage_OnlySuportFormAuthenticationMode, await otherMode.Content.ReadAsStringAsync());
        }
    }
}
