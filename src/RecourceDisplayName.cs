/*
 * Attributes that take a resource key instead of display text and look up the localized string.
 * Display name and description are looked up on every read, so they follow the current UI culture.
 * The category is looked up once, when the attribute is constructed.
 */
using System.ComponentModel;

namespace Office365LoginCommand
{
    public class ResourcesDisplayNameAttribute : DisplayNameAttribute
    {
        public ResourcesDisplayNameAttribute(string displayName) : base(displayName)
        {
        }
        public override string DisplayName => Resource.ResourceManager.GetString(base.DisplayName);
    }

    public class ResourcesCategoryAttribute : CategoryAttribute
    {
        public ResourcesCategoryAttribute(string category) : base(Resource.ResourceManager.GetString(category))
        {
        }
    }

    public class ResourcesDescriptionAttribute : DescriptionAttribute
    {
        public ResourcesDescriptionAttribute(string description) : base(description)
        {
        }
        public override string Description => Resource.ResourceManager.GetString(base.Description);
    }

}
