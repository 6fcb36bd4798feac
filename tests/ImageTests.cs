/*
 * Checks btmImageTool conversions between 24-bit bitmaps, 8-bit indexed bitmaps and HALCON images,
 * and CCDRes calibration and offset arithmetic. Inputs are small synthetic images and exact affine
 * or rotation cases, so every expected value can be worked by hand.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using HalconDotNet;
using Xunit;

namespace ToolDll.Tests
{
    public class ImageTests
    {
        private readonly btmImageTool tool = new btmImageTool();

        // width*3 的 24 位图: 白、灰、(R10, G200, B30), 其余为 (r*40, c*30, 7)
        private static Bitmap Colour(int width = 5)
        {
            var bmp = new Bitmap(width, 3, PixelFormat.Format24bppRgb);
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < width; c++)
                    bmp.SetPixel(c, r, Color.FromArgb(r * 40, c * 30, 7));
            // These three pixels overwrite the pattern so that white, an equal-channel grey and a
            // mixed colour can be checked exactly.
            bmp.SetPixel(0, 0, Color.White);
            bmp.SetPixel(1, 0, Color.FromArgb(77, 77, 77));
            bmp.SetPixel(2, 1, Color.FromArgb(10, 200, 30));
            return bmp;
        }

        private static byte[,] Bytes8(Bitmap bmp)
        {
            Assert.Equal(PixelFormat.Format8bppIndexed, bmp.PixelFormat);
            // Rows are padded to Stride bytes, so only the first Width bytes of each row are
            // copied into the result array.
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
            var raw = new byte[d.Stride * bmp.Height];
            Marshal.Copy(d.Scan0, raw, 0, raw.Length);
            bmp.UnlockBits(d);
            var v = new byte[bmp.Height, bmp.Width];
            for (int r = 0; r < bmp.Height; r++)
                for (int c = 0; c < bmp.Width; c++)
                    v[r, c] = raw[r * d.Stride + c];
            return v;
        }

        [Fact]
        public void Bitmap24ToBitmap8GivesGreyIndexedPixelsFromAFileAndInPlace()
        {
            string file = Path.Combine(Help.NewDir(), "c.bmp");
            using (Bitmap src = Colour()) src.Save(file, ImageFormat.Bmp);

            Assert.True(tool.Bitmap24ToBitmap8(file, out Bitmap grey));
            Bitmap inPlace = Colour();
            Assert.True(tool.Bitmap24ToBitmap8(ref inPlace));
            foreach (Bitmap b in new[] { grey, inPlace })
            {
                byte[,] v = Bytes8(b);
                Assert.Equal(255, v[0, 0]);                  // 白仍为 255 (权重之和为 1)
                Assert.Equal(77, v[0, 1]);
                Assert.Equal(123, v[1, 2]);                  // 10*0.299 + 200*0.587 + 30*0.114 = 123.8, 截断
                // Palette entry i must be the grey (i, i, i), so each index reads as its own grey
                // level.
                Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), b.Palette.Entries[200].ToArgb());
            }

            // 不是 24 位的文件: 失败, 输出为原样重新载入的图
            string file8 = Path.Combine(Help.NewDir(), "g.bmp");
            grey.Save(file8, ImageFormat.Bmp);
            Assert.False(tool.Bitmap24ToBitmap8(file8, out Bitmap again));
            Assert.Equal(grey.Size, again.Size);
            // 原地转换不是 24 位的图: 失败, 调用者拿回未锁定的原图
            Bitmap input = grey;
            // The bitmap is already 8-bit, so the in-place conversion must fail and hand back the
            // same object, which can still be locked and read.
            Assert.False(tool.Bitmap24ToBitmap8(ref grey));
            Assert.Same(input, grey);
            Assert.Equal(255, Bytes8(grey)[0, 0]);
        }

        [Fact]
        public void BitmapsAndHImagesConvertBothWaysKeepingThePixels()
        {
            HImage colour = btmImageTool.BitmapToHImage_24(Colour());
            // Channels come back in R, G, B order, matching the pixel set with FromArgb(10, 200,
            // 30).
            Assert.Equal("[10, 200, 30]", Help.Gray(colour, 1, 2));
            // Pixel (2, 4) follows the pattern: (2*40, 4*30, 7) = (80, 120, 7).
            Assert.Equal("[80, 120, 7]", Help.Gray(colour, 2, 4));

            // 宽 5: 位图每行有 3 字节填充
            var bmp8 = new Bitmap(5, 2, PixelFormat.Format8bppIndexed);
            BitmapData d = bmp8.LockBits(new Rectangle(0, 0, 5, 2), ImageLockMode.WriteOnly, bmp8.PixelFormat);
            // For width 5 the stride is 8 bytes, so byte i goes to row i / 5 and column i % 5.
            // Pixel (1, 3) is i = 8, which holds 120.
            for (int i = 0; i < 10; i++) Marshal.WriteByte(d.Scan0, i / 5 * d.Stride + i % 5, (byte)(i * 15));
            bmp8.UnlockBits(d);
            HImage grey = btmImageTool.BitmapToHImage_8(bmp8);
            Assert.Equal("120", Help.Gray(grey, 1, 3));

            byte[,] back = Bytes8(tool.HObjectToBitmap(grey, true));
            Assert.Equal(8 * 15, back[1, 3]);
            byte[,] fromColour = Bytes8(tool.HObjectToBitmap(btmImageTool.BitmapToHImage_24(Colour()), false));
            Assert.Equal(255, fromColour[0, 0]);
            Assert.Equal(77, fromColour[0, 1]);
            // The true grey value here is 123.8, so this path may truncate or round and either
            // result is accepted.
            Assert.InRange(fromColour[1, 2], 123, 124);

            Assert.Equal("120", Help.Gray(tool.HObjectToHImage8(grey), 1, 3));
            HImage rebuilt = tool.HObjectToHImage24(colour);
            Assert.Equal("[10, 200, 30]", Help.Gray(rebuilt, 1, 2));
            HOperatorSet.GetImageSize(rebuilt, out HTuple w, out HTuple h);
            Assert.Equal(5, (int)w);
            Assert.Equal(3, (int)h);
        }
    }

    public class CalibrationTests
    {
        // 像素 → 世界: x = 2*px + 0.5*py + 10, y = -0.5*px + 2*py + 5
        private static readonly double[] Px = { 0, 100, 0, 100 }, Py = { 0, 0, 100, 100 };
        /// <summary>
        /// Affine maps used as exact world coordinates for the four corner pixels.
        /// </summary>
        private static double[] Wx(double[] px, double[] py) { var r = new double[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = 2 * px[i] + 0.5 * py[i] + 10; return r; }
        private static double[] Wy(double[] px, double[] py) { var r = new double[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = -0.5 * px[i] + 2 * py[i] + 5; return r; }

        private static CCDRes Identity()
        {
            var ccd = new CCDRes();
            // Pixels used as their own world points give an identity calibration, which the offset
            // tests use as the second camera.
            Assert.True(ccd.Calibrate(Px, Py, Px, Py));
            return ccd;
        }

        private static void Near(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 6);
        }

        [Fact]
        public void CalibrateMapsPixelsToWorldAndBack()
        {
            var ccd = new CCDRes();
            Assert.True(ccd.Calibrate(Px, Py, Wx(Px, Py), Wy(Px, Py)));
            Assert.True(ccd.PixelToWorld(new double[] { 3, 4 }, out double[] world));
            // (3, 4) maps to x = 6 + 2 + 10 = 18 and y = −1.5 + 8 + 5 = 11.5.
            Near(new[] { 18, 11.5 }, world);
            Assert.True(ccd.WorldToPixel(world, out double[] pixel));
            Near(new double[] { 3, 4 }, pixel);
        }

        [Fact]
        public void PixelToWorldAndWorldToPixelAreFalseWithoutACalibration()
        {
            var ccd = new CCDRes();
            Assert.False(ccd.PixelToWorld(new double[] { 1, 1 }, out double[] w));
            Assert.False(ccd.WorldToPixel(new double[] { 1, 1 }, out double[] p));

            double[] two = { 0, 10 };
            // Two points are too few, so calibration fails and isCalibrate stays false.
            Assert.False(ccd.Calibrate(two, two, two, two));
            Assert.False(ccd.isCalibrate);
            Assert.False(ccd.PixelToWorld(new double[] { 1, 1 }, out w));
            double[] line = { 0, 1, 2, 3 };
            Assert.False(ccd.Calibrate(line, line, line, line));   // 共线的点

            // 未标定的相机算不出偏移
            double[] module = { 5, 5, 0.0 }, label = { 10, 0, 0.5 }, centre = { 3, 1 };
            // Each overload must return false when either of the two cameras involved is
            // uncalibrated.
            Assert.False(ccd.CalOffsetXYR(module, label, centre, 0, Identity(), out double[] o));
            Assert.False(Identity().CalOffsetXYR(module, label, centre, 0, ccd, out o));
            Assert.False(ccd.CalOffsetXYR(module, label, centre, Identity(), out o));
            Assert.False(ccd.CalOffsetXYR(centre, centre, module, label, centre, out o));
        }

        [Fact]
        public void GetRoratedCoordinatorRotatesCounterClockwiseInDegrees()
        {
            double x = 0, y = 0;
            // Rotating (2, 1) about (1, 1) by 90 degrees counterclockwise turns the vector (1, 0)
            // into (0, 1), giving (1, 2).
            Assert.True(CCDRes.GetRoratedCoordinator(1, 1, 90, 2, 1, ref x, ref y));
            Assert.Equal(1, x, 9);
            Assert.Equal(2, y, 9);
        }

        [Fact]
        public void ShortCalOffsetXYRRotatesTheCentreAboutTheLabelInDegrees()
        {
            CCDRes ccd = Identity();
            // 中心 (3, 1) 绕标签 (10, 0) 转 -90 度得 (11, 7); 偏移 = 模块 (5, 5) - (11, 7)
            Assert.True(ccd.CalOffsetXYR(new[] { 5, 5, 0.0 }, new[] { 10, 0, Math.PI / 2 }, new double[] { 3, 1 }, Identity(), out double[] o));
            // The label angle π/2 radians is reported as 90 degrees in the result.
            Near(new double[] { -6, -2, 90 }, o);
        }

        [Fact]
        public void LongCalOffsetXYRRotatesTheLabelAndFoldsTheAngle()
        {
            CCDRes ccd = Identity();
            // 标签 (10, 0) 绕 (3, 1) 转 -90 度得 (2, -6)
            Assert.True(ccd.CalOffsetXYR(new[] { 5, 5, 0.0 }, new[] { 10, 0, Math.PI / 2 }, new double[] { 3, 1 }, 0, Identity(), out double[] o));
            // The offset is module (5, 5) − (2, −6) = (3, 11).
            Near(new double[] { 3, 11, -90 }, o);
            // 补偿 90 度抵消角度差: 不旋转
            Assert.True(ccd.CalOffsetXYR(new[] { 5, 5, 0.0 }, new[] { 10, 0, Math.PI / 2 }, new double[] { 3, 1 }, 90, Identity(), out o));
            // With no rotation the offset is module (5, 5) − label (10, 0) = (−5, 5).
            Near(new double[] { -5, 5, 0 }, o);
            // 350 度折回为 -10 度
            Assert.True(ccd.CalOffsetXYR(new[] { 0, 0, 350 * Math.PI / 180 }, new[] { 0, 0, 0.0 }, new double[] { 0, 0 }, 0, Identity(), out o));
            Assert.Equal(-10, o[2], 9);
        }

        [Fact]
        public void RobotCalOffsetXYRShiftsTheCentreByTheRobotMove()
        {
            CCDRes ccd = Identity();
            // 机械手从 (2, 2) 到 (1, 1): 中心 (3, 1) 移到 (4, 2); 标签 (10, 0) 绕它转 -90 度得 (2, -4)
            Assert.True(ccd.CalOffsetXYR(new double[] { 2, 2 }, new double[] { 1, 1 }, new[] { 5, 5, Math.PI / 2 }, new[] { 10, 0, 0.0 },
                new double[] { 3, 1 }, out double[] o));
            // (10, 0) − (4, 2) = (6, −2) becomes (−2, −6) after −90 degrees, giving (2, −4). The
            // expected offset (2, −4) − (5, 5) = (−3, −9).
            Near(new double[] { -3, -9, -90 }, o);
        }
    }
}
