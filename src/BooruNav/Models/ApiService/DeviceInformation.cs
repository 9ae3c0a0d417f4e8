/*
 * Device record exchanged with the API and shown in the device-selection UI. Json.NET fills the
 * public properties from short keys. The internal computed properties turn MatchKind,
 * OperatingSystemKind, LastTimeSync and SyncStatus into labels, hints and theme colors. As an
 * ObservableObject, setting Name or SyncStatus raises change notifications, and a SyncStatus
 * change also notifies every property derived from it. MatchKind and CanSelect carry no JSON key
 * and are set from code.
 */
using System;
using Newtonsoft.Json;
using BooruNav.Helpers;
using DalbeNia.Helpers;
using Android.Graphics;
using BooruNav.Services;
using static BooruNav.Services.ApiService;
using DalbeNia.Emvvm.Base;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class DeviceInformation : ObservableObject
    {
        [JsonIgnore]
        private string name;
        private SettingsSyncStatus syncStatus;

        /// <summary>
        /// A name made only of spaces counts as empty, so saving needs at least one visible
        /// character.
        /// </summary>
        [JsonIgnore]
        internal bool CanSave { get { return !string.IsNullOrWhiteSpace(Name); } }

        [JsonProperty("i")]
        public long DeviceId { get; set; }
        [JsonProperty("n")]
        public string Name { get { return name; } set { this.SetProperty(ref name, value); } }
        [JsonProperty("mo")]
        public string Model { get; set; }
        [JsonProperty("ma")]
        public string Manufacturer { get; set; }
        [JsonProperty("osk")]
        public string OperatingSystemKind { get; set; }
        [JsonProperty("osn")]
        public string OperatingSystemName { get; set; }
        [JsonProperty("osv")]
        public string OperatingSystemVersion { get; set; }
        [JsonProperty("mk")]
        public bool IsMatchingKey { get; set; }
        [JsonProperty("hp")]
        public bool HasPin { get; set; }
        [JsonProperty("ls")]
        public DateTime? LastTimeSync { get; set; }
        [JsonProperty("ssr")]
        public SettingsTarget SyncSettingsReduced { get; set; }

        /// <summary>
        /// Joins with a single space, so Manufacturer "Acme" and Model "X1" give "Acme X1".
        /// </summary>
        internal string ManufacturerAndModel { get { return string.Join(' ', Manufacturer, Model); } }
        /// <summary>
        /// Puts the OS name and version on two separate lines for display.
        /// </summary>
        internal string OperatingSystemAndVersion { get { return string.Join('\n', OperatingSystemName, OperatingSystemVersion); } }

        /// <summary>
        /// Short label for each match kind. New and NewSettings share a label, as do Similar and
        /// SecondarySimilar; None or any unlisted value gives an empty string.
        /// </summary>
        internal string MatchString
        {
            get
            {
                switch (MatchKind)
                {
                    case DeviceMatchKind.New: return "New device";
                    case DeviceMatchKind.NewSettings: return "New device";
                    case DeviceMatchKind.Match: return "Matching device";
                    case DeviceMatchKind.Similar: return "Similar device";
                    case DeviceMatchKind.SecondarySimilar: return "Similar device";
                    case DeviceMatchKind.Other: return "Same platform device";
                    case DeviceMatchKind.NotMatching: return "Not same platform device";
                    case DeviceMatchKind.Anonymous: return "Not for multiple devices";
                    default: return "";
                }
            }
        }
        /// <summary>
        /// Guidance line shown under the label, keyed by the same MatchKind cases; None gives an
        /// empty string.
        /// </summary>
        internal string HintString
        {
            get
            {
                switch (MatchKind)
                {
                    case DeviceMatchKind.New: return "Select if it's the first time.";
                    case DeviceMatchKind.NewSettings: return "Do not copy settings.";
                    case DeviceMatchKind.Match: return "Select if this is the same device.";
                    case DeviceMatchKind.Similar: return "Select if this is the same device.";
                    case DeviceMatchKind.SecondarySimilar: return "Select if this is the same device.";
                    case DeviceMatchKind.Other: return "Select if this is the same device.";
                    case DeviceMatchKind.NotMatching: return "Might cause device issues.";
                    case DeviceMatchKind.Anonymous: return "Might cause sync issues.";
                    default: return "";
                }
            }
        }
        /// <summary>
        /// Reads ThemeManager.CurrentTheme on every get, so a theme change shows on the next read.
        /// It goes from info to success, warning and danger as the match weakens, with transparent
        /// for None.
        /// </summary>
        internal Color HintColor
        {
            get
            {
                switch (MatchKind)
                {
                    case DeviceMatchKind.New: return new Color((int)ThemeManager.CurrentTheme.InfoColor);
                    case DeviceMatchKind.NewSettings: return new Color((int)ThemeManager.CurrentTheme.InfoColor);
                    case DeviceMatchKind.Match: return new Color((int)ThemeManager.CurrentTheme.SuccessColor);
                    case DeviceMatchKind.Similar: return new Color((int)ThemeManager.CurrentTheme.WarningColor);
                    case DeviceMatchKind.SecondarySimilar: return new Color((int)ThemeManager.CurrentTheme.WarningColor);
                    case DeviceMatchKind.Other: return new Color((int)ThemeManager.CurrentTheme.WarningColor);
                    case DeviceMatchKind.NotMatching: return new Color((int)ThemeManager.CurrentTheme.DangerColor);
                    case DeviceMatchKind.Anonymous: return new Color((int)ThemeManager.CurrentTheme.DangerColor);
                    default: return new Color((int)ThemeManager.CurrentTheme.TransparentColor);
                }
            }
        }
        /// <summary>
        /// Exact, case-sensitive match on the OS kind string; any other value, including null,
        /// falls back to the theme's white.
        /// </summary>
        internal Color OperatingSystemKindColor
        {
            get
            {
                switch (OperatingSystemKind)
                {
                    case "Windows": return new Color((int)ColorHelper.PlatformColorFromHexString("#85d4ff"));
                    case "Android": return new Color((int)ColorHelper.PlatformColorFromHexString("#c5da81"));
                    default: return new Color((int)ThemeManager.CurrentTheme.WhiteColor);
                }
            }
        }
        /// <summary>
        /// False only while MatchKind is still at its None default, which also keeps the hint
        /// strings empty.
        /// </summary>
        internal bool HasHint { get { return MatchKind != DeviceMatchKind.None; } }
        /// <summary>
        /// A null LastTimeSync reads "Last sync: never"; otherwise the relative text from TimeAgo
        /// is appended.
        /// </summary>
        internal string LastTimeSyncString { get { return "Last sync: " + (LastTimeSync.HasValue ? TimeAgo(LastTimeSync.Value) : "never"); } }

        /// <summary>
        /// Buckets the time elapsed since dateTime into a rough phrase. For example, 90 seconds is
        /// past the 60-second bucket with Minutes 1, giving "about a minute ago". Three hours
        /// twenty minutes gives "about 3 hours ago", and 75 days gives 75/30 = 2, so "about 2
        /// months ago". A time in the future gives "just now".
        /// </summary>
        private static string TimeAgo(DateTime dateTime)
        {
            string result = string.Empty;
            TimeSpan timeSpan = DateTime.Now.Subtract(dateTime);

            if (timeSpan.TotalSeconds <= 0) result = string.Format("just now", timeSpan.Seconds);
            else if (timeSpan <= TimeSpan.FromSeconds(60)) result = string.Format("{0} seconds ago", timeSpan.Seconds);
            else if (timeSpan <= TimeSpan.FromMinutes(60)) result = timeSpan.Minutes > 1 ? string.Format("about {0} minutes ago", timeSpan.Minutes) : "about a minute ago";
            else if (timeSpan <= TimeSpan.FromHours(24)) result = timeSpan.Hours > 1 ? string.Format("about {0} hours ago", timeSpan.Hours) : "about an hour ago";
            else if (timeSpan <= TimeSpan.FromDays(30)) result = timeSpan.Days > 1 ? string.Format("about {0} days ago", timeSpan.Days) : "yesterday";
            else if (timeSpan <= TimeSpan.FromDays(365)) result = timeSpan.Days > 30 ? string.Format("about {0} months ago", timeSpan.Days / 30) : "about a month ago";
            else result = timeSpan.Days > 365 ? string.Format("about {0} years ago", timeSpan.Days / 365) : "about a year ago";

            return result;
        }

        /// <summary>
        /// Raises the dependent notifications only when SetProperty reports an actual change, so
        /// the status text, its visibility and the last-sync display refresh together after a sync
        /// step.
        /// </summary>
        [JsonIgnore]
        internal SettingsSyncStatus SyncStatus { get { return syncStatus; } set { if (this.SetProperty(ref syncStatus, value)) { OnPropertyChanged(nameof(SyncStatusString)); OnPropertyChanged(nameof(HasSyncStatus)); OnPropertyChanged(nameof(LastTimeSync)); OnPropertyChanged(nameof(LastTimeSyncString)); } } }


        /// <summary>
        /// Defaults to None, so until code assigns a kind the device shows no hint and an empty
        /// label.
        /// </summary>
        internal DeviceMatchKind MatchKind { get; set; } = DeviceMatchKind.None;
        [JsonIgnore]
        internal bool CanSelect { get; set; } = true;
        [JsonIgnore]
        internal bool HasSyncStatus { get { return this.SyncStatus != SettingsSyncStatus.Disabled; } }
        /// <summary>
        /// Picks one main state, checked in order Polling, Pulling, Pushing, Synchronized,
        /// OutOfSync, so with several flags set the earliest one wins. It falls back to "Unexpected
        /// error" when none of them is set.
        /// </summary>
        internal string SyncStatusString { get {
                string error = "Unexpected error";
                if (syncStatus == SettingsSyncStatus.Disabled) error = "Disabled";
                else if (syncStatus.HasFlag(SettingsSyncStatus.Polling)) error = "Checking remote...";
                else if (syncStatus.HasFlag(SettingsSyncStatus.Pulling)) error = "Downloading data...";
                else if (syncStatus.HasFlag(SettingsSyncStatus.Pushing)) error = "Uploading data...";
                else if (syncStatus.HasFlag(SettingsSyncStatus.Synchronized)) error = "OK";
                else if (syncStatus.HasFlag(SettingsSyncStatus.OutOfSync)) error = "Out of sync";
                string errorDetails = string.Empty;
                // One detail is chosen the same way, in order FirstTime, Diverged,
                // ErrorDuringSync.
                if (syncStatus.HasFlag(SettingsSyncStatus.FirstTime)) errorDetails = "First time";
                else if (syncStatus.HasFlag(SettingsSyncStatus.Diverged)) errorDetails = "Diverged";
                else if (syncStatus.HasFlag(SettingsSyncStatus.ErrorDuringSync)) errorDetails = "Error";

                string message = error;

                // The detail is lowercased and added in parentheses, so Pulling with FirstTime
                // reads "Downloading data... (first time)".
                if (!string.IsNullOrEmpty(errorDetails)) message += " (" + errorDetails.ToLower() + ")";

                return message;
            } }
    }
}
