using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Office365LoginCommand
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class Resource
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Office365LoginCommand.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string BindUserToOffic365Command_Display => ResourceManager.GetString("BindUserToOffic365Command_Display", resourceCulture);

        public static string BindUserToOffic365Command_Error_TokenIsInvalide => ResourceManager.GetString("BindUserToOffic365Command_Error_TokenIsInvalide", resourceCulture);

        public static string BindUserToOffic365Command_Error_TokenIsNull => ResourceManager.GetString("BindUserToOffic365Command_Error_TokenIsNull", resourceCulture);

        public static string BindUserToOffic365Command_Error_UserNameIsNull => ResourceManager.GetString("BindUserToOffic365Command_Error_UserNameIsNull", resourceCulture);

        public static string BindUserToOffic365Command_Error_UserNameOrPassworkIsInvalide => ResourceManager.GetString("BindUserToOffic365Command_Error_UserNameOrPassworkIsInvalide", resourceCulture);

        public static string BindUserToOffic365Command_Office365UserToken => ResourceManager.GetString("BindUserToOffic365Command_Office365UserToken", resourceCulture);

        public static string BindUserToOffic365Command_Password => ResourceManager.GetString("BindUserToOffic365Command_Password", resourceCulture);

        public static string BindUserToOffic365Command_UserName => ResourceManager.GetString("BindUserToOffic365Command_UserName", resourceCulture);

        public static string Command_Category_Office365 => ResourceManager.GetString("Command_Category_Office365", resourceCulture);

        public static string Command_ErrorMessage_OnlySuportFormAuthenticationMode => ResourceManager.GetString("Command_ErrorMessage_OnlySuportFormAuthenticationMode", resourceCulture);

        public static string Office365LoginCommand_ClientId => ResourceManager.GetString("Office365LoginCommand_ClientId", resourceCulture);

        public static string Office365LoginCommand_ClientSecret => ResourceManager.GetString("Office365LoginCommand_ClientSecret", resourceCulture);

        public static string Office365LoginCommand_Display => ResourceManager.GetString("Office365LoginCommand_Display", resourceCulture);

        public static string Office365LoginCommand_DisplayNameColumn => ResourceManager.GetString("Office365LoginCommand_DisplayNameColumn", resourceCulture);

        public static string Office365LoginCommand_GivenNameColumn => ResourceManager.GetString("Office365LoginCommand_GivenNameColumn", resourceCulture);

        public static string Office365LoginCommand_IdColumn => ResourceManager.GetString("Office365LoginCommand_IdColumn", resourceCulture);

        public static string Office365LoginCommand_JobTitleColumn => ResourceManager.GetString("Office365LoginCommand_JobTitleColumn", resourceCulture);

        public static string Office365LoginCommand_LoginMode => ResourceManager.GetString("Office365LoginCommand_LoginMode", resourceCulture);

        public static string Office365LoginCommand_LoginMode_CreateUser => ResourceManager.GetString("Office365LoginCommand_LoginMode_CreateUser", resourceCulture);

        public static string Office365LoginCommand_LoginMode_RelatedToUser => ResourceManager.GetString("Office365LoginCommand_LoginMode_RelatedToUser", resourceCulture);

        public static string Office365LoginCommand_MobilePhoneColumn => ResourceManager.GetString("Office365LoginCommand_MobilePhoneColumn", resourceCulture);

        public static string Office365LoginCommand_RelativeUserPageName => ResourceManager.GetString("Office365LoginCommand_RelativeUserPageName", resourceCulture);

        public static string Office365LoginCommand_StateNotMatch => ResourceManager.GetString("Office365LoginCommand_StateNotMatch", resourceCulture);

        public static string Office365LoginCommand_SurnameColumn => ResourceManager.GetString("Office365LoginCommand_SurnameColumn", resourceCulture);

        public static string Office365LoginCommand_TenantId => ResourceManager.GetString("Office365LoginCommand_TenantId", resourceCulture);
    }
}
