/*
 * Watermarks the JPG and PNG scans in the c:/SCANPSP folder and moves the originals aside. Main
 * first loads every readable image, keeping the files list in step with the images list, then
 * draws the watermark on each, saves it as a JPEG under MAKED, and only after all saves moves the
 * source files into DELETED. The watermark offset and the grayscale choice come from the
 * application's Settings, which WatermarkImage and SaveToJPG read on every call.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using WatermarkAdd.Properties;
using System;
using System.Collections.Generic;

namespace WatermarkAdd
{
    class Program
    {
        private static Bitmap ConvertBitmapToGrayscale(Bitmap bmp)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // The bits are locked in the bitmap's own pixel format, so the loop below must step by
            // that format's byte size.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);
            var ptr = bmpData.Scan0;
            // Stride can be negative for bottom-up bitmaps, so its absolute value is used to size
            // the buffer and to find each row's start.
            int bytes = Math.Abs(bmpData.Stride) * bmp.Height;
            var rgbValues = new byte[bytes];
            Marshal.Copy(ptr, rgbValues, 0, bytes);
            // Goes row by row by Stride and pixel by pixel by the format's bytes per pixel, skipping
            // the row padding; GDI+ keeps a pixel as B, G, R, and an alpha byte after them is left alone.
            int pixelSize = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
            for (int row = 0; row < bmp.Height; row++)
            for (int i = row * Math.Abs(bmpData.Stride); i < row * Math.Abs(bmpData.Stride) + bmp.Width * pixelSize; i += pixelSize)
            {
                // Weighted luminance, truncated by the cast: R=200, G=100, B=50 gives 60 + 59 +
                // 5.5 = 124.5, stored as 124.
                byte gray = (byte)(rgbValues[i + 2] * .30 + rgbValues[i + 1] * .59 + rgbValues[i] * .11);
                rgbValues[i] = rgbValues[i + 1] = rgbValues[i + 2] = gray;
            }
            Marshal.Copy(rgbValues, 0, ptr, bytes);
            bmp.UnlockBits(bmpData);
            // The same bitmap is modified in place and returned.
            return bmp;
        }
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            foreach (var codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }

            // Null is returned when no installed encoder matches the format.
            return null;
        }
        public static void SaveToJPG(Bitmap bmp, string path)
        {

            var jpegEncoder = GetEncoder(ImageFormat.Jpeg);

            var myEncoderParameters = new EncoderParameters(1);
            // JPEG quality runs from 0 to 100, so 25 trades detail for a small file.
            myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 25L);

            if (Settings.Default.grayScaleColor)
            {
                bmp = ConvertBitmapToGrayscale(bmp);
            }

            bmp.Save(path, jpegEncoder, myEncoderParameters);
        }
        public static Bitmap ConvertToBitmap(string fileName)
        {
            return new Bitmap(fileName);
        }
        public static Bitmap WatermarkImage(Bitmap image, Bitmap watermark)
        {
            // Graphics can't be made on a palette-indexed image, such as an 8-bit PNG, so it is drawn
            // on a 32-bit copy; the caller still disposes the original.
            if ((image.PixelFormat & PixelFormat.Indexed) != 0) image = new Bitmap(image);
            using (Graphics imageGraphics = Graphics.FromImage(image))
            {
                // This changes the shared watermark bitmap on every call, matching its DPI to the
                // target image.
                watermark.SetResolution(imageGraphics.DpiX, imageGraphics.DpiY);

                // The watermark is centred, then shifted by the setting: a 1000-pixel-wide image
                // with a 200-pixel watermark gives 400 + waterMarkPosX.
                var x = (image.Width - watermark.Width) / 2 + Settings.Default.waterMarkPosX;
                var y = (image.Height - watermark.Height) / 2 + Settings.Default.waterMarkPosY;

                imageGraphics.DrawImage(watermark, x, y, watermark.Width, watermark.Height);
            }
            return image;
        }
        private static void DeleteFile(string file)
        {
            // An existing file of the same name in DELETED is removed first, because File.Move
            // throws when the destination exists.
            var destination = "c:/SCANPSP/DELETED/" + Path.GetFileName(file);

            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(file, destination);
        }
        static void Main(string[] args)
        {
            var files = new List<string>();
            var watermark = new Bitmap("c:/SCANPSP/watermark.png");
            var images = new List<Bitmap>();

            foreach (var file in Directory.GetFiles("c:/SCANPSP/"))
            {
                // These are substring tests on the whole path, lower-cased, not exact extension
                // checks.
                if (file.ToLower().Contains("watermark.png") || file.ToLower().Contains(".txt"))
                {
                    continue;
                }

                if (file.ToUpper().Contains(".JPG"))
                {
                    try
                    {
                        // The path is added only after the image loads, so a file that fails to
                        // open is neither watermarked nor moved.
                        images.Add(ConvertToBitmap(file));
                        files.Add(file);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Не удалось открыть и сконвертировать JPG - " + file + " ошибка: " + e.Message);
                    }
                    continue;
                }
                
                if (file.ToUpper().Contains(".PNG"))
                {
                    try
                    {
                        images.Add(new Bitmap(file));
                        files.Add(file);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Не удалось открыть PNG - " + file + " ошибка: " + e.Message);
                    }
                    continue;
                }
                
                Console.WriteLine("Неизвестный тип файла - " + file);
            }

            var i = 0;
            foreach (var image in images)
            {
                i++;
                var waterMarked = WatermarkImage(image, watermark);

                // The timestamp is only to the second, so the counter keeps names distinct within
                // a run: i = 7 gives "007".
                var newFile = DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss - ") + i.ToString("D3") + " Копия Паспорта.jpg";

                SaveToJPG(waterMarked, @"C:/SCANPSP/MAKED/" + newFile);

                // The source image is disposed only after its watermarked copy has been saved.
                image.Dispose();
            }

            // Originals are moved only after every image has been saved, so an exception during
            // saving leaves all source files in place.
            foreach (var file in files)
            {
                DeleteFile(file);
            }
        }
    }
}
