/*
 * Holds the HTTP calls and cache bookkeeping behind the two Office 365 commands. Result and its
 * subclasses are JSON shapes whose lowercase property names match the token endpoint and Graph
 * fields, so Json.NET fills them without mapping. The helper builds the authorize URL, exchanges a
 * code for a token and sends generic JSON requests. It keeps two kinds of cache entries: a
 * five-minute state value checked on the callback, and a twenty-minute profile keyed by a GUID
 * that is handed to the bind command.
 */
using GrapeCity.Forguncy.Commands;
using GrapeCity.Forguncy.ServerApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Office365LoginCommand
{ 
    /// <summary>
    /// Filled by the remote service on failure, or by Request for a non-200 status. Callers test
    /// error for null to detect failure.
    /// </summary>
    public class Result
    {
        public string error { get; set; }

        public string error_description { get; set; }
    }

    public class GetAccessTokenResult : Result
    {
        public string access_token { get; set; }
    }

    public class UserInfoResult : Result
    {
        public List<string> businessPhones { get; set; }

        public string displayName { get; set; }

        public string givenName { get; set; }

        public string jobTitle { get; set; }

        public string mail { get; set; }

        public string mobilePhone { get; set; }

        public string officeLocation { get; set; }

        public string preferredLanguage { get; set; }

        public string surname { get; set; }

        public string userPrincipalName { get; set; }

        public string id { get; set; }
    }

    class Offic365LoginHelper
    {
        public static async Task<GetAccessTokenResult> GetAccessToken(IServerCommandExecuteContext dataContext, 
            string code, string state, 
            object tenantIdFormula, object clientIdFormula, object clientSecretFormula)
        {

            var tenantId = dataContext.EvaluateFormula(tenantIdFormula)?.ToString();
            var clientId = dataContext.EvaluateFormula(clientIdFormula)?.ToString();
            var clientSecret = dataContext.EvaluateFormula(clientSecretFormula)?.ToString();

            // The callback URL is the app base, then ServerCommand/, then the running command's
            // name.
            var redirectUrl = dataContext.AppBaseUrl + "ServerCommand/" + dataContext.CurrentServerCommandName;
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "client_id", clientId },
                { "client_secret", clientSecret },
                { "code", code },
                { "redirect_uri", redirectUrl }
            });

            using (var client = new HttpClient())
            {
                // OFFICE365_LOGIN_URL replaces the login host. The tenant id forms the first path
                // segment.
                var msg = new HttpRequestMessage(HttpMethod.Post, $"{Environment.GetEnvironmentVariable("OFFICE365_LOGIN_URL") ?? "https://login.microsoftonline.com"}/{tenantId}/oauth2/v2.0/token");
                msg.Content = content;
                var result = await client.SendAsync(msg);

                // The body is parsed whatever the status, so an error reply fills error and
                // error_description instead of access_token.
                return JsonConvert.DeserializeObject<GetAccessTokenResult>((await result.Content.ReadAsStringAsync()));
            }
        }

        public static string GetRedirectUrl(IServerCommandExecuteContext dataContext, object tenantIdFormula, object clientIdFormula, string state)
        {
            var clientId = dataContext.EvaluateFormula(clientIdFormula)?.ToString();
            var tenantId = dataContext.EvaluateFormula(tenantIdFormula)?.ToString();

            var redirectUrl = dataContext.AppBaseUrl + "ServerCommand/" + dataContext.CurrentServerCommandName;
            // Any query string on the current request is kept in the callback URL. The whole URL
            // is then encoded so it fits as one query value.
            if (dataContext.Context.Request.QueryString.HasValue)
            {
                redirectUrl += dataContext.Context.Request.QueryString.Value;
            }
            redirectUrl = HttpUtility.UrlEncode(redirectUrl);
            // The User.Read scope is the permission the later Graph /me call needs.
            return $"{Environment.GetEnvironmentVariable("OFFICE365_LOGIN_URL") ?? "https://login.microsoftonline.com"}/{tenantId}/oauth2/v2.0/authorize?client_id={clientId}&response_type=code" +
                $"&redirect_uri={redirectUrl}&response_mode=query&state={state}&scope=User.Read";
        }

        public static T Request<T>(string url, object param, bool post = true, string header = null,
            string contentType = "application/json; charset=utf-8") where T: Result
        {
            // This setting applies to the whole process, not just this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;


            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            // With post true the body is sent as a string as given, or else as JSON with default
            // values left out. GET sends no body.
            request.Method = post ? "POST" : "GET";
            if (header != null)
            {
                request.Headers.Add(header);
            }
            request.Accept = "application/json";
            if (post)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                if (param != null)
                {
                    string data;

                    if (param is string)
                    {
                        data = (string)param;
                    }
                    else
                    {
                        data = JsonConvert.SerializeObject(param, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
                    }

                    byte[] postBytes = Encoding.UTF8.GetBytes(data);
                    using (System.IO.Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                    }
                }

            }
            // GetResponse throws WebException for error statuses. The branch below therefore sees
            // only other non-200 replies, and it returns an empty T carrying the status name as
            // error.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                var result = Activator.CreateInstance<T>();
                result.error = response.StatusCode.ToString();
                result.error_description = "";
                return result;
            }

            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                var str = reader.ReadToEnd();

                return JsonConvert.DeserializeObject<T>(str);
            }
        }

        internal static void CacheOffice365UserToken(ICacheService cacheService, string guid, CacheInfo cacheInfo)
        {
            // Entries expire after 20 minutes, which bounds how long the bind page can use the
            // token.
            cacheService.Add(guid, cacheInfo, TimeSpan.FromMinutes(20));
        }

        internal static CacheInfo GetUserFromOffice365UserToken(ICacheService cacheService, string guid)
        {
            return cacheService.Get<CacheInfo>(guid);
        }

        internal static void RemoveUserFromOffice365UserToken(ICacheService cacheService, string guid)
        {
            cacheService.Remove(guid);
        }

        internal static string CreateState(ICacheService cacheService)
        {
            var state = Guid.NewGuid().ToString();
            // The value equals the key, so CheckState only has to confirm that the key still maps
            // to itself.
            cacheService.Add(state, state, TimeSpan.FromMinutes(5));
            return state;
        }

        internal static void CheckState(ICacheService cacheService, string state)
        {
            // Null or empty, expired, and never-issued states all fail with the same exception.
            if (string.IsNullOrEmpty(state) || Object.Equals(cacheService.Get(state), state) == false)
            {
                throw new Exception(Resource.Office365LoginCommand_StateNotMatch);
            }
        }
    }

    class CacheInfo
    {
        public UserInfoResult UserInfo
        {
            get;set;
        }

        public Offic365LoginCommand Command
        {
            get;set;
        }
    }
}
