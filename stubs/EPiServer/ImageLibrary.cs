// Stand-in for the CMS host's image service client (EPiServer.ImageLibrary), written from the add-on's calls:
// renders image operations in process with System.Drawing instead of calling a remote image service.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace EPiServer.ImageLibrary
{
    public enum ImageEditorCommand { ThumbnailByArea }

    /// <summary>An operation on an image; ThumbnailByArea is the one command there is.</summary>
    public class ImageOperation
    {
        public ImageOperation(ImageEditorCommand command, int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class ImageServiceClient : IDisposable
    {
        /// <summary>The endpoint name picks a remote service in the real host; here the image is rendered locally.</summary>
        public ImageServiceClient(string endpointConfigurationName) { }

        /// <summary>
        /// Applies the operations in turn, each (ThumbnailByArea) scaling to the size whose area is width x height with
        /// the image's aspect ratio. The result is encoded as mimeType (JPEG with the given quality).
        /// </summary>
        public byte[] RenderImage(byte[] imageData, IEnumerable<ImageOperation> operations, string mimeType, float zoomFactor, int quality)
        {
            Bitmap image;
            using (var input = new MemoryStream(imageData)) image = new Bitmap(input);
            try
            {
                foreach (var operation in operations)
                {
                    var scale = Math.Sqrt((double)operation.Width * operation.Height / ((double)image.Width * image.Height));
                    var size = new Size(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
                    size = new Size(Math.Max(1, (int)Math.Round(size.Width * zoomFactor)), Math.Max(1, (int)Math.Round(size.Height * zoomFactor)));
                    var scaled = new Bitmap(size.Width, size.Height);
                    using (var graphics = Graphics.FromImage(scaled))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(image, 0, 0, size.Width, size.Height);
                    }
                    image.Dispose();
                    image = scaled;
                }
                return Encode(image, mimeType, quality);
            }
            finally
            {
                image.Dispose();
            }
        }

        static byte[] Encode(Image image, string mimeType, int quality)
        {
            var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => string.Equals(c.MimeType, mimeType, StringComparison.OrdinalIgnoreCase))
                ?? ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Png.Guid);
            using (var output = new MemoryStream())
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                image.Save(output, codec, parameters);
                return output.ToArray();
            }
        }

        public void Dispose() { }
    }
}
