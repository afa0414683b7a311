/*
 * Holds what is known about a Squarespace site being migrated: details read from a website JSON
 * payload, which input files were supplied, and which API scopes were granted, denied or left
 * unknown. ReadWebsite fills the identity fields from the JSON, normalizing the currency and
 * building SiteUrl only when none is set yet. Satisfies then checks a step's requirement against
 * the file flags or the API sets.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace
{
    public class SiteInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string SiteUrl { get; set; }
        public string CurrencyCode { get; set; }
        public string Language { get; set; }
        public string TimeZone { get; set; }
        public bool SiteDetailsRead { get; set; }
        public ProductsApiVersion ProductsApiVersion { get; set; }
        public int? StorePagesCount { get; set; }
        public bool HasSiteExport { get; set; }
        public bool HasProductsCsv { get; set; }
        public bool HasUrlMappings { get; set; }

        /// <summary>Host of the site URL with "www." stripped, lower-cased.</summary>
        public string Host => GetBareHost(SiteUrl);

        public static string GetBareHost(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var parsed))
                return null;

            return parsed.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? parsed.Host.Substring(4).ToLowerInvariant()
                : parsed.Host.ToLowerInvariant();
        }
        public ISet<StepRequirement> GrantedApis { get; set; } = new HashSet<StepRequirement>();
        public IDictionary<StepRequirement, string> DeniedApis { get; set; } = new Dictionary<StepRequirement, string>();
        public IDictionary<StepRequirement, string> UnknownApis { get; set; } = new Dictionary<StepRequirement, string>();

        /// <summary>
        /// A scope requirement passes when it is granted or its status is unknown. It fails only
        /// when it is in neither GrantedApis nor UnknownApis, so DeniedApis is not consulted here.
        /// </summary>
        public bool Satisfies(StepRequirement requirement) => requirement switch
        {
            StepRequirement.None => true,
            StepRequirement.SiteExportFile => HasSiteExport,
            StepRequirement.ProductsCsvFile => HasProductsCsv,
            StepRequirement.UrlMappingsText => HasUrlMappings,
            _ => GrantedApis.Contains(requirement) || UnknownApis.ContainsKey(requirement)
        };

        /// <summary>
        /// Normalizes a store currency code; returns null unless it's exactly three ASCII
        /// letters (upper-cased).
        /// </summary>
        public static string NormalizeCurrencyCode(string value)
        {
            // Null input stays null through the ?. chain. For example, " usd " becomes "USD",
            // while "US$" or "EURO" give null.
            var code = value?.Trim().ToUpperInvariant();

            return code != null && code.Length == 3 && code.All(c => c is >= 'A' and <= 'Z')
                ? code
                : null;
        }

        public void ReadWebsite(JsonElement json)
        {
            // Falls back to the root element when no "website" property is found, so both a
            // wrapped payload and a bare website object work.
            var site = SquarespaceJson.Get(json, "website") ?? json;

            // These fields are overwritten on every call, unlike SiteUrl below.
            Id = SquarespaceJson.StrAny(site, "id", "websiteId");
            Title = SquarespaceJson.StrAny(site, "siteTitle", "title", "name");
            Language = SquarespaceJson.StrAny(site, "websiteLanguage", "language", "locale");
            TimeZone = SquarespaceJson.StrAny(site, "timeZone", "timezone");
            CurrencyCode = NormalizeCurrencyCode(SquarespaceJson.StrAny(site, "storeCurrency", "currency", "currencyCode"));

            var definedUrl = SquarespaceJson.StrAny(site, "siteUrl", "customUrl", "primaryDomainUrl", "url");
            var customDomain = SquarespaceJson.StrAny(site, "customDomain", "domainName");
            if (string.IsNullOrEmpty(SiteUrl) && !string.IsNullOrEmpty(definedUrl))
                SiteUrl = definedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? definedUrl : "https://" + definedUrl;
            else if (string.IsNullOrEmpty(SiteUrl) && !string.IsNullOrEmpty(customDomain) && Uri.CheckHostName(customDomain) == UriHostNameType.Dns)
                SiteUrl = "https://" + customDomain + "/";

            // Finding either an id or a title is enough to count the details as read.
            SiteDetailsRead = !string.IsNullOrEmpty(Id) || !string.IsNullOrEmpty(Title);
        }
    }
}
