/*
 * Holds one store's configuration and looks up its page settings either by page kind or by URL.
 * Both lookups return copies made with PageSetting's copy constructor, so a caller can reassign a
 * copy's fields without changing PageSettings.
 */
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Enums;
using Storefront.Site.Core.Extensions;
using Storefront.Site.Core.Interfaces.Entities;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Settings
{
    public class Store : IStore
    {
        public Store()
        {
            AdminSettings = new AdminSettings();
        }
        public string StoreName { get; set; }

        public string OriginalStoreName { get; set; }

        public string Theme { get; set; }

        public string Status { get; set; }

        public bool IsPreview { get; set; }

        public bool UseDefaultTemplate { get; set; }

        public bool IsLocal { get; set; }

        public string LocalPath { get; set; }

        public string CheckoutUrl { get; set; }

        public string CookieDomain { get; set; }

        public bool StorefrontCheckout { get; set; }

        public string RedirectUrl { get; set; }

        public string PartnerAccessToken { get; set; }

        public List<PageSetting> PageSettings { get; set; }

        public DateTime? LastModified { get; set; }

        public bool NoScript { get; set; }

        public AdminSettings AdminSettings { get; set; } 

        /// <summary>
        /// Takes the first setting whose Type matches the PageKind name, ignoring case; throws when
        /// no page setting has that type.
        /// </summary>
        public PageSetting GetPageSetting(PageKind pageKind) 
            => new (PageSettings.First(x => x.Type.Equals(pageKind.ToString(), StringComparison.InvariantCultureIgnoreCase)));

        public PageSetting GetPageSetting(string url)
        {
            // Only the stored Url is trimmed of slashes, so a setting with Url "/account/" matches
            // "account" but not "/account". No match returns null.
            var setting = PageSettings?.FirstOrDefault(x => x.Url?.Trim('/').Equals(url, StringComparison.InvariantCultureIgnoreCase) ?? false);
            if (setting is null)
            {
                return null;
            }

            return new PageSetting(setting);
        }

        public bool HasCheckoutPage()
        {
            // False when PageSettings is null or contains no Checkout type, compared ignoring
            // case.
            return PageSettings?.Any(p=>p.Type.Equals("Checkout", StringComparison.InvariantCultureIgnoreCase)) ?? false;
        }
    }
}
