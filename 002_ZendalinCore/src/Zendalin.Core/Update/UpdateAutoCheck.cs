using System;
using System.Globalization;
using System.Text.Json;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Update
{
    /// <summary>
    /// Maps a check result to what an automatic check may show; only an available update yields a
    /// banner.
    /// </summary>
    public static class UpdateAutoCheck
    {
        /// <summary>The only outcome an automatic check may surface: an additive notice.</summary>
        public static bool ShowsBanner(UpdateAutoCheckOutcome outcome) => outcome == UpdateAutoCheckOutcome.Available;

        public static UpdateAutoCheckOutcome For(UpdateAvailability availability)
        {
            // Only HasUpdate decides. LatestVersion and Notes are not consulted, so any update
            // counts as Available.
            if (!availability.HasUpdate) return UpdateAutoCheckOutcome.UpToDate;
            return UpdateAutoCheckOutcome.Available;
        }
    }

    /// <summary>
    /// The Windows inline update capsule's human copy and cadence. Core owns the wording
    /// so the shell cannot drift.
    /// </summary>
    public static class UpdateCapsuleNotice
    {
        /// <summary>
        /// All durations are in seconds except CheckIntervalHours, which is in hours.
        /// </summary>
        public const double OfferVisibleSeconds = 10;
        public const double ProgressVisibleSeconds = 8;
        public const double RestartNoticeSeconds = 1.5;
        public const double UpdatedVisibleSeconds = 4;
        public const double FailedVisibleSeconds = 6;
        public const double IdlePollSeconds = 2;
        public const int CheckIntervalHours = 6;

        public static string OfferMessage(string version) =>
            L.T("Zendalin {0} 可以更新了", version);

        public static string OfferAction => L.T("更新");

        public static string DownloadingMessage => UpdateFlow.DownloadingMessage;

        public static string RestartingMessage => UpdateFlow.LaunchingMessage;

        public static string FailedMessage => L.T("更新没有完成");

        public static string FailedAction => L.T("查看");

        public static string UpdatedMessage(string version) =>
            L.T("已更新到 Zendalin {0}", version);

        /// <summary>
        /// One offer per distinct version per local day. <paramref name="localNow"/> is the device clock at check time and
        /// the key is local calendar date, deliberately not check-defer's UTC day key.
        /// </summary>
        public static bool ShouldOffer(string version, string? lastOffered, DateTime localNow) =>
            !string.Equals(lastOffered, Stamp(version, localNow), StringComparison.Ordinal);

        /// <summary>
        /// The date uses the invariant culture, so the stamp does not vary with the user's locale:
        /// version "2.1" gives "2.1|" followed by the yyyy-MM-dd local date.
        /// </summary>
        public static string Stamp(string version, DateTime localNow) =>
            version + "|" + localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Detects a successful update from the shell's recorded launch build, never a download marker, so an
        /// interrupted install stays silent while a release whose only change is its build number is still announced.
        /// A first launch with no record returns null.
        /// </summary>
        public static string? UpdatedVersionOnLaunch(
            string? recordedFromBuild, string currentBuild, string currentVersion)
        {
            // A missing or empty record means a first launch, and an identical build means nothing
            // changed. Any other recorded build reports the current version, including a move to a
            // lower build.
            if (string.IsNullOrEmpty(recordedFromBuild)
                || string.Equals(recordedFromBuild, currentBuild, StringComparison.Ordinal))
                return null;
            return currentVersion;
        }
    }
}
