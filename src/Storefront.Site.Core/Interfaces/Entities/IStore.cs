/*
 * Describes the current store's settings, status, checkout and partner data, and per-page settings
 * looked up by page kind or by name.
 */
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Entities.Uris;
using System.ComponentModel;

namespace Storefront.Site.Core.Interfaces.Entities;

public interface IStore
{
    string StoreName { get; set; }
    string Theme { get; set; }
    string Status { get; set; }
    bool IsLocal { get; set; }
    string LocalPath { get; set; }
    string CheckoutUrl { get; set; }
    string CookieDomain { get; set; }
    bool StorefrontCheckout { get; set; }
    string RedirectUrl { get; set; }
    string PartnerAccessToken { get; set; }
    /// <summary>
    /// DefaultValue is component-model metadata only and does not set the property at runtime.
    /// </summary>
    [DefaultValue(false)]
    bool IsPreview { get; set; }
    [DefaultValue(false)]
    bool UseDefaultTemplate { get; set; }
    string OriginalStoreName { get; set; }
    [DefaultValue(false)]
    bool NoScript { get; set; }
    List<PageSetting> PageSettings { get; set; }
    DateTime? LastModified { get; set; }

    /// <summary>
    /// May be null; BaseController falls back to ProductWithAlias when it is.
    /// </summary>
    AdminSettings AdminSettings { get; set; }
    PageSetting GetPageSetting(PageKind pageType);
    PageSetting GetPageSetting(string pageType);
    bool HasCheckoutPage();
}
