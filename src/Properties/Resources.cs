using System.Drawing;
using System.Resources;

namespace Wave.Properties
{
    /// <summary>
    /// The images the forms' buttons show, read from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("Wave.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap minus1 => (Bitmap)resourceManager.GetObject("minus1");

        internal static Bitmap plus1 => (Bitmap)resourceManager.GetObject("plus1");
    }
}
