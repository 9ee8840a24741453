/*
 * Runs an OAuth 2.0 authorization-code sign-in against the Microsoft identity platform and maps
 * the result to a local account. A first call with no code parameter caches a random state and
 * redirects the browser to the authorize endpoint, which sends it back to this same server command
 * with code and state. The callback checks the state, exchanges the code for an access token and
 * reads the profile from Microsoft Graph. It then either creates or updates a user named by the
 * Office 365 id, or signs in the user whose id column holds that id. In that second mode an
 * unmatched profile is parked in the cache, and the browser goes to a page where the bind command
 * finishes the link.
 */
using GrapeCity.Forguncy.Commands;
using GrapeCity.Forguncy.Plugin;
using GrapeCity.Forguncy.ServerApi;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace Office365LoginCommand
{
    [Icon("pack://application:,,,/Office365LoginCommand;component/Resources/Icon.png")]
    [ResourcesCategory(nameof(Resource.Command_Category_Office365))]
    public class Offic365LoginCommand : Command, ICommandExecutableInServerSideAsync
    {
        public override string ToString()
        {
            return Resource.Office365LoginCommand_Display;
        }

        public override CommandScope GetCommandScope()
        {
            return CommandScope.Server;
        }

        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_ClientId))]
        public object ClientId
        {
            get; set;
        }

        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_TenantId))]
        public object TenantId
        {
            get; set;
        }


        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_ClientSecret))]
        public object ClientSecret
        {
            get; set;
        }

        [DefaultValue(CreateUserMode.CreateNewUser)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_LoginMode))]
        public CreateUserMode LoginMode
        {
            get;set;
        }

        /// <summary>
        /// Page the browser is sent to when no local user carries the Office 365 id. The page
        /// receives the cache key in the Office365UserToken query parameter.
        /// </summary>
        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_RelativeUserPageName))]
        [Required]
        public string RelativeUserPageName
        {
            get;set;
        }

        /// <summary>
        /// Extended property that holds the Office 365 id. It is used here to find a linked user,
        /// and by the bind command to store the id.
        /// </summary>
        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_IdColumn))]
        [Required]
        public string IdColumn
        {
            get;set;
        }

        /// <summary>
        /// Read only by the bind command. When it is empty, the display name goes into the user's
        /// full name instead.
        /// </summary>
        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_DisplayNameColumn))]
        public string DisplayNameColumn
        {
            get; set;
        }

        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_SurnameColumn))]
        public string SurnameColumn
        {
            get;set;
        }

        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_GivenNameColumn))]
        public string GivenNameColumn
        {
            get;set;
        }

        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_JobTitleColumn))]
        public string JobTitleColumn
        {
            get;set;
        }

        [DefaultValue(null)]
        [ResourcesDisplayName(nameof(Resource.Office365LoginCommand_MobilePhoneColumn))]
        public string MobilePhoneColumn
        {
            get;set;
        }

        public async Task<ExecuteResult> ExecuteAsync(IServerCommandExecuteContext dataContext)
        {

            // Only form authentication is handled. Any other mode returns a message with no error
            // code and no redirect.
            if (dataContext.UserInfos.AuthenticationMode != AuthMode.UserAndPasswordFormAuthentication)
            {
                return new ExecuteResult()
                {
                    Message = Resource.Command_ErrorMessage_OnlySuportFormAuthenticationMode
                };
            }

            string code = null;
            // The authorize request asks for response_mode=query, so code and state come back as
            // parameters, and a code marks the callback leg.
            if (dataContext.Parameters.ContainsKey("code"))
            {
                code = dataContext.Parameters["code"].ToString();
            }

            if (code != null)
            {
                return await ProcessLoginAsync(dataContext, code);
            }

            // The state lives 5 minutes in the cache. The callback must arrive within that window
            // or CheckState throws.
            var state = Offic365LoginHelper.CreateState(dataContext.CacheService);
            var url = Offic365LoginHelper.GetRedirectUrl(dataContext, TenantId, ClientId, state);

            dataContext.Context.Response.Redirect(url);
            // Writing the result is turned off so that the redirect is the whole response.
            return new ExecuteResult()
            {
                AllowWriteResultToResponse = false
            };
        }

        private async Task<ExecuteResult> ProcessLoginAsync(IServerCommandExecuteContext dataContext, string code)
        {
            string state = null;
            if (dataContext.Parameters.ContainsKey("state"))
            {
                state = dataContext.Parameters["state"]?.ToString();
            }
            // Throws instead of returning an ExecuteResult when the state is missing or not found
            // in the cache.
            Offic365LoginHelper.CheckState(dataContext.CacheService, state);

            var baseUrl = dataContext.AppBaseUrl;
            // A failed exchange comes back as JSON with error and error_description. These land on
            // the Result base and are turned into an error result.
            var getResult = await Offic365LoginHelper.GetAccessToken(dataContext, code, state, TenantId, ClientId, ClientSecret);
            if (getResult.error != null)
            {
                return CreateErrorExecuteResult(getResult);
            }

            // WebHeaderCollection.Add splits this line at the first colon into header name and
            // value.
            var authorization = "Authorization:" + getResult.access_token;
            var url = (System.Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com") + "/v1.0/me";

            var userInfoResult = Offic365LoginHelper.Request<UserInfoResult>(url, null, false, authorization);
            if (userInfoResult.error != null)
            {
                return CreateErrorExecuteResult(userInfoResult);
            }

            if (LoginMode == CreateUserMode.CreateNewUser)
            {
                await CreateOrUpdateUserAsync(dataContext.UserInfos, userInfoResult);
                // In this mode the Office 365 id is itself the local user name, so the login uses
                // it directly.
                await dataContext.UserInfos.LoginAsync(dataContext.Context, userInfoResult.id, true);

                dataContext.Context.Response.Redirect(baseUrl);
                return new ExecuteResult()
                {
                    AllowWriteResultToResponse = false
                };
            }
            else
            {
                var userName = FindUserByOffice365Id(dataContext, userInfoResult.id);
                if (userName != null)
                {
                    await dataContext.UserInfos.LoginAsync(dataContext.Context, userName, true);

                    dataContext.Context.Response.Redirect(baseUrl);
                    return new ExecuteResult()
                    {
                        AllowWriteResultToResponse = false
                    };
                }

                // A fresh GUID is the short-lived key for the cached profile and this command
                // instance. The bind command gets it back through the page URL.
                var identity = System.Guid.NewGuid().ToString();

                Offic365LoginHelper.CacheOffice365UserToken(dataContext.CacheService, identity, new CacheInfo()
                {
                    UserInfo = userInfoResult,
                    Command = this
                });

                // The page name is escaped as one path segment after the app base URL. For
                // example, Bind Page becomes Bind%20Page, followed by ?Office365UserToken= and the
                // GUID.
                dataContext.Context.Response.Redirect(dataContext.AppBaseUrl + System.Uri.EscapeDataString(RelativeUserPageName) + "?Office365UserToken=" + identity);

                return new ExecuteResult()
                {
                    AllowWriteResultToResponse = false
                };

            }
        }

        private string FindUserByOffice365Id(IServerCommandExecuteContext dataContext, string office365Id)
        {
            return dataContext.UserInfos.GetUserNameByExtendedProperty(IdColumn, office365Id);
        }

        private async Task CreateOrUpdateUserAsync(IUserInfos userInfos, UserInfoResult userInfoResult)
        {
            var extendedProperties = CreateExtendedProperties(userInfoResult);

            var existingUser = userInfos.GetUserInfo(userInfoResult.id);
            if (existingUser == null)
            {
                // A new user gets a random password: the first 14 characters of a GUID (8 hex
                // digits, dash, 4 hex digits, dash) plus 1_a, 17 characters in all.
                await userInfos.AddUserAsync(userInfoResult.id, System.Guid.NewGuid().ToString().Substring(0, 14) + "1_a", "example@example.com", userInfoResult.displayName, extendedProperties);
            }
            else
            {
                // The update is skipped only when the full name and every mapped property already
                // match as strings. Any difference rewrites all mapped properties and the full
                // name, keeping the stored email.
                if (existingUser.FullName == userInfoResult.displayName)
                {
                    var same = true;
                    foreach (var i in extendedProperties)
                    {
                        if (i.Value?.ToString() != existingUser.GetPropertyValue(i.Key))
                        {
                            same = false;
                        }
                    }

                    if (same == true)
                    {
                        return;
                    }
                }

                await userInfos.UpdateUserAsync(userInfoResult.id, existingUser.Email, userInfoResult.displayName, extendedProperties);
            }
        }

        /// <summary>
        /// Only columns with a configured name are included, so with none set the dictionary is
        /// empty. Keys are written in the order given name, job title, mobile phone, surname, so
        /// the later one wins on a shared column. For example, GivenNameColumn and SurnameColumn
        /// both set to Name leave Name holding the surname.
        /// </summary>
        internal Dictionary<string, string> CreateExtendedProperties(UserInfoResult userInfoResult)
        {
            var extendedProperties = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(GivenNameColumn))
            {
                extendedProperties[GivenNameColumn] = userInfoResult.givenName;
            }
            if (!string.IsNullOrEmpty(JobTitleColumn))
            {
                extendedProperties[JobTitleColumn] = userInfoResult.jobTitle;
            }
            if (!string.IsNullOrEmpty(MobilePhoneColumn))
            {
                extendedProperties[MobilePhoneColumn] = userInfoResult.mobilePhone;
            }
            if (!string.IsNullOrEmpty(SurnameColumn))
            {
                extendedProperties[SurnameColumn] = userInfoResult.surname;
            }

            return extendedProperties;
        }

        /// <summary>
        /// Joins the two fields with a colon under error code 1. For example, error invalid_grant
        /// with description bad code gives invalid_grant:bad code.
        /// </summary>
        private static ExecuteResult CreateErrorExecuteResult(Result result)
        {
            return new ExecuteResult()
            {
                ErrCode = 1,
                Message = result.error + ":" + result.error_description
            };
        }

        public override bool GetDesignerPropertyVisible(string propertyName, CommandScope commandScope)
        {
            // These three settings matter only when linking to existing users, so the designer
            // hides them in create mode.
            if (propertyName == nameof(RelativeUserPageName) || propertyName == nameof(DisplayNameColumn) || propertyName == nameof(IdColumn))
            {
                if (LoginMode == CreateUserMode.CreateNewUser)
                {
                    return false;
                }
            }
            return base.GetDesignerPropertyVisible(propertyName, commandScope);
        }
    }
}
