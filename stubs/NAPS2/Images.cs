/*
 * Stands in for NAPS2's image types, which no registry here serves: a scanned page is the bytes
 * of a JPEG sheet file, handed back as they are.
 */
namespace NAPS2.Images
{
    public abstract class ImageContext;

    public enum ImageFileFormat { Jpeg }

    public sealed class ImageSaveOptions
    {
        public int Quality { get; set; }
    }

    /// <summary>One page off the stand-in feeder. Its bytes are already a JPEG, so saving copies them.</summary>
    public sealed class ProcessedImage(byte[] jpeg) : IDisposable
    {
        public MemoryStream SaveToMemoryStream(ImageFileFormat format, ImageSaveOptions options) =>
            new(jpeg, writable: false);

        public void Dispose() { }
    }
}

namespace NAPS2.Images.Wpf
{
    public sealed class WpfImageContext : ImageContext;
}
