/*
 * Declares image helpers that write a converted, resized file or return resized grayscale bytes;
 * each takes a target width and height.
 */
namespace Maps.Plugin.ChemiSem.Manager.Interfaces
{
    public interface IOpenCVUtils
    {
        /// <summary>
        /// Starts from raw bytes with their own width and height, and takes two output paths plus a
        /// 16-bit flag.
        /// </summary>
        void ConvertBgrImageToGrayscaleAndResize(string targetGrayScaleImageFilePath, string targetImagFilePath, byte[] byteValues, int imageWidth, int imageHeight, int targetImageWidth, int targetImageHeight, bool targetIs16Bit);
        void Convert16GrayscaleImageAndResize(string sourceImageFilePath, string targetImagFilePath, int targetImageWidth, int targetImageHeight, bool targetIs16Bit);
        void AdjustBrightnessAndContrastAndResize(string sourceImageFilePath, string targetImagFilePath, double alpha, double beta, int targetImageWidth, int targetImageHeight, bool targetIs16Bit);
        /// <summary>
        /// Returns bytes instead of writing a file, and takes no bit-depth flag.
        /// </summary>
        byte[] LoadGrayscaleImageAndResize(string imageFilePath, int targetImageWidth, int targetImageHeight);
    }
}
