using System.ComponentModel.DataAnnotations;

namespace BooruNav.Services
{
    /// <summary>
    /// Main is zero, so an unset value reads as Main.
    /// </summary>
    enum Ad
    {
        Main,
        Post
    }

    /// <summary>
    /// Describes how well can the client connect to the
    /// service, but from the service point of view.
    /// </summary>
    public enum BandwidthLevel
    {
        /// <summary>
        /// Ordered from worst to best, so a larger value means more bandwidth. Each bound is an
        /// exclusive upper limit: 300Kbps is not under 256Kbps but is under 512Kbps, so it is
        /// VeryLow.
        /// </summary>
        [Display(Name = "Disastrous! (<56Kbps)")]
        Disastrous,
        [Display(Name = "Extremely low (<256Kbps)")]
        ExtremelyLow,
        [Display(Name = "Very low (<512Kbps)")]
        VeryLow,
        [Display(Name = "Low (<1Mbps)")]
        Low,
        [Display(Name = "Regular (<2Mbps)")]
        Regular,
        [Display(Name = "Good (<5Mbps)")]
        Good,
        [Display(Name = "Very good (<10Mbps)")]
        VeryGood,
        [Display(Name = "Awesome (<20Mbps)")]
        Awesome,
        /// <summary>
        /// The only level named by an inclusive lower bound instead of an upper one.
        /// </summary>
        [Display(Name = "Fantastic (>=20Mbps)")]
        Fantastic
    }

    /// <summary>
    /// Values run from Greater (0) to No (3); an unset field reads as Greater.
    /// </summary>
    public enum DataSavingMode
    {
        Greater,
        Normal,
        Lesser,
        No
    }

    /// <summary>
    /// Quality is zero, so an unset mode reads as Quality.
    /// </summary>
    public enum ImageQualityMode
    {
        [Display(Name = "Quality")]
        Quality,
        [Display(Name = "Balanced")]
        Balanced,
        [Display(Name = "Performance")]
        Performance
    }

    /// <summary>
    /// Describes how well can the client connect to the
    /// service, but from the service point of view.
    /// </summary>
    public enum LatencyLevel
    {
        /// <summary>
        /// Ordered from best to worst, the reverse of BandwidthLevel, so a larger value here means
        /// a worse connection. For example, 150ms is not under 100ms but is under 200ms, so it is
        /// Good.
        /// </summary>
        [Display(Name = "Excellent (<40ms)")]
        Excellent,
        [Display(Name = "Awesome (<100ms)")]
        Awesome,
        [Display(Name = "Good (<200ms)")]
        Good,
        [Display(Name = "Bad (<500ms)")]
        Bad,
        [Display(Name = "Really bad (<1000ms)")]
        ReallyBad,
        [Display(Name = "Awful (>=1000ms)")]
        Awful
    }

    /// <summary>
    /// Describes whether a user has a subscription currently active
    /// </summary>
    enum SubscriptionStatus
    {
        /// <summary>
        /// The user has no active subscription
        /// </summary>
        NoSubscription,
        /// <summary>
        /// The user has an active subscription
        /// </summary>
        Active
    }

    /// <summary>
    /// Contains all the available themes.
    /// </summary>
    enum ThemeKind
    {
        /// <summary>
        /// The low two bits pick the variant (00 Gray, 01 plain, 10 Dark, 11 Light) and the bits
        /// above pick the family. For example, HalloweenDark is 0b110 = 6, family 1 with variant
        /// Dark.
        /// </summary>
        ScarletGray                  = 0b_0_00000_00_0000_0000,
        Scarlet                      = 0b_0_00000_00_0000_0001,
        ScarletDark                  = 0b_0_00000_00_0000_0010,
        ScarletLight                 = 0b_0_00000_00_0000_0011,
        HalloweenGray                = 0b_0_00000_00_0000_0100,
        Halloween                    = 0b_0_00000_00_0000_0101,
        HalloweenDark                = 0b_0_00000_00_0000_0110,
        HalloweenLight               = 0b_0_00000_00_0000_0111,
        ChristmasGray                = 0b_0_00000_00_0000_1000,
        Christmas                    = 0b_0_00000_00_0000_1001,
        ChristmasDark                = 0b_0_00000_00_0000_1010,
        ChristmasLight               = 0b_0_00000_00_0000_1011,
        AmoledGray                   = 0b_0_00000_00_0000_1100,
        Amoled                       = 0b_0_00000_00_0000_1101,
        AmoledDark                   = 0b_0_00000_00_0000_1110,
        AmoledLight                  = 0b_0_00000_00_0000_1111,
        /// <summary>
        /// Plus families continue from 16 with the same variant bits; ScarletPlus (17) differs from
        /// Scarlet (1) only in bit 4.
        /// </summary>
        ScarletGrayPlus              = 0b_0_00000_00_0001_0000,
        ScarletPlus                  = 0b_0_00000_00_0001_0001,
        ScarletDarkPlus              = 0b_0_00000_00_0001_0010,
        ScarletLightPlus             = 0b_0_00000_00_0001_0011,
        ValentineGray                = 0b_0_00000_00_0001_0100,
        Valentine                    = 0b_0_00000_00_0001_0101,
        ValentineDark                = 0b_0_00000_00_0001_0110,
        ValentineLight               = 0b_0_00000_00_0001_0111,
        StPatrickGray                = 0b_0_00000_00_0001_1000,
        StPatrick                    = 0b_0_00000_00_0001_1001,
        StPatrickDark                = 0b_0_00000_00_0001_1010,
        StPatrickLight               = 0b_0_00000_00_0001_1011,
        PurpleGray                   = 0b_0_00000_00_0001_1100,
        Purple                       = 0b_0_00000_00_0001_1101,
        PurpleDark                   = 0b_0_00000_00_0001_1110,
        PurpleLight                  = 0b_0_00000_00_0001_1111,
        /// <summary>
        /// Custom values sit apart from the built-in block, which ends at PurpleLight (31), so new
        /// families must stay below them.
        /// </summary>
        Custom1                      = 0x3FFFC,
        Custom2                      = 0x3FFFD,
        Custom3                      = 0x3FFFE,
        Custom4                      = 0x3FFFF,

        /// <summary>
        /// This is an alias for 0, so ToString() on either may return either name. An unset value
        /// is ScarletGray whatever Default is pointed at.
        /// </summary>
        Default                      = ScarletGray
    }

    /// <summary>
    /// API-facing interface for app developers to be notified when a newer version,
    /// of the application de dapp is available
    /// </summary>
    public static class UpdateInfoManager
    {
        /// <summary>
        /// When an AppInfoResponse is received, this value is set if the application is
        /// deemed oudated
        /// </summary>
        public const int LatestVersionAvailable = 2;
    }
}
