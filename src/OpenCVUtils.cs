using System;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using OpenCvSharp;

namespace Maps.Plugin.ChemiSem.Manager
{
    /// <summary>
    /// Implements the <see cref="IOpenCVUtils"/> interface.
    /// </summary>
    public class OpenCVUtils : IOpenCVUtils
    {
        /// <summary>
        /// Converts the BGR 24 bit image to grayscale and resizes
        /// </summary>
        /// <param name="targetGrayScaleImageFilePath">the image file path to write the gray scale image to</param>
        /// <param name="targetImagFilePath">the image file path to write the resized image to</param>
        /// <param name="byteValues">the byte data of the image</param>
        /// <param name="imageWidth">the width of the loaded image</param>
        /// <param name="imageHeight">the height of the loaded image</param>
        /// <param name="targetImageWidth">the width of the resized image</param>
        /// <param name="targetImageHeight">the height of the resized image</param>
        /// <param name="targetIs16Bit">Should the target image be 16 bit per pixel.</param>
        public void ConvertBgrImageToGrayscaleAndResize(
            string targetGrayScaleImageFilePath,
            string targetImagFilePath,
            byte[] byteValues,
            int imageWidth,
            int imageHeight,
            int targetImageWidth,
            int targetImageHeight,
            bool targetIs16Bit)
        {
            // The byte array must hold at least imageWidth * imageHeight * 3 bytes in packed BGR
            // order without row padding; Marshal.Copy writes straight into the Mat buffer without
            // a bounds check against it.
            using (var bgrImg = new Mat(new Size(imageWidth, imageHeight), MatType.CV_8UC3) )
            using (var bgrMat = new Mat())
            using (var grayscaleImg = new Mat())
            using (var resizedImg = new Mat())
            {
                System.Runtime.InteropServices.Marshal.Copy(byteValues, 0, bgrImg.Data, byteValues.Length);

                Cv2.CvtColor(bgrImg, bgrMat, ColorConversionCodes.BGR2GRAY);

                // Scaling by 256 spreads the 8-bit gray range over 16 bits, for example 255
                // becomes 65280.
                bgrMat.ConvertTo(grayscaleImg, MatType.CV_16UC1, 256);

                if (targetIs16Bit)
                {
                    // The 16-bit path resizes the scaled image, while the 8-bit path resizes the
                    // unscaled gray image; the gray file written below is always the full-size
                    // 16-bit one.
                    Cv2.Resize(grayscaleImg, resizedImg, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                }
                else
                {
                    Cv2.Resize(bgrMat, resizedImg, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                }

                Cv2.ImWrite(targetGrayScaleImageFilePath, grayscaleImg);
                Cv2.ImWrite(targetImagFilePath, resizedImg);
            }
        }

        /// <summary>
        /// Converts the 16 bit single channel image to 16 bit and resizes
        /// </summary>
        /// <param name="sourceImageFilePath">the source image file path</param>
        /// <param name="targetImagFilePath">the image file path to write the resized image to</param>
        /// <param name="targetImageWidth">the width of the resized image</param>
        /// <param name="targetImageHeight">the height of the resized image</param>
        /// <param name="targetIs16Bit">Should the target image be 16 bit per pixel.</param>
        public void Convert16GrayscaleImageAndResize(
            string sourceImageFilePath,
            string targetImagFilePath,
            int targetImageWidth,
            int targetImageHeight,
            bool targetIs16Bit)
        {
            using (var img = Cv2.ImRead(sourceImageFilePath, ImreadModes.Unchanged))
            {
                if (!targetIs16Bit)
                {
                    // Dividing by 256 reverses the 16-bit scaling, for example 65280 becomes 255.
                    img.ConvertTo(img, MatType.CV_8U, 1.0 / 256.0);
                }

                using (var resizedImg = new Mat())
                {
                    Cv2.Resize(img, resizedImg, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                    Cv2.ImWrite(targetImagFilePath, resizedImg);
                }
            }
        }

        /// <summary>
        /// Adjusts the brightness and contrast of the single channel image and resizes it.
        /// </summary>
        /// <param name="sourceImageFilePath">The source image file path.</param>
        /// <param name="targetImagFilePath">The image file path to write the resized image to.</param>
        /// <param name="alpha">Alpha value..</param>
        /// <param name="beta">Beta value.</param>
        /// <param name="targetImageWidth">The width of the resized image.</param>
        /// <param name="targetImageHeight">The height of the resized image.</param>
        /// <param name="targetIs16Bit">Should the target image be 16 bit per pixel.</param>
        public void AdjustBrightnessAndContrastAndResize(
            string sourceImageFilePath,
            string targetImagFilePath,
            double alpha,
            double beta,
            int targetImageWidth,
            int targetImageHeight,
            bool targetIs16Bit)
        {
            // Load changed Tif image and resize 
            using (var img = Cv2.ImRead(sourceImageFilePath, ImreadModes.Unchanged))
            {
                // Adjust
                img.ConvertTo(img, img.Type(), alpha, beta);

                // Convert
                if (!targetIs16Bit)
                {
                    // The brightness and contrast change is applied before narrowing to 8 bits, so
                    // it works on the full 16-bit range.
                    img.ConvertTo(img, MatType.CV_8U, 1.0 / 256.0);
                }

                // Resize
                using (var resizedImg = new Mat())
                {
                    Cv2.Resize(img, resizedImg, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);
                    Cv2.ImWrite(targetImagFilePath, resizedImg);
                }
            }
        }

        /// <summary>
        /// Loads the grayscale image and resizes it.
        /// </summary>
        /// <param name="imageFilePath">The image file path.</param>
        /// <param name="targetImageWidth">The width of the resized image.</param>
        /// <param name="targetImageHeight">The height of the resized image.</param>
        /// <returns>the byte data of the resized and converted image.</returns>
        public byte[] LoadGrayscaleImageAndResize(string imageFilePath, int targetImageWidth, int targetImageHeight)
        {
            using (var img = Cv2.ImRead(imageFilePath, ImreadModes.Grayscale))
            {
                using (var resizedImg = new Mat())
                {
                    Cv2.Resize(img, resizedImg, new Size(targetImageWidth, targetImageHeight), 0, 0, InterpolationFlags.Nearest);

                    // ElemSize is 1 for an image read as grayscale, so the length is width times
                    // height; the Mat rows are assumed contiguous for the copy.
                    int length = targetImageWidth * targetImageHeight * resizedImg.ElemSize();
                    var byteValues = new byte[length];
                    System.Runtime.InteropServices.Marshal.Copy(resizedImg.Data, byteValues, 0, length);
                    return byteValues;
                }
            }
        }
    }
}
