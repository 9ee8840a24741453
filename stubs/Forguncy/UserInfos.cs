// Stand-in of the host server's user store: users kept in memory, signed in with ASP.NET Core's cookie (form authentication).
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace GrapeCity.Forguncy.ServerApi
{
    public class UserInfos : IUserInfos
    {
        private readonly ConcurrentDictionary<string, UserInfo> users = new ConcurrentDictionary<string, UserInfo>();

        private readonly ConcurrentDictionary<string, string> passwords = new ConcurrentDictionary<string, string>();

        public AuthMode AuthenticationMode { get; set; }

        public Task<bool> ValidateAsync(string userName, string password)
        {
            return Task.FromResult(userName != null && password != null && passwords.TryGetValue(userName, out var stored) && stored == password);
        }

        public UserInfo GetUserInfo(string userName)
        {
            return users.TryGetValue(userName, out var user) ? user : null;
        }

        public Task AddUserAsync(string userName, string password, string email, string fullName, Dictionary<string, string> extendedProperties)
        {
            passwords[userName] = password;
            users[userName] = new UserInfo();
            return UpdateUserAsync(userName, email, fullName, extendedProperties);
        }

        public Task UpdateUserAsync(string userName, string email, string fullName, Dictionary<string, string> extendedProperties)
        {
            var user = users[userName];
            user.Email = email;
            user.FullName = fullName;
            foreach (var property in extendedProperties ?? new Dictionary<string, string>())
            {
                user.Properties[property.Key] = property.Value;
            }
            return Task.CompletedTask;
        }

        public Task LoginAsync(HttpContext context, string userName, bool isPersistent)
        {
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, CookieAuthenticationDefaults.AuthenticationScheme);
            return context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity), new AuthenticationProperties { IsPersistent = isPersistent });
        }

        public string GetUserNameByExtendedProperty(string propertyName, string value)
        {
            return users.FirstOrDefault(user => user.Value.GetPropertyValue(propertyName) == value).Key;
        }
    }
}
