/*
 * Converts images between System.Drawing bitmaps and Halcon images. The two Bitmap24ToBitmap8
 * overloads turn a 24-bit bitmap into an 8-bit indexed bitmap with a gray palette; one reads the
 * bitmap from a file, the other takes it by reference. Each gray pixel is a weighted sum of the
 * pixel's three color bytes. BitmapToHImage_24 and BitmapToHImage_8 build HImages from bitmap
 * memory, and HObjectToBitmap goes back to an 8-bit gray bitmap. The two HObjectToHImage methods
 * rebuild an HImage from the pixel pointers of a one- or three-channel HObject. The class has no
 * fields, so the methods share no state and can be called in any order.
 */
using HalconDotNet;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ToolDll
{
    public class btmImageTool
    {


        //24位bitmap转8位灰度bitmap
        public bool Bitmap24ToBitmap8(string pathload, out Bitmap bit)
        {
            System.Drawing.Bitmap bitmapOriginal = null;
            try
            {
                // Bitmap.FromFile keeps the file open until the bitmap is disposed, which is why
                // the loaded image is disposed as soon as its pixels are read.
                bitmapOriginal = (Bitmap)Bitmap.FromFile(pathload);
                Rectangle rect = new Rectangle(0, 0, bitmapOriginal.Width, bitmapOriginal.Height);
                System.Drawing.Imaging.BitmapData data
                    = bitmapOriginal.LockBits(rect,
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmapOriginal.PixelFormat);
                IntPtr pixelPtr = data.Scan0;
                // Stride is the row length in bytes, padded to a multiple of 4, so the copy covers
                // every row including its padding. For example, width 5 at 3 bytes per pixel is 15
                // bytes, padded to a stride of 16.
                int bufferLenth = data.Stride * data.Height;
                byte[] buffer = new byte[bufferLenth];
                Marshal.Copy(pixelPtr, buffer, 0, bufferLenth);


                Rectangle rect8 = new Rectangle(0, 0, bitmapOriginal.Width, bitmapOriginal.Height);
                bit = new System.Drawing.Bitmap(bitmapOriginal.Width, bitmapOriginal.Height,
                    System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                System.Drawing.Imaging.BitmapData dstData
                    = bit.LockBits(rect8,
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bit.PixelFormat);
                IntPtr dstPtr = dstData.Scan0;
                int dstBufferLenth = dstData.Stride * dstData.Height;
                byte[] bitBuffer = new byte[dstBufferLenth];
                // The new bitmap's buffer is copied out first, so its padding bytes are written
                // back unchanged by the final copy.
                Marshal.Copy(dstPtr, bitBuffer, 0, dstBufferLenth);


                double vgray = 0.0;
                for (int v = 0; v < data.Height; v++)
                {
                    // u moves through the row in 3-byte steps, which matches only a 24-bit layout.
                    // u / 3 is the pixel's column in the 8-bit row, whose rows start at multiples
                    // of dstData.Stride.
                    for (int u = 0; u < data.Width * 3; u += 3)
                    {
                        // Bytes are in B, G, R order, so u + 2 is red and u is blue. The weights
                        // add up to 1, so white (255, 255, 255) stays 255.
                        vgray = buffer[v * data.Stride + u + 2] * 0.299 +
                        buffer[v * data.Stride + u + 1] * 0.587 + buffer[v * data.Stride + u] * 0.114;
                        // The cast truncates: pure red gives 255 × 0.299 = 76.245, which is stored
                        // as 76.
                        bitBuffer[v * dstData.Stride + u / 3] = (byte)vgray;

                    }
                }
                Marshal.Copy(bitBuffer, 0, dstPtr, dstBufferLenth);

                bitmapOriginal.UnlockBits(data);
                bitmapOriginal.Dispose();   //载入的原图用完即释放
                System.Drawing.Imaging.ColorPalette cp;
                // ColorPalette has no public constructor, so a palette is taken from a throwaway
                // 8-bit bitmap. It is then filled with a gray ramp so that index i displays as
                // gray level i.
                using (Bitmap temp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    cp = temp.Palette;
                }
                for (int i = 0; i < 256; i++)
                {
                    cp.Entries[i] = Color.FromArgb(i, i, i);
                }
                bit.Palette = cp;
                bit.UnlockBits(dstData);
                return true;
            }
            catch (Exception e)
            {
                // On failure, bit is the unconverted image loaded again from the file, and the
                // method returns false.
                if (bitmapOriginal != null) bitmapOriginal.Dispose();
                bit = (Bitmap)Bitmap.FromFile(pathload);
                return false;
            }
        }

        /// <summary>
        /// In-place variant. On success bit refers to a new 8-bit bitmap, and the caller keeps the
        /// only reference to the input bitmap. On failure bit is the input bitmap again, unlocked.
        /// </summary>
        public bool Bitmap24ToBitmap8(ref Bitmap bit)
        {
            // bitmapOriginal keeps the input so it can still be read after bit is reassigned, and
            // so the catch can restore it.
            Bitmap bitmapOriginal = bit;
            System.Drawing.Imaging.BitmapData data = null;
            try
            {

                Rectangle rect = new Rectangle(0, 0, bitmapOriginal.Width, bitmapOriginal.Height);
                // data is declared outside the try so the catch can unlock the input if the
                // failure comes after locking.
                data = bitmapOriginal.LockBits(rect,
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmapOriginal.PixelFormat);
                IntPtr pixelPtr = data.Scan0;
                int bufferLenth = data.Stride * data.Height;
                byte[] buffer = new byte[bufferLenth];
                Marshal.Copy(pixelPtr, buffer, 0, bufferLenth);

                Rectangle rect8 = new Rectangle(0, 0, bitmapOriginal.Width, bitmapOriginal.Height);
                // The ref parameter is reassigned here; the catch gives the caller the original back.
                bit = new System.Drawing.Bitmap(bitmapOriginal.Width, bitmapOriginal.Height,
                    System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                System.Drawing.Imaging.BitmapData dstData
                    = bit.LockBits(rect8,
                        System.Drawing.Imaging.ImageLockMode.ReadWrite, bit.PixelFormat);
                IntPtr dstPtr = dstData.Scan0;
                int dstBufferLenth = dstData.Stride * dstData.Height;
                byte[] bitBuffer = new byte[dstBufferLenth];
                Marshal.Copy(dstPtr, bitBuffer, 0, dstBufferLenth);

                double vgray = 0.0;
                for (int v = 0; v < data.Height; v++)
                {
                    for (int u = 0; u < data.Width * 3; u += 3)
                    {
                        vgray = buffer[v * data.Stride + u + 2] * 0.299 +
                            buffer[v * data.Stride + u + 1] * 0.587 + buffer[v * data.Stride + u] * 0.114;
                        // The weighting, truncation and stride indexing match the file-based
                        // overload above.
                        bitBuffer[v * dstData.Stride + u / 3] = (byte)vgray;
                    }
                }
                Marshal.Copy(bitBuffer, 0, dstPtr, dstBufferLenth);

                // The input is unlocked but not disposed; disposing it is left to the caller.
                bitmapOriginal.UnlockBits(data);
                System.Drawing.Imaging.ColorPalette cp;
                using (Bitmap temp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    cp = temp.Palette;
                }
                for (int i = 0; i < 256; i++)
                {
                    cp.Entries[i] = Color.FromArgb(i, i, i);
                }
                bit.Palette = cp;
                bit.UnlockBits(dstData);
                return true;
            }
            catch (Exception e)
            {
                //出错时解锁原图, 调用者拿回原图
                if (data != null) bitmapOriginal.UnlockBits(data);
                bit = bitmapOriginal;
                return false;
            }
        }
        //bitmap转HImage
        public static HImage BitmapToHImage_24(Bitmap bImage)
        {
            Bitmap bitmap24;
            System.Drawing.Imaging.BitmapData bitmapData = null;
            Rectangle rect;
            IntPtr intPtr1;
            HImage hImage = new HImage();
            rect = new Rectangle(0, 0, bImage.Width, bImage.Height);
            // Drawing the source onto a new 24bpp bitmap converts any source pixel format to B, G,
            // R bytes, which is the layout named "bgr" below.
            bitmap24 = new Bitmap(bImage.Width, bImage.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);             //24位图像
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap24))
            {
                graphics.DrawImage(bImage, rect);
                graphics.Dispose();
            }
            bitmapData = bitmap24.LockBits(rect,   //24位图像转hobject
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            intPtr1 = bitmapData.Scan0;
            // GenImageInterleaved builds a three-channel Halcon image from the interleaved bytes
            // and copies them into its own planes. The temporary bitmap can therefore be unlocked
            // and disposed right after.
            hImage.GenImageInterleaved(intPtr1, "bgr", bImage.Width, bImage.Height, -1, "byte", 0, 0, 0, 0, -1, 0);
            bitmap24.UnlockBits(bitmapData);
            bitmap24.Dispose();
            return hImage;
        }

        //8位灰度bitmap转HImage

        public static HImage BitmapToHImage_8(Bitmap bImage)
        {
            System.Drawing.Imaging.BitmapData bitmapData = null;
            Rectangle rect;
            IntPtr intPtr1, intPtr2;
            HImage hImage = new HImage();
            rect = new Rectangle(0, 0, bImage.Width, bImage.Height);
            // The palette is not applied: each index byte becomes the gray value directly, so the
            // values mean brightness only when the input already has a gray-ramp palette.
            bitmapData = bImage.LockBits(rect,   //8位图像转hobject
                  System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            intPtr1 = bitmapData.Scan0;
            // GenImage1 takes width as the row length, so the rows are first copied without the
            // stride padding that a width not a multiple of 4 has.
            byte[] aoImage = new byte[bImage.Width * bImage.Height];
            for (int i = 0; i < bImage.Height; i++)
                Marshal.Copy(intPtr1 + i * bitmapData.Stride, aoImage, i * bImage.Width, bImage.Width);
            // The packed array is pinned so its address stays fixed while GenImage1 reads it.
            // GenImage1 copies the pixels, so the handle can be freed right after.
            GCHandle hPin = GCHandle.Alloc(aoImage, GCHandleType.Pinned);
            intPtr2 = hPin.AddrOfPinnedObject();
            hImage.GenImage1("byte", bImage.Width, bImage.Height, intPtr2);
            hPin.Free();
            bImage.UnlockBits(bitmapData);
            return hImage;
        }

        //Hobject 转 bitmap
        public unsafe Bitmap HObjectToBitmap(HImage image, bool isflag)
        {
            HImage grayImage;
            // With isflag true the image is used as is and must already have one channel.
            // Otherwise Rgb1ToGray first turns a three-channel image into one gray channel.
            if (isflag == true)
            {
                grayImage = image;    //8位图转换可用
            }
            else
            {
                grayImage = image.Rgb1ToGray();
            }

            string type = "";
            int width = 0, height = 0;
            IntPtr intPtr = grayImage.GetImagePointer1(out type, out width, out height);
            System.Drawing.Imaging.ColorPalette palette = null;

            Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat);

            // Exactly width × height bytes are read from the first channel, one byte per pixel, so
            // the image must be of type byte.
            byte[] aoOutputImage = new byte[bitmap.Width * bitmap.Height];
            Marshal.Copy(intPtr, aoOutputImage, 0, aoOutputImage.Length);

            // 按行拷入位图自己的内存, 每行按 Stride 对齐
            for (int i = 0; i < bitmap.Height; i++)
                Marshal.Copy(aoOutputImage, i * bitmap.Width, bmpData.Scan0 + i * bmpData.Stride, bitmap.Width);
            bitmap.UnlockBits(bmpData);
            palette = bitmap.Palette;
            // The default 8-bit palette is replaced with an opaque gray ramp, so each byte shows
            // as that gray level.
            for (Int32 i = 0; i <= 255; i++)
            {
                palette.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bitmap.Palette = palette;
            return bitmap;

        }

        //HObject 转HImage
        public HImage HObjectToHImage8(HObject hObj)
        {
            HImage hImg = new HImage();
            HTuple chanelType, width, height, ptr0;
            // GetImagePointer1 returns the first channel's pointer, pixel type and size. GenImage1
            // copies those pixels into a new HImage, so the result no longer depends on hObj's
            // memory.
            HOperatorSet.GetImagePointer1(hObj, out ptr0, out chanelType, out width, out height);
            hImg.GenImage1(chanelType, width, height, ptr0);
            return hImg;
        }

        //HObject 转HImage
        public HImage HObjectToHImage24(HObject hObj)
        {
            HImage hImg = new HImage();
            HTuple chanelType, width, height, ptr0, ptr1, ptr2;
            // GenImage3 copies the three channel planes, taken as red, green and blue, into a new
            // three-channel HImage of the same type and size.
            HOperatorSet.GetImagePointer3(hObj, out ptr0, out ptr1, out ptr2, out chanelType, out width, out height);
            hImg.GenImage3(chanelType, width, height, ptr0, ptr1, ptr2);
            return hImg;
        }

    }
  
}
