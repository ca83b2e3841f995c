/*
 * Converts GDI+ bitmaps to WPF bitmap images, writes images to disk and compares them, passing
 * each image through a JPEG encoder. Because every conversion re-encodes as JPEG, each call is
 * lossy. Two images are compared by their re-encoded bytes rather than by pixels. Failures are
 * logged through the shared class logger and swallowed, so callers get a fallback value instead of
 * an exception.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Linq;
using NLog;

namespace Kiosk.Ui.Helpers
{
    public static class BitmapExtension
    {
        /// <summary>
        /// Shared by all the methods below to record the exceptions they swallow.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /*********************************************************************************************
        * Function Name    : ToBitmapImage
        * Purpose          : Converts a Bitmap object to a BitmapImage object
        *********************************************************************************************/
        public static BitmapImage ToBitmapImage(this System.Drawing.Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();

            try
            {
                // The stream is disposed when this block ends. CacheOption OnLoad makes EndInit
                // decode the whole image first, so the BitmapImage no longer needs the stream
                // afterward.
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);
                    // Rewind after Save, otherwise the decoder would start reading at the end of
                    // the written data.
                    memory.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmapImage.EndInit();
                }
                // Freezing makes the image read-only so it can be used from threads other than the
                // one that created it.
                bitmapImage.Freeze();
            }
            catch(Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
            // On failure the caller still gets a BitmapImage, not null, but it may hold no decoded
            // image.
            return bitmapImage;
        }


        /*********************************************************************************************
        * Function Name    : Save
        * Purpose          : Saves the image as a time-stamped JPEG file in the given folder
        *********************************************************************************************/
        public static void Save(this BitmapImage bitmapImage, string path)
        {
            try
            {
                BitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                // The file name is the current local time to the second, so two saves into the
                // same folder within one second overwrite each other through FileMode.Create. The
                // path is joined with a backslash, so it is expected without a trailing separator.
                using (FileStream fileStream = new FileStream(path + "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".jpg", FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        public static byte[] ToBytes(this BitmapImage bitmapImage)
        {
            byte[] data = null;
            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    data = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
            // Null when encoding failed, which IsEqual treats as not equal.
            return data;
        }

        /// <summary>
        /// Equal only when both images re-encode to identical JPEG byte sequences. A null image or
        /// a failed encode on either side gives false.
        /// </summary>
        public static bool IsEqual(this BitmapImage image1, BitmapImage image2)
        {
            if (image1 == null || image2 == null) return false;
            byte[] bytes1 = ToBytes(image1);
            byte[] bytes2 = ToBytes(image2);
            if (bytes1 == null || bytes2 == null) return false;
            return bytes1.SequenceEqual(bytes2);
        }
    }
}
