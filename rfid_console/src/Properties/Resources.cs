using System.Drawing;

namespace rfid_console.Properties
{
    /// <summary>
    /// Placeholder art: the icon is a blank 16x16 image made in code.
    /// </summary>
    internal static class Resources
    {
        private static Icon elrenexStar;

        internal static Icon elrenex_star
        {
            get
            {
                if (elrenexStar == null)
                {
                    elrenexStar = Icon.FromHandle(new Bitmap(16, 16).GetHicon());
                }
                return elrenexStar;
            }
        }
    }
}
