// Stand-in for the maker's GenLib library (GenLib.Camera): written from its callers in src/.
using System.Drawing;

namespace GenLib.Camera
{
    /// <summary>
    /// A camera's picture. The camera is a device; this is its plain stand-in:
    /// the picture taken and its description.
    /// </summary>
    public class Photo
    {
        public Image Image { get; set; }

        public string Description { get; set; }
    }
}
