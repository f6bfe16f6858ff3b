/*
 * Integration tests for WatermarkAdd.exe. xUnit makes a new instance for each test, so the
 * constructor and Dispose build and remove a temp folder for every test. Each folder holds
 * c:/SCANPSP with DELETED and MAKED subfolders and a blue watermark.png. A test draws its input
 * images, calls Run once to start the exe under mono with edited config values, then checks the
 * printed lines, the JPEGs in MAKED and the files in DELETED.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WatermarkAdd.Tests
{
    // Runs WatermarkAdd.exe with mono in a fresh folder laid out as the README says, on images drawn here.
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// On Linux, Path.Combine does not treat "c:/SCANPSP/" as rooted, so this is a subfolder of
        /// dir whose first level is named "c:". The trailing slash lets callers append names
        /// directly.
        /// </summary>
        private string Scans => Path.Combine(dir, "c:/SCANPSP/");

        public ProgramTests()
        {
            Directory.CreateDirectory(Scans + "DELETED");
            Directory.CreateDirectory(Scans + "MAKED");
            // Makes a link named C: that points to c:, so paths spelled with either letter case
            // reach the same folder.
            Start("ln", "-s c: C:").WaitForExit();
            // Centred on a 120x80 scan, this blue 40x20 watermark covers x 40..80, y 30..50.
            Draw("watermark.png", 40, 20, Color.Blue);
        }

        /// <summary>
        /// Removes the whole temp folder, the link included, after each test.
        /// </summary>
        public void Dispose() => Start("rm", "-rf " + dir).WaitForExit();

        private Process Start(string program, string arguments)
        {
            // Output is redirected so Run can collect the printed lines, and it is decoded as
            // UTF-8 so the Cyrillic messages compare intact.
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            return Process.Start(info);
        }

        // A PNG is drawn with alpha (4 bytes a pixel), a JPG with 3; the given format, such as a palette, overrides.
        private void Draw(string name, int width, int height, Color color, PixelFormat? format = null)
        {
            var png = name.EndsWith(".png");
            using (var bitmap = new Bitmap(width, height, format ?? (png ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb)))
            {
                var palette = bitmap.Palette;
                if (palette.Entries.Length > 0) { palette.Entries[0] = color; bitmap.Palette = palette; } // each pixel is entry 0
                else using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                // Any name not ending in .png is saved as JPEG.
                bitmap.Save(Scans + name, png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
        }

        // Copies the exe and its config, with the given settings changed, into the folder and runs it there.
        private string[] Run(params string[] settings)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WatermarkAdd.exe");
            var config = File.ReadAllText(exe + ".config");
            // Settings come as name/value pairs. Group 1 keeps the text from the quoted name
            // through <value>, and the old text up to the next '<' is replaced. For example, pair
            // ("waterMarkPosX", "30") turns <value>0< into <value>30<.
            for (int i = 0; i < settings.Length; i += 2)
                config = Regex.Replace(config, "(\"" + settings[i] + "\"[^>]*>\\s*<value>)[^<]*", "${1}" + settings[i + 1]);
            // File.Copy without overwrite throws if the exe is already there, so each test can
            // call Run only once.
            File.Copy(exe, Path.Combine(dir, "WatermarkAdd.exe"));
            File.WriteAllText(Path.Combine(dir, "WatermarkAdd.exe.config"), config);
            var process = Start("mono", "WatermarkAdd.exe");
            // The output is read to the end before WaitForExit, so the child cannot block on a
            // full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // Empty lines are dropped, so output.Length counts only real messages.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string[] Results(int count)
        {
            // Files are sorted by full path, so tests can index them in a stable order.
            var files = Directory.GetFiles(Scans + "MAKED").OrderBy(f => f).ToArray();
            Assert.Equal(count, files.Length);
            return files;
        }

        private static void AssertColor(Color expected, Bitmap bitmap, int x, int y)
        {
            var actual = bitmap.GetPixel(x, y);
            // Allows JPEG drift. For example, expected blue (0,0,255) against an actual
            // (10,12,240) sums to 37 and passes.
            Assert.True(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) < 90, $"({x},{y}) is {actual}");
        }

        [Fact]
        public void Watermark_IsDrawnCentredOnEachScan_AndSavedAsNumberedJpeg()
        {
            Draw("scan1.jpg", 120, 80, Color.White);
            Draw("scan2.png", 120, 80, Color.White);
            // Covers three layouts: 24-bit JPEG, 32-bit ARGB PNG and 8-bit palette PNG.
            Draw("scan3.png", 120, 80, Color.White, PixelFormat.Format8bppIndexed);

            Run();

            var files = Results(3);
            for (int i = 0; i < 3; i++)
            {
                Assert.Matches(@"/\d{4}\.\d\d\.\d\d \d\d\.\d\d\.\d\d - 00" + (i + 1) + @" Копия Паспорта\.jpg$", files[i]);
                var result = new Bitmap(files[i]);
                Assert.Equal(ImageFormat.Jpeg, result.RawFormat);
                Assert.Equal(new Size(120, 80), result.Size);
                // (60,40) lies inside the watermark's x 40..80 and y 30..50. (30,40) lies to its
                // left, and (60,20) lies above it.
                AssertColor(Color.Blue, result, 60, 40);
                AssertColor(Color.White, result, 30, 40);
                AssertColor(Color.White, result, 60, 20);
            }
        }

        [Fact]
        public void Offset_MovesWatermarkFromCentre()
        {
            Draw("scan.jpg", 120, 80, Color.White);

            // This offset moves the watermark to x 70..110 and y 10..30. (100,15) is inside it.
            // (60,20) is left of it, and (90,40) is below it.
            Run("waterMarkPosX", "30", "waterMarkPosY", "-20");

            var result = new Bitmap(Results(1)[0]);
            AssertColor(Color.Blue, result, 100, 15);
            AssertColor(Color.White, result, 60, 20);
            AssertColor(Color.White, result, 90, 40);
        }

        [Fact]
        public void GrayScale_MakesPaddedRgbAndAlphaScansGray_WithRedAsSeventySix()
        {
            // 101 px at 3 bytes a pixel leaves a padding byte at each row's end.
            Draw("padded.jpg", 101, 60, Color.Red);
            // At 4 bytes a pixel, rows have no padding.
            Draw("alpha.png", 60, 40, Color.Red);

            Run("grayScaleColor", "True");

            foreach (var result in Results(2).Select(f => new Bitmap(f)))
            {
                AssertColor(Color.FromArgb(76, 76, 76), result, 2, 2);
                // Every pixel must have near-equal channels, including the watermark area and the
                // row ends.
                for (int y = 0; y < result.Height; y++)
                for (int x = 0; x < result.Width; x++)
                {
                    var pixel = result.GetPixel(x, y);
                    Assert.True(Math.Abs(pixel.R - pixel.G) <= 6 && Math.Abs(pixel.G - pixel.B) <= 6, $"({x},{y}) is {pixel}");
                }
            }
        }

        [Fact]
        public void Archive_MovesOriginalsToDeleted_ReplacingSameName()
        {
            Draw("scan.png", 50, 50, Color.White);
            // The bytes are read before Run, because Run moves the file away.
            var original = File.ReadAllBytes(Scans + "scan.png");
            File.WriteAllText(Scans + "DELETED/scan.png", "older");

            Run();

            Assert.False(File.Exists(Scans + "scan.png"));
            Assert.Equal(original, File.ReadAllBytes(Scans + "DELETED/scan.png"));
        }

        [Fact]
        public void Screening_SkipsTextAndWatermark_ReportsUnknownAndBrokenFiles_AndDoesTheRest()
        {
            File.WriteAllText(Scans + "notes.txt", "text");
            File.WriteAllText(Scans + "other.bmp", "other");
            File.WriteAllText(Scans + "broken.jpg", "not a picture");
            Draw("scan.png", 50, 50, Color.White);

            var output = Run();

            // Neither notes.txt nor watermark.png produces a message.
            Assert.Equal(2, output.Length);
            Assert.Contains("Неизвестный тип файла - c:/SCANPSP/other.bmp", output);
            // StartsWith is used because the message continues past the path.
            Assert.Contains(output, line => line.StartsWith("Не удалось открыть и сконвертировать JPG - c:/SCANPSP/broken.jpg"));
            Results(1);
            // Only the processed scan is moved, and the broken file and the text file stay in
            // place.
            Assert.True(File.Exists(Scans + "DELETED/scan.png") && File.Exists(Scans + "broken.jpg") && File.Exists(Scans + "notes.txt"));
        }
    }
}
