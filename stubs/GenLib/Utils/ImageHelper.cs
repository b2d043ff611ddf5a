// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace GenLib.Utils
{
    public static class ImageHelper
    {
        /// <summary>Saves the image as a JPEG file with the given quality (0-100).</summary>
        public static void SaveJpeg(Image image, string path, long quality)
        {
            if (image == null)
                throw new ArgumentNullException("image");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            if (quality < 0 || quality > 100)
                throw new ArgumentOutOfRangeException("quality", quality, "JPEG quality must be between 0 and 100.");

            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (codec == null)
                throw new InvalidOperationException("No JPEG encoder is available.");

            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                image.Save(path, codec, parameters);
            }
        }
    }
}
