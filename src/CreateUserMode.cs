/*
 * Picks the login command's branch: create a user from the Office 365 id, or link to an existing
 * user.
 */
namespace Office365LoginCommand
{
    public enum CreateUserMode
    {
        [ResourcesDescription(nameof(Resource.Office365LoginCommand_LoginMode_CreateUser))]
        CreateNewUser = 0,
        [ResourcesDescription(nameof(Resource.Office365LoginCommand_LoginMode_RelatedToUser))]
        RelativeToUser = 1
    }
}
