using System;
using DalbeNia.Emvvm.Enums;

namespace DalbeNia.Emvvm.Models
{
    /// <summary>
    /// Display data in pixels: Width and Height are the app's area, MaxWidth and MaxHeight the
    /// whole display. Virtual sizes are in density-independent units (pixels / ScaleFactor).
    /// </summary>
    public class Screen
    {
        public ScreenOrientation Orientation { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }
        public double RawDpiX { get; set; }
        public double RawDpiY { get; set; }
        public double ScaleFactor { get; set; }

        public double Pixels => Width * Height;
        public double VirtualWidth => Width / ScaleFactor;
        public double VirtualHeight => Height / ScaleFactor;
        public double VirtualMaxWidth => MaxWidth / ScaleFactor;
        public double HorizontalAppSizeInInches => Width / RawDpiX;
        public double DiagonalScreenSizeInInches => Math.Sqrt(Math.Pow(MaxWidth / RawDpiX, 2) + Math.Pow(MaxHeight / RawDpiY, 2));
    }
}
