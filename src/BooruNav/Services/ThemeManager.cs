/*
 * Picks the app's visual theme from a fixed table of Theme objects keyed by ThemeKind. A date
 * check yields a seasonal event theme. The user's device setting yields a selected theme, which
 * only counts after Initialize and when State.IAPManager reports ad-free. CurrentThemeKind
 * combines the two and lets the event theme win only when the user allows overrides. CurrentTheme
 * then looks the chosen kind up in the table, and any kind missing from it falls back to
 * ScarletGray.
 */
using BooruNav.Models;
using BooruNav.Models.Settings;
using System;
using System.Collections.Generic;

namespace BooruNav.Services
{
    internal static class ThemeManager
    {
        /// <summary>
        /// True whenever the current date falls inside one of the event windows, since
        /// EventThemeKind returns ScarletGray outside them.
        /// </summary>
        internal static bool ThereIsEventTheme
        {
            get => EventThemeKind != ThemeKind.ScarletGray;
        }

        internal static ThemeKind EventThemeKind
        {
            get
            {
                // Reads the local clock: December 15 through 25 gives ChristmasGray, February 1
                // through 16 gives ValentineGray, and any other day, for example December 26 or
                // February 17, gives ScarletGray. StPatrickGray and PurpleGray are never returned
                // here, so they can only come from the user's selection.
                if (DateTime.Now.Month == 12 && DateTime.Now.Day > 14 && DateTime.Now.Day <= 25)
                    return ThemeKind.ChristmasGray;
                if (DateTime.Now.Month == 2 && DateTime.Now.Day > 0 && DateTime.Now.Day <= 16)
                    return ThemeKind.ValentineGray;
                else
                    return ThemeKind.ScarletGray;
            }
        }

        internal static ThemeKind SelectedThemeKind
        {
            // Before Initialize runs, or when the app is not ad-free, the stored choice is ignored
            // and ScarletGray is returned; only an initialized, ad-free app uses
            // DeviceSettings.SelectedThemeKind.
            get => !IsInitialized ? ThemeKind.ScarletGray :
                   State.IAPManager.IsAdFree == false ? ThemeKind.ScarletGray :
                   State.SettingsSet.DeviceSettings.SelectedThemeKind;
        }

        internal static ThemeKind CurrentThemeKind
        {
            get
            {
                // Example: on February 10 with AllowThemeOverrideDuringEvents true, ValentineGray
                // is returned even if PurpleGray is selected. With the override false or a null
                // settings chain, the selected kind is used, and a selected kind absent from
                // Themes gives ScarletGray.
                if (ThereIsEventTheme && State.SettingsSet?.DeviceSettings?.AllowThemeOverrideDuringEvents == true && Themes.ContainsKey(EventThemeKind) == true)
                    return EventThemeKind;
                else
                    return Themes.ContainsKey(SelectedThemeKind) == true ? SelectedThemeKind : ThemeKind.ScarletGray;
            }
        }

        internal static Theme CurrentTheme
        {
            // The lookup finds an entry because CurrentThemeKind only returns kinds that are keys
            // in Themes, and ScarletGray is one of them.
            get => Themes[CurrentThemeKind];
        }

        internal static void Initialize()
        {
            // Until this runs, SelectedThemeKind returns ScarletGray regardless of the user's
            // setting.
            IsInitialized = true;
        }

        internal static void PostInitialize()
        {
        }

        /// <summary>
        /// ScarletGray keeps all of Theme's default values. Every other entry sets only the color
        /// strings it lists and leaves the rest of its properties at those defaults; each one also
        /// carries its own Default and On entries for the action icon colors.
        /// </summary>
        static private Dictionary<ThemeKind, Theme> Themes = new Dictionary<ThemeKind, Theme>()
        {
            { ThemeKind.ScarletGray, new Theme() },
            { ThemeKind.ScarletDark, new Theme() { SBackgroundColor = "#000000",
                                                   SLoadingBackgroundColor = "#6d373737",
                                                   SPaginatorBarColor = "#22000000",
                                                  }
            },
            { ThemeKind.ChristmasGray, new Theme() { SAccentColor = "#7e6ed3",
                                                     SWitheredAccentColor = "#7f7dbb",
                                                     SDarkWitheredAccentColor = "#6f6fba",
                                                     SActionIconBackgroundColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#00000000" } },
                                                     SActionIconColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#ffffff" },
                                                                                                              { ThemeButton.On, "#5c5b97" } },
                                                     SBackgroundColor = "#313030",
                                                     SLeftMenuColor = "#ea313030",
                                                     SCategoryChevronColor = "#ffffff",
                                                     SCategoryIconColor = "#78ca76",
                                                   }
            },
            { ThemeKind.ValentineGray, new Theme() { STitleBarColor = "#b41125",
                                                     SMainMenuBarColor = "#c7142a",
                                                     SAccentColor = "#c43333",
                                                     SWitheredAccentColor = "#d74047",
                                                     SDarkWitheredAccentColor = "#cd3032",
                                                     SActionIconBackgroundColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#00000000" } },
                                                     SActionIconColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#ffffff" },
                                                                                                              { ThemeButton.On, "#de4545" } },
                                                     SBackgroundColor = "#313030",
                                                     SLeftMenuColor = "#ea313030",
                                                     SCategoryChevronColor = "#ffffff",
                                                     SCategoryIconColor = "#de343d",
                                                   }
            },
            { ThemeKind.StPatrickGray, new Theme() { STitleBarColor = "#288a0c",
                                                     SMainMenuBarColor = "#2b990f",
                                                     SAccentColor = "#4bb830",
                                                     SWitheredAccentColor = "#58c73c",
                                                     SDarkWitheredAccentColor = "#4ac22d",
                                                     SActionIconBackgroundColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#00000000" } },
                                                     SActionIconColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#ffffff" },
                                                                                                              { ThemeButton.On, "#5bcc3f" } },
                                                     SBackgroundColor = "#313030",
                                                     SLeftMenuColor = "#ea313030",
                                                     SCategoryChevronColor = "#ffffff",
                                                     SCategoryIconColor = "#4ecc2f",
                                                   }
            },
            { ThemeKind.PurpleGray, new Theme() { STitleBarColor = "#8133a3",
                                                  SMainMenuBarColor = "#8c32b3",
                                                  SAccentColor = "#b242eb",
                                                  SWitheredAccentColor = "#ac43e0",
                                                  SDarkWitheredAccentColor = "#ad66cc",
                                                  SActionIconBackgroundColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#00000000" } },
                                                  SActionIconColor = new Dictionary<ThemeButton, string>() { { ThemeButton.Default, "#ffffff" },
                                                                                                              { ThemeButton.On, "#7f4596" } },
                                                  SBackgroundColor = "#313030",
                                                  SLeftMenuColor = "#ea313030",
                                                  SCategoryChevronColor = "#ffffff",
                                                  SCategoryIconColor = "#c457f2",
                                                }
            },
        };

        /// <summary>
        /// Set only by Initialize and read by SelectedThemeKind.
        /// </summary>
        static private bool IsInitialized = false;
    }

}
