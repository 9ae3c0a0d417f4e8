using System.ComponentModel.DataAnnotations;

namespace BooruNav.Models.ApiService
{
    /// <summary>
    /// Describes the kind of devices found
    /// </summary>
    enum DeviceMatchKind
    {
        /// <summary>
        /// No other devices matching the current one
        /// have been found, and as such it's a new one.
        /// </summary>
        New,
        /// <summary>
        /// No other devices matching the current one
        /// have been found, and as such it's a new one,
        /// but it's the first occurrence, so it cannot grab
        /// the preferences of the device that was using the
        /// current settings
        /// </summary>
        NewSettings,
        /// <summary>
        /// The same device has been found and the settings
        /// can be reused.
        /// </summary>
        Match,
        /// <summary>
        /// Another device matching the one making the request
        /// has been found, but it was sent a hash by the client
        /// so that it does not send back the same settings it
        /// received, even if they match.
        /// </summary>
        Similar,
        /// <summary>
        /// A device was found with a matching serial number, but no
        /// settings hashes were sent to it, meaning that it's a device
        /// out of the ordinary and must settings should be sent to it.
        /// </summary>
        Compatible,
        /// <summary>
        /// A device was found with a matching serial number, but it
        /// did not match the client device
        /// </summary>
        NotMatching,
        /// <summary>
        /// No response at all, the device just sends our last values
        /// to the service. No data is received
        /// </summary>
        None,
        /// <summary>
        /// An anonymous device wants to get the latest settings from
        /// a payer.
        /// </summary>
        Anonymous,
        /// <summary>
        /// Another device with the same operating system, but another brand or model.
        /// </summary>
        Other,
        /// <summary>
        /// Like Other, but found while setting up this device, where it counts as similar.
        /// </summary>
        SecondarySimilar
    }

    /// <summary>
    /// Flags: values 1 to 8 and 4096 to 16384 are single bits, so Cloud | Favorites is 4097. Bits
    /// 16 to 2048 have no member, leaving room between the two groups.
    /// </summary>
    [System.Flags]
    public enum SettingsTarget
    {
        None = 0,
        Cloud = 1,
        Platform = 2,
        Device = 4,
        Local = 8,
        Favorites = 4096,
        Downloads = 8192,
        Tags = 16384
    }

    /// <summary>
    /// Describes possible service status codes in a readable
    /// format.
    /// </summary>
    enum ServiceStatusCode
    {
        /// <summary>
        /// Unavailable is zero, so an unset code reads as Unavailable, never Ok.
        /// </summary>
        Unavailable,
        Unauthorized,
        RequiresSubscription,
        Maintenance,
        Ok
    }

    /// <summary>
    /// Describes the kind of user that a
    /// user is on the platform.
    /// </summary>
    enum UserKind
    {
        /// <summary>
        /// Values are single bits without the Flags attribute; combinations are declared
        /// explicitly, as SupporterOrVIP is.
        /// </summary>
        [Display(Name = "Anonymous user")]
        Anonymous = 0b_0_000,
        [Display(Name = "Standard user")]
        Standard = 0b_0_001,
        [Display(Name = "Supporter")]
        Supporter = 0b_0_010,
        [Display(Name = "VIP user")]
        VIP = 0b_0_100,
        /// <summary>
        /// Supporter | VIP, 2 | 4 = 6. Test (kind &amp; SupporterOrVIP) != 0 to match either one.
        /// It has no Display name.
        /// </summary>
        SupporterOrVIP = 0b_0_110
    }

    /// <summary>
    /// Describes the status of a user
    /// on the platform
    /// </summary>
    enum UserStatus
    {
        /// <summary>
        /// Offline is zero, so an unset status reads as Offline.
        /// </summary>
        [Display(Name = "Offline")]
        Offline = 0b_0_00,
        [Display(Name = "Idle")]
        Idle = 0b_0_01,
        [Display(Name = "Online")]
        Online = 0b_0_10
    }
}
