/*
 * Links an existing local account to an Office 365 profile that the login command left in the
 * cache. It checks the token and user name, verifies the password, and then loads the cached
 * profile. It writes that profile into the user's extended properties, with the Office 365 id
 * under the configured id column. It then signs the user in and removes the cache entry, so each
 * token works for one successful bind.
 */
using GrapeCity.Forguncy.Commands;
using GrapeCity.Forguncy.Plugin;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web;

namespace Office365LoginCommand
{
    [Icon("pack://application:,,,/Office365LoginCommand;component/Resources/Bind user to office 365.png")]
    [ResourcesCategory(nameof(Resource.Command_Category_Office365))]
    public class BindUserToOffic365Command : Command, ICommandExecutableInServerSideAsync
    {
        public override string ToString()
        {
            return Resource.BindUserToOffic365Command_Display;
        }

        public override CommandScope GetCommandScope()
        {
            return CommandScope.Server;
        }

        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.BindUserToOffic365Command_Office365UserToken))]
        public object Office365UserToken
        {
            get;set;
        }

        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.BindUserToOffic365Command_UserName))]
        public object UserName
        {
            get; set;
        }

        [FormulaProperty]
        [DefaultValue(null)]
        [Required]
        [ResourcesDisplayName(nameof(Resource.BindUserToOffic365Command_Password))]
        public object Password { get; set; }

        public async Task<ExecuteResult> ExecuteAsync(IServerCommandExecuteContext dataContext)
        {
            // Each formula is evaluated to text. A null token or user name stops the command with
            // error code 1 or 2 before anything is looked up.
            var userTokenValue = dataContext.EvaluateFormula(Office365UserToken)?.ToString();
            var userName = dataContext.EvaluateFormula(UserName)?.ToString();
            var password = dataContext.EvaluateFormula(Password)?.ToString();

            if (userTokenValue == null)
            {
                return new ExecuteResult()
                {
                    ErrCode = 1,
                    Message = Resource.BindUserToOffic365Command_Error_TokenIsNull
                };
            }

            if (userName == null)
            {
                return new ExecuteResult()
                {
                    ErrCode = 2,
                    Message = Resource.BindUserToOffic365Command_Error_UserNameIsNull
                };
            }

            // The password is checked before the token is read. A wrong password returns code 3
            // and leaves the cached profile in place for another try while its cache entry lives.
            if ((await dataContext.UserInfos.ValidateAsync(userName, password)) == false)
            {
                return new ExecuteResult()
                {
                    ErrCode = 3,
                    Message = Resource.BindUserToOffic365Command_Error_UserNameOrPassworkIsInvalide
                };
            }

            // The token is the GUID key under which the login command cached the Graph profile and
            // the command instance that produced it. An expired or unknown key gives null.
            var userInfo = Offic365LoginHelper.GetUserFromOffice365UserToken(dataContext.CacheService, userTokenValue);
            if (userInfo == null)
            {
                return new ExecuteResult()
                {
                    ErrCode = 3,
                    Message = Resource.BindUserToOffic365Command_Error_TokenIsInvalide
                };
            }

            var user = dataContext.UserInfos.GetUserInfo(userName);
            var properties = userInfo.Command.CreateExtendedProperties(userInfo.UserInfo);
            // Storing the Office 365 id under IdColumn is what lets the login command's later
            // lookup by extended property find this user and sign in directly.
            properties[userInfo.Command.IdColumn] = userInfo.UserInfo.id;

            // With no display name column, the Office 365 display name replaces the user's full
            // name. With one, the full name is kept and the display name goes into that column.
            // The stored email is kept in both cases.
            if (string.IsNullOrEmpty(userInfo.Command.DisplayNameColumn))
            {              
                await dataContext.UserInfos.UpdateUserAsync(userName, user.Email, userInfo.UserInfo.displayName, properties);
            }
            else
            {
                properties[userInfo.Command.DisplayNameColumn] = userInfo.UserInfo.displayName;
                await dataContext.UserInfos.UpdateUserAsync(userName, user.Email, user.FullName, properties);
            }

            await dataContext.UserInfos.LoginAsync(dataContext.Context, userName, false);

            // Removed only after the update and login succeed, so reusing the same token
            // afterwards fails with the invalid-token error.
            Offic365LoginHelper.RemoveUserFromOffice365UserToken(dataContext.CacheService, userTokenValue);

            return new ExecuteResult();
        }
    }
}
