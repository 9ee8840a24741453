/*
 * Tests the bind command end to end. Each test signs an Office 365 account in through the
 * related-user login command, takes the Office365UserToken from the bind-page redirect, and calls
 * ServerCommand/BindUserToOffice365 with query parameters. Results are checked through the JSON
 * errCode prefix, the home page's signed-in text, and the host's user store and cache reached
 * through Site. The "sign-in" collection supplies the running sign-in server, and each test gets
 * its own host, so a token or binding made in one test is never seen by another.
 */
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Office365LoginCommand.Tests
{
    [Collection("sign-in")]
    public class BindTests : Site
    {
        /// <summary>
        /// The account must not yet be bound, so the callback redirects to the bind page, and the
        /// token is read from that redirect's query.
        /// </summary>
        private async Task<string> TokenForAsync(string account, string password)
        {
            var bindPage = (await SignInAsync("Office365LoginRelativeToUser", account, password)).Headers.Location;
            return HttpUtility.ParseQueryString(bindPage.Query)["Office365UserToken"];
        }

        [Fact]
        public async Task BindStoresTheAccountSignsInAndSpendsTheToken()
        {
            var token = await TokenForAsync("megan@contoso.test", "Megan-pass1");
            var bind = "ServerCommand/BindUserToOffice365?Office365UserToken=" + token + "&UserName=alice&Password=Alice-pass1";
            // errCode 0 is success, and the lower-case key comes from the camelCase JSON that the
            // host writes.
            Assert.StartsWith("{\"errCode\":0,", await Client.GetStringAsync(bind));
            Assert.Equal("Signed in as alice", await WhoAsync());
            // With the configured DisplayNameColumn, the Office 365 name goes into the
            // Office365Name property and FullName keeps the local value.
            var alice = Users.GetUserInfo("alice");
            Assert.Equal(("Alice Local", Site.MeganId, "Megan Bowen"), (alice.FullName, alice.GetPropertyValue("Office365Id"), alice.GetPropertyValue("Office365Name")));
            // A successful bind removes the token from the cache, so replaying the same request
            // gives errCode 3, the same code as an unknown token.
            Assert.Null(Cache.Get(token));
            Assert.StartsWith("{\"errCode\":3,", await Client.GetStringAsync(bind));

            // Megan's account is now bound to alice, so signing in again skips the bind page and
            // redirects home with a sign-in cookie.
            var again = await SignInAsync("Office365LoginRelativeToUser", "megan@contoso.test", "Megan-pass1");
            Assert.Equal(Client.BaseAddress, again.Headers.Location);
            Assert.True(again.Headers.Contains("Set-Cookie"));

            ((Offic365LoginCommand)Commands["Office365LoginRelativeToUser"]).DisplayNameColumn = null;
            // With DisplayNameColumn cleared, a new bind to the same user writes the Office 365
            // display name into FullName instead.
            token = await TokenForAsync("adele@contoso.test", "Adele-pass1");
            await Client.GetStringAsync("ServerCommand/BindUserToOffice365?Office365UserToken=" + token + "&UserName=alice&Password=Alice-pass1");
            Assert.Equal("Adele Vance", Users.GetUserInfo("alice").FullName);
        }

        [Fact]
        public async Task BindRefusesMissingTokenMissingUserWrongPasswordAndUnknownToken()
        {
            var token = await TokenForAsync("megan@contoso.test", "Megan-pass1");
            // errCode 1 means no token, 2 means no user name, and 3 covers both a wrong password
            // and a token that is not in the cache.
            foreach (var (query, errCode) in new[]
            {
                ("UserName=alice&Password=Alice-pass1", 1),
                ("Office365UserToken=" + token + "&Password=Alice-pass1", 2),
                ("Office365UserToken=" + token + "&UserName=alice&Password=wrong", 3),
                ("Office365UserToken=unknown&UserName=alice&Password=Alice-pass1", 3)
            })
            {
                Assert.StartsWith("{\"errCode\":" + errCode + ",", await Client.GetStringAsync("ServerCommand/BindUserToOffice365?" + query));
            }
            Assert.Equal("Nobody is signed in.", await WhoAsync());
            // None of the refused requests spends the token, so it is still cached.
            Assert.NotNull(Cache.Get(token));
        }
    }
}
