using System.Drawing;

namespace RALRAREX.Editor.Properties
{
    /// <summary>
    /// The images and icons of the program. The art is missing: each is a blank 16x16 placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Image16Search_1 => new Bitmap(16, 16);
        internal static Bitmap Image16Search_2 => new Bitmap(16, 16);
        internal static Bitmap Image16Search_3 => new Bitmap(16, 16);
        internal static Bitmap Image16Search_4 => new Bitmap(16, 16);
        internal static Bitmap Image16Search_6 => new Bitmap(16, 16);
        internal static Bitmap Image16Wipe_1 => new Bitmap(16, 16);
        internal static Bitmap Image16Wipe_2 => new Bitmap(16, 16);
        internal static Bitmap Image16Wipe_3 => new Bitmap(16, 16);
        internal static Bitmap Image16Wipe_4 => new Bitmap(16, 16);
        internal static Bitmap Image16Gear_1 => new Bitmap(16, 16);
        internal static Bitmap Image16Gear_2 => new Bitmap(16, 16);
        internal static Bitmap Image16Gear_3 => new Bitmap(16, 16);
        internal static Bitmap Image16Unique => new Bitmap(16, 16);
        internal static Bitmap Image16Replace_2 => new Bitmap(16, 16);
        internal static Bitmap Image16Replace_3 => new Bitmap(16, 16);
        internal static Bitmap Image16Replace_4 => new Bitmap(16, 16);
        internal static Bitmap Image16Replace_5 => new Bitmap(16, 16);
        internal static Bitmap Image16Invert => new Bitmap(16, 16);
        internal static Bitmap Image16Count_4 => new Bitmap(16, 16);
        internal static Bitmap Image16Count_6 => new Bitmap(16, 16);

        internal static Icon IconBinocular => Icon.FromHandle(new Bitmap(16, 16).GetHicon());
        internal static Icon IconScrollRun => Icon.FromHandle(new Bitmap(16, 16).GetHicon());
        internal static Icon IconApplication => Icon.FromHandle(new Bitmap(16, 16).GetHicon());
    }
}
