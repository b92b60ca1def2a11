using System.Drawing;
using System.Reflection;

namespace NANCSY.Properties
{
    // The form's images, embedded from Properties/*.png. The original art is missing: the files
    // are blank placeholders.
    internal static class Resources
    {
        internal static Image play => Load("play");
        internal static Image loading => Load("loading");
        internal static Image On100 => Load("On100");
        internal static Image Off100 => Load("Off100");

        private static Image Load(string name)
        {
            return Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("NANCSY.Properties." + name + ".png"));
        }
    }
}
