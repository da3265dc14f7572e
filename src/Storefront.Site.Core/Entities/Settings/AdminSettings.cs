/*
 * Per-store admin options. The constructor defaults to ProductWithAlias URL mode, an empty
 * FeaturePolicy and HeaderFeaturePolicy off, and these values hold unless they are set afterwards.
 */
using Storefront.Site.Core.Enums;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Settings
{
    public class AdminSettings
    {
        public AdminSettings()
        {
            ProductUrlMode = ProductUrlMode.ProductWithAlias;
            FeaturePolicy = string.Empty;
            HeaderFeaturePolicy = false;
        }

        public ProductUrlMode ProductUrlMode { get;  set; }

        public string FeaturePolicy { get; set; }

        public bool HeaderFeaturePolicy { get; set; }
    }
}
