using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.Licensing.Core;
using Lordador.UI.Helpers;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Licensing;
using SmartBrowse.UI.Views;

namespace SmartBrowse.UI.Upgrade
{
    /// <summary>
    /// One feature bullet in the overlay: a number, a short title, and the one-line promise.
    /// Localized at construction time, so bullets resolve when the panel opens.
    /// </summary>
    public sealed class UpgradeFeature
    {
        /// <summary>
        /// Display number of the bullet, e.g. "01"; kept as text so leading zeros survive.
        /// </summary>
        public string Number { get; }
        public string Title { get; }
        public string Body { get; }

        public UpgradeFeature(string number, string title, string body)
        {
            Number = number;
            Title = title;
            Body = body;
        }
    }

    /// <summary>
    /// The free-tier "this needs an upgrade" decision, in one place:
    /// when <paramref name="slug"/> is granted there is no overlay and the caller proceeds;
    /// otherwise the overlay opens instead and the caller stops.
    /// Ungated contexts (no license service registered) proceed.
    /// </summary>
    public static class UpgradeGate
    {
        /// <summary>Returns true when the caller may proceed; false after the overlay was shown.</summary>
        public static bool Allow(string slug, UpgradeOverlayViewModel pitch)
        {
            // With no license service registered the action is not gated, so the caller always
            // proceeds.
            var license = ServiceLocator.GetServiceOrDefault<ILicenseService>();
            if (license == null || license.IsModuleEntitled(slug)) return true;
            // A new window each time, since each carries the pitch for one blocked action.
            var window = new UpgradeWindow(pitch);
            // Registered with the browser window manager before showing it, so it is tracked with
            // the other windows.
            BrowserWindowManager.Register(window);
            window.Show();
            // False tells the caller the action was blocked and the overlay is now up.
            return false;
        }
    }

    /// <summary>
    /// Shown when an entitlement-gated action is blocked: a short pitch, three value bullets,
    /// one Upgrade button and an optional demo link.
    /// </summary>
    public partial class UpgradeOverlayViewModel : ObservableObject
    {
        /// <summary>Store pricing page for the library product.</summary>
        private static string PortalUrl => SiteLinks.LibraryPricing;

        private readonly string _demoUrl;

        private static string L(string key) => LocalizationService.GetString(key);

        public string Title { get; }
        public string Pitch { get; }
        public IReadOnlyList<UpgradeFeature> Features { get; }

        /// <summary>Hide the hero "Watch the demo" control when no demo link was passed.</summary>
        public bool HasDemo => !string.IsNullOrWhiteSpace(_demoUrl);

        /// <summary>
        /// Core builder: title and bullets follow from the topic; <paramref name="pitchOverride"/>
        /// replaces just the pitch line, otherwise the default per-topic pitch is used.
        /// </summary>
        public UpgradeOverlayViewModel(UpgradeTopic topic, string? pitchOverride = null, string? demoUrl = null)
        {
            // A null demo link becomes empty, so HasDemo is false and WatchDemo does nothing.
            _demoUrl = demoUrl ?? string.Empty;
            var (titleKey, pitchKey, prefix) = KeysFor(topic);
            Title = L(titleKey);
            // An override replaces only the pitch; title and bullets still follow the topic.
            Pitch = pitchOverride ?? L(pitchKey);
            // There are always exactly three bullets; each topic needs keys from _F1_ to _F3_
            // under its prefix.
            Features = new[]
            {
                new UpgradeFeature("01", L(prefix + "_F1_Title"), L(prefix + "_F1_Body")),
                new UpgradeFeature("02", L(prefix + "_F2_Title"), L(prefix + "_F2_Body")),
                new UpgradeFeature("03", L(prefix + "_F3_Title"), L(prefix + "_F3_Body"))
            };
        }

        /// <summary>
        /// Resolves the topic from the restricted browser the user came from
        /// (Asset Browser / Community / Organisation) and keeps the optional demo link.
        /// </summary>
        public UpgradeOverlayViewModel(BrowserId browser, string? demoUrl = null)
            : this(TopicFor(browser), null, demoUrl)
        {
        }

        /// <summary>
        /// Any browser not listed falls back to the generic topic.
        /// </summary>
        private static UpgradeTopic TopicFor(BrowserId browser) => browser switch
        {
            BrowserId.AssetBrowser => UpgradeTopic.AssetBrowser,
            BrowserId.CommunityBrowse => UpgradeTopic.Community,
            BrowserId.OrgBrowse => UpgradeTopic.Organisation,
            _ => UpgradeTopic.Generic
        };

        /// <summary>
        /// Quota borrows its title and pitch from the Publish key set, but its bullets use the
        /// Upgrade_Quota prefix.
        /// </summary>
        private static (string title, string pitch, string prefix) KeysFor(UpgradeTopic topic) => topic switch
        {
            UpgradeTopic.Organisation => ("Upgrade_OrgTitle", "Upgrade_OrgPitch", "Upgrade_Organisation"),
            UpgradeTopic.Quota => ("Publish_QuotaTitle", "Publish_QuotaPitch", "Upgrade_Quota"),
            UpgradeTopic.AssetBrowser => ("Upgrade_AssetTitle", "Upgrade_AssetPitch", "Upgrade_AssetBrowser"),
            UpgradeTopic.Community => ("Upgrade_CommunityTitle", "Upgrade_CommunityPitch", "Upgrade_Community"),
            _ => ("Upgrade_GenericTitle", "Upgrade_GenericPitch", "Upgrade_Generic")
        };

        /// <summary>Opens the store pricing page in the user's browser.</summary>
        [RelayCommand]
        private void Upgrade() => Open(PortalUrl);

        /// <summary>Opens the product's hosted demo video in the user's browser; no-op when no link.</summary>
        [RelayCommand]
        private void WatchDemo() => Open(_demoUrl);

        /// <summary>Launches a URL with the shell; declines silently (logged) rather than crashing the panel.</summary>
        private static void Open(string url)
        {
            // Empty links and shell failures both end here without an exception, so a bad URL
            // never closes the panel.
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                // UseShellExecute is needed so the URL opens in the default browser and is not run
                // as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { Serilog.Log.Error(ex, "UpgradeOverlay: could not open {Url}", url); }
        }
    }
}
