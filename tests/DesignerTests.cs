/*
 * Checks the designer-facing metadata of the two commands without starting any server. It covers
 * the names given by ToString, the server scope, the "Office 365" category, a display name on
 * every property, and a description on each CreateUserMode value. It also checks that the
 * related-user settings are visible only once LoginMode is RelativeToUser. Because it is not in
 * the "sign-in" collection, it needs no sign-in server.
 */
using GrapeCity.Forguncy.Commands;
using Office365LoginCommand;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Office365LoginCommand.Tests
{
    public class DesignerTests
    {
        [Fact]
        public void NamesComeFromResourcesAndRelatedUserPropertiesShowOnlyInRelatedUserMode()
        {
            var login = new Offic365LoginCommand();
            var bind = new BindUserToOffic365Command();
            Assert.Equal("Sign in with Office 365", login.ToString());
            Assert.Equal("Bind user to Office 365", bind.ToString());
            foreach (var command in new Command[] { login, bind })
            {
                Assert.Equal(CommandScope.Server, command.GetCommandScope());
                Assert.Equal("Office 365", TypeDescriptor.GetAttributes(command).OfType<CategoryAttribute>().Single().Category);
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(command))
                {
                    Assert.NotNull(property.DisplayName);
                }
            }
            foreach (var mode in new[] { CreateUserMode.CreateNewUser, CreateUserMode.RelativeToUser })
            {
                var description = typeof(CreateUserMode).GetField(mode.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                Assert.NotNull(((DescriptionAttribute)description.Single()).Description);
            }

            // A new command's default LoginMode hides these three settings, while ClientId is
            // shown in either mode.
            var hidden = new[] { "RelativeUserPageName", "DisplayNameColumn", "IdColumn" };
            Assert.All(hidden, name => Assert.False(login.GetDesignerPropertyVisible(name, CommandScope.Server)));
            Assert.True(login.GetDesignerPropertyVisible("ClientId", CommandScope.Server));
            login.LoginMode = CreateUserMode.RelativeToUser;
            Assert.All(hidden, name => Assert.True(login.GetDesignerPropertyVisible(name, CommandScope.Server)));
        }
    }
}
