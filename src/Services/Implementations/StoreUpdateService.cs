/*
 * Update service for store builds that never reports an update at startup. Store links exist only
 * when CanOpenStore is true, so with the constant false both UpdatesPage and ProductPage are null.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using LanriRel.Services.Interfaces;

namespace LanriRel.Services.Implementations
{
    public sealed class StoreUpdateService : IUpdateService
    {
        internal const bool CanOpenStore = false;

        /// <summary>
        /// The distribution channel of this build, shown after the version in the help window.
        /// </summary>
        internal static string Source => DistributionServices.Channel;

        public Task<bool> CheckForUpdatesOnStartupAsync(Window owner)
            => Task.FromResult(false);

        internal static Uri? BuildStoreUri(bool canOpenStore, bool productPage, string? productId = null)
        {
            if (!canOpenStore) return null;
            if (!productPage) return new Uri("ms-windows-store://downloadsandupdates");
            // The id must be exactly 12 uppercase letters or digits across the whole string, so
            // "ABC123DEF456" passes and a lowercase id gives null.
            return productId is not null && Regex.IsMatch(productId, @"\A[A-Z0-9]{12}\z")
                ? new Uri("ms-windows-store://pdp/?ProductId=" + productId)
                : null;
        }

        internal static Uri? UpdatesPage { get; } = BuildStoreUri(CanOpenStore, false);
        /// <summary>
        /// The id comes from the AssemblyMetadata entry keyed StoreProductId, and is null when that
        /// entry is absent.
        /// </summary>
        internal static Uri? ProductPage { get; } = BuildStoreUri(CanOpenStore, true,
            typeof(StoreUpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "StoreProductId")?.Value);
    }
}
