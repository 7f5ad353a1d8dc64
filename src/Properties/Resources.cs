// Blank placeholders for the program's icons and menu images, which the first commit does not
// hold: every icon is Properties/blank.ico and every image Properties/blank16x16.png.
using System.Drawing;
using System.IO;

namespace GalviNia.Properties
{
    internal static class Resources
    {
        private static Stream Blank(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("GalviNia.Properties." + name);
        }

        private static Icon BlankIcon => new Icon(Blank("blank.ico"));
        private static Bitmap BlankImage => new Bitmap(Blank("blank16x16.png"));

        internal static Icon DCP => BlankIcon;
        internal static Icon dcp => BlankIcon;
        internal static Bitmap external_link16x16 => BlankImage;
        internal static Bitmap chromex16x16 => BlankImage;
        internal static Bitmap firefox16x16 => BlankImage;
        internal static Bitmap iexplorer16x16 => BlankImage;
        internal static Bitmap gear16x16 => BlankImage;
        internal static Bitmap tools16x16 => BlankImage;
        internal static Bitmap user16x16 => BlankImage;
        internal static Bitmap folder16x16 => BlankImage;
        internal static Bitmap info16x16 => BlankImage;
    }
}
