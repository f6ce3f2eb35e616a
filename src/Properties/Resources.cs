using System.Drawing;
using System.IO;
using System.Reflection;

namespace WB2FSupportTool.Properties
{
    /// <summary>
    /// Images embedded from Properties\*.png.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap up
        {
            get { return LoadPng("up"); }
        }

        internal static Bitmap down
        {
            get { return LoadPng("down"); }
        }

        // Returns a new bitmap each call, like designer resources; a blank 20x20 one when the
        // resource is missing.
        private static Bitmap LoadPng(string name)
        {
            Assembly asm = typeof(Resources).Assembly;
            using (Stream s = asm.GetManifestResourceStream("WB2FSupportTool.Properties." + name + ".png"))
            {
                if (s == null)
                {
                    return new Bitmap(20, 20);
                }
                using (Bitmap b = new Bitmap(s))
                {
                    // A copy does not depend on the stream any more.
                    return new Bitmap(b);
                }
            }
        }
    }
}
