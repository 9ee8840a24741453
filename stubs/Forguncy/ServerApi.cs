// Stand-in of the host server's user and cache API: only the members that the plug-in calls.
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GrapeCity.Forguncy.ServerApi
{
    public enum AuthMode
    {
        UserAndPasswordFormAuthentication,
        WindowsAuthentication
    }

    public interface IUserInfos
    {
        AuthMode AuthenticationMode { get; }

        Task<bool> ValidateAsync(string userName, string password);

        UserInfo GetUserInfo(string userName);

        Task AddUserAsync(string userName, string password, string email, string fullName, Dictionary<string, string> extendedProperties);

        Task UpdateUserAsync(string userName, string email, string fullName, Dictionary<string, string> extendedProperties);

        Task LoginAsync(HttpContext context, string userName, bool isPersistent);

        string GetUserNameByExtendedProperty(string propertyName, string value);
    }

    public interface ICacheService
    {
        void Add(string key, object value, TimeSpan expiration);

        T Get<T>(string key);

        object Get(string key);

        void Remove(string key);
    }

    public class UserInfo
    {
        public string Email { get; set; }

        public string FullName { get; set; }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public string GetPropertyValue(string name)
        {
            return Properties.TryGetValue(name, out var value) ? value : null;
        }
    }
}
