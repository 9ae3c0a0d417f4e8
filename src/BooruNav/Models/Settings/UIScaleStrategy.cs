using System.ComponentModel.DataAnnotations;

namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Describes the different pixel-density factor types that can be
    /// applied on XAML controls
    /// </summary>
    public enum UIScaleStrategy
    {
        /// <summary>
        /// No scaling, values specified in the XAML will be used directly
        /// </summary>
        [Display(Name = "No scaling")]
        NoScaling,
        /// <summary>
        /// Scales based on the screen and window dimensions. The minimum of
        /// the two values is used
        /// </summary>
        [Display(Name = "Scale to screen or window")]
        ScaleToScreenOrWindow,
        /// <summary>
        /// Scales values based only on the screen's DPI information
        /// </summary>
        [Display(Name = "Scale to screen")]
        ScaleToScreen,
        /// <summary>
        /// Scales values based only on the window's DPI information
        /// </summary>
        [Display(Name = "Scale to window")]
        ScaleToWindow
    }
}
