/*
 * Supplies the app's color palette and bar transparency values, starting from hard-coded defaults
 * that a JSON theme can override one by one. Json.NET writes into setter-only string properties
 * under short keys. Each parses its hex string with ColorHelper and stores the result in the
 * matching Color property, so a key missing from the JSON leaves that color at its default. Action
 * icon colors and their backgrounds are kept per ThemeButton in dictionaries, merged over defaults
 * on load and read through lookups that fall back to the Default entry. The string properties have
 * no getters and the Color properties carry no attribute, so serializing a Theme writes none of
 * its colors.
 */
using System.Collections.Generic;
using Android.Graphics;
using DalbeNia.Helpers;
using Newtonsoft.Json;

namespace BooruNav.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class Theme
    {
        /// <summary>
        /// Each blend factor is one minus its alpha: 0.75 gives 0.25 for the status and navigation
        /// bars, and 0.92 gives about 0.08 for the gallery navigation bar.
        /// </summary>
        private float StatusBarAlpha => 0.75f;
        internal float StatusBarBlendFactor => 1 - StatusBarAlpha;
        private float NavigationBarAlpha => 0.75f;
        internal float NavigationBarBlendFactor => 1 - NavigationBarAlpha;
        private float NavigationBarGalleryAlpha => 0.92f;
        internal float NavigationBarGalleryBlendFactor => 1 - NavigationBarGalleryAlpha;
        internal Color TransparentColor => Color.Transparent;
        internal Color WhiteColor => Color.White;
        internal Color BlackColor => Color.Black;

        /// <summary>
        /// Fixed values that no theme JSON can change.
        /// </summary>
        internal float ImageViewerButtonsAlpha => 0.8f;
        internal float ImageViewerButtonsBackgroundAlpha => 0.45f;

        /// <summary>
        /// Each setter runs as Json.NET reaches its key, after the object's initializers, so the
        /// parsed color replaces the default assigned in the property list further down.
        /// </summary>
        [JsonProperty("a")] internal string SAccentColor { set => AccentColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("wa")] internal string SWitheredAccentColor { set => WitheredAccentColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("dwa")] internal string SDarkWitheredAccentColor { set => DarkWitheredAccentColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("b")] internal string SBackgroundColor { set => BackgroundColor = ColorHelper.PlatformColorFromHexString(value); }
        /// <summary>
        /// Has no JsonProperty attribute, so under opt-in serialization no theme JSON sets
        /// BackgroundHighlightColor; it keeps its default unless code assigns it.
        /// </summary>
        internal string SBackgroundHighlightColor { set => BackgroundHighlightColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("cb1")] internal string SCheckeredBackground1Color { set => CheckeredBackground1Color = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("cb2")] internal string SCheckeredBackground2Color { set => CheckeredBackground2Color = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("omb")] internal string SOverflowMenuBorderColor { set => OverflowMenuBorderColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("dib")] internal string SDownloadItemBackgroundColor { set => DownloadItemBackgroundColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("dis")] internal string SDownloadItemSeparatorColor { set => DownloadItemSeparatorColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("uso")] internal string SUnselectedOverlayColor { set => UnselectedOverlayColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("lb")] internal string SLoadingBackgroundColor { set => LoadingBackgroundColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("lt")] internal string SLoadingTextColor { set => LoadingTextColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("ci")] internal string SCategoryIconColor { set => CategoryIconColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("cc")] internal string SCategoryChevronColor { set => CategoryChevronColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("nh")] internal string SNewsHighlightColor { set => NewsHighlightColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("tb")] internal string STitleBarColor { set => TitleBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("itb")] internal string SInactiveTitleBarColor { set => InactiveTitleBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("mmb")] internal string SMainMenuBarColor { set => MainMenuBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("tmmb")] internal string STraslucentMainMenuBarColor { set => TraslucentMainMenuBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("smb")] internal string SSecondaryMenuBarColor { set => SecondaryMenuBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("lm")] internal string SLeftMenuColor { set => LeftMenuColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("sb")] internal string SStatusBarColor { set => StatusBarColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("pb")] internal string SPaginatorBarColor { set => PaginatorBarColor = ColorHelper.PlatformColorFromHexString(value); }
        /// <summary>
        /// Builds a fresh map from the same six defaults as the ActionIconColor initializer, then
        /// lays the JSON entries over it, so buttons the JSON omits keep their default colors.
        /// </summary>
        [JsonProperty("ai")] internal Dictionary<ThemeButton, string> SActionIconColor { set
        {
            var colors = new Dictionary<ThemeButton, Color>()
            {
                [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#ffffff"),
                [ThemeButton.Add] = ColorHelper.PlatformColorFromHexString("#add8e6"),
                [ThemeButton.Edit] = ColorHelper.PlatformColorFromHexString("#daa520"),
                [ThemeButton.Delete] = ColorHelper.PlatformColorFromHexString("#e9967a"),
                [ThemeButton.On] = ColorHelper.PlatformColorFromHexString("#97475c"),
                [ThemeButton.Off] = ColorHelper.PlatformColorFromHexString("#6d575757")
            };
            // With JSON holding only an Add entry, Add takes the JSON color while Default, Edit,
            // Delete, On and Off keep their defaults; a key not preset is added rather than
            // ignored.
            foreach (var entry in value)
                colors[entry.Key] = ColorHelper.PlatformColorFromHexString(entry.Value);
            // Replaces the whole dictionary in one assignment, so lookups never see a partly
            // merged map.
            ActionIconColor = colors;
        } }
        /// <summary>
        /// A button with no entry of its own uses the Default color.
        /// </summary>
        internal Color GetActionIconColor(ThemeButton button) { return ActionIconColor.TryGetValue(button, out var color) ? color : DefaultActionIconColor; }
        /// <summary>
        /// Default is present in the initializer and in every map the setter builds, and JSON can
        /// only replace that entry, not remove it, so this lookup always finds a value.
        /// </summary>
        internal Color DefaultActionIconColor => ActionIconColor.GetValueOrDefault(ThemeButton.Default);
        /// <summary>
        /// Only Default, black, is preset here; every other button gets black through the fallback
        /// in GetActionIconBackgroundColor unless the JSON names it.
        /// </summary>
        [JsonProperty("aib")] internal Dictionary<ThemeButton, string> SActionIconBackgroundColor { set
        {
            var colors = new Dictionary<ThemeButton, Color>()
            {
                [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#000000")
            };
            foreach (var entry in value)
                colors[entry.Key] = ColorHelper.PlatformColorFromHexString(entry.Value);
            ActionIconBackgroundColor = colors;
        } }
        /// <summary>
        /// With the default map, Edit has no entry, so this returns the Default black.
        /// </summary>
        internal Color GetActionIconBackgroundColor(ThemeButton button) { return ActionIconBackgroundColor.TryGetValue(button, out var color) ? color : DefaultActionIconBackgroundColor; }
        internal Color DefaultActionIconBackgroundColor => ActionIconBackgroundColor.GetValueOrDefault(ThemeButton.Default);
        /// <summary>
        /// Status colors follow the same parse-and-store pattern, each under a one- or two-letter
        /// key.
        /// </summary>
        [JsonProperty("i")] internal string SInfoColor { set => InfoColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("s")] internal string SSuccessColor { set => SuccessColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("w")] internal string SWarningColor { set => WarningColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("pw")] internal string SPleaseWaitColor { set => PleaseWaitColor = ColorHelper.PlatformColorFromHexString(value); }
        [JsonProperty("d")] internal string SDangerColor { set => DangerColor = ColorHelper.PlatformColorFromHexString(value); }
        /// <summary>
        /// Uses its own key, distinct from "b" used by SBackgroundColor above.
        /// </summary>
        [JsonProperty("bt")] internal string SButtonColor { set => ButtonColor = ColorHelper.PlatformColorFromHexString(value); }

        /// <summary>
        /// These defaults stay in effect until a theme's JSON supplies a replacement through the
        /// matching string setter above.
        /// </summary>
        internal Color AccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#EA2E60");
        internal Color WitheredAccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f17293");
        internal Color DarkWitheredAccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#cc798f");
        internal Color BackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#313030");
        internal Color BackgroundHighlightColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#6d575757");
        internal Color CheckeredBackground1Color { get; private set; } = ColorHelper.PlatformColorFromHexString("#575757");
        internal Color CheckeredBackground2Color { get; private set; } = ColorHelper.PlatformColorFromHexString("#3a3a3a");
        internal Color OverflowMenuBorderColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ed4973");
        internal Color DownloadItemBackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#3a3a3a");
        internal Color DownloadItemSeparatorColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#2b2b2b");
        internal Color UnselectedOverlayColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#7f000000");
        internal Color LoadingBackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#7f7f7f7f");
        internal Color LoadingTextColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#d2d2d2");
        internal Color CategoryIconColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f17293");
        internal Color CategoryChevronColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ffffff");
        internal Color NewsHighlightColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#efcf33");
        internal Color TitleBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#b8123c");
        internal Color InactiveTitleBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#717070");
        internal Color MainMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#b8123c");
        internal Color TraslucentMainMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#80606060");
        internal Color SecondaryMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#767676");
        internal Color LeftMenuColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ea323232");
        internal Color StatusBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#464646");
        internal Color PaginatorBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#882e2e2e");
        /// <summary>
        /// Private and unattributed, so JSON reaches it only through SActionIconColor, and other
        /// code reads it only through GetActionIconColor and DefaultActionIconColor.
        /// </summary>
        private Dictionary<ThemeButton, Color> ActionIconColor { get; set; } = new Dictionary<ThemeButton, Color>()
        {
            [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#ffffff"),
            [ThemeButton.Add] = ColorHelper.PlatformColorFromHexString("#add8e6"),
            [ThemeButton.Edit] = ColorHelper.PlatformColorFromHexString("#daa520"),
            [ThemeButton.Delete] = ColorHelper.PlatformColorFromHexString("#e9967a"),
            [ThemeButton.On] = ColorHelper.PlatformColorFromHexString("#97475c"),
            [ThemeButton.Off] = ColorHelper.PlatformColorFromHexString("#6d575757")
        };
        /// <summary>
        /// Holds just the Default entry until SActionIconBackgroundColor supplies more.
        /// </summary>
        private Dictionary<ThemeButton, Color> ActionIconBackgroundColor { get; set; } = new Dictionary<ThemeButton, Color>()
        {
            [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#000000")
        };
        internal Color InfoColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#87cefa");
        internal Color SuccessColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#90EE90");
        internal Color WarningColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#d49e2a");
        internal Color PleaseWaitColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f0e68c");
        internal Color DangerColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ff8375");
        internal Color ButtonColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#5a5a5a");
    }
}
