// 替身: HALCON 的 .NET 接口 (HalconDotNet), 本机没有 HALCON。只含 ToolDll 调用的成员。
// 图像在非托管内存里存放真实的 byte 像素, 算子按像素真实计算; 矩阵是真实的二维仿射矩阵
// [a b c d e f] (q0 = a*p0 + b*p1 + c, q1 = d*p0 + e*p1 + f)。输入不对时算子抛出异常, 与 HALCON 相同。
// 窗口 (HWindow / HWindowControl, 见 HWindowControl.cs) 只是一个普通的绘图器。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    /// <summary>控制参数元组: 元素为 long, double, string, IntPtr 或窗口。</summary>
    public class HTuple
    {
        internal readonly List<object> items = new List<object>();

        public HTuple() { }
        public HTuple(int value) { items.Add((long)value); }
        public HTuple(double value) { items.Add(value); }
        public HTuple(string value) { items.Add(value); }
        internal HTuple(IEnumerable<object> values) { items.AddRange(values); }

        internal int Length { get { return items.Count; } }
        internal static HTuple Of(params object[] values) { return new HTuple(values); }

        public HTuple this[int index]
        {
            get { return Of(items[index]); }
            set
            {
                while (items.Count <= index) items.Add(0L);
                items[index] = value.items[0];
            }
        }

        public double D { get { return Convert.ToDouble(First, CultureInfo.InvariantCulture); } }
        internal int I { get { return (int)Math.Round(D); } }

        private object First
        {
            get
            {
                if (items.Count == 0) throw new InvalidOperationException("HTuple: 空元组不能转换为单个值");
                return items[0];
            }
        }

        public HTuple TupleAbs()
        {
            return new HTuple(items.Select(v => v is long ? (object)Math.Abs((long)v) : Math.Abs(Convert.ToDouble(v))));
        }

        public static implicit operator HTuple(int value) { return new HTuple(value); }
        public static implicit operator HTuple(double value) { return new HTuple(value); }
        public static implicit operator HTuple(string value) { return new HTuple(value); }
        public static implicit operator HTuple(IntPtr value) { return Of(value); }
        public static implicit operator double(HTuple t) { return t.D; }
        public static implicit operator int(HTuple t) { return t.I; }
        public static implicit operator string(HTuple t) { return Convert.ToString(t.First, CultureInfo.InvariantCulture); }
        public static implicit operator IntPtr(HTuple t) { return t.First is IntPtr ? (IntPtr)t.First : new IntPtr(Convert.ToInt64(t.First)); }

        // 逐元素运算; 一边只有一个元素时与另一边的每个元素运算。两个整数得整数, 有字符串时连接成字符串。
        private static HTuple Apply(HTuple a, HTuple b, Func<long, long, long> onInt, Func<double, double, double> onReal, bool concat = false)
        {
            int n = (a.Length == 1 || b.Length == 1) ? Math.Max(a.Length, b.Length) : Math.Min(a.Length, b.Length);
            var r = new HTuple();
            for (int i = 0; i < n; i++)
            {
                object x = a.items[a.Length == 1 ? 0 : i], y = b.items[b.Length == 1 ? 0 : i];
                if (x is string || y is string)
                    r.items.Add(concat ? Convert.ToString(x, CultureInfo.InvariantCulture) + Convert.ToString(y, CultureInfo.InvariantCulture)
                                       : throw new InvalidOperationException("HTuple: 字符串只能相加"));
                else if (x is long && y is long)
                    r.items.Add(onInt((long)x, (long)y));
                else
                    r.items.Add(onReal(Convert.ToDouble(x), Convert.ToDouble(y)));
            }
            return r;
        }

        public static HTuple operator +(HTuple a, HTuple b) { return Apply(a, b, (x, y) => x + y, (x, y) => x + y, true); }
        public static HTuple operator -(HTuple a, HTuple b) { return Apply(a, b, (x, y) => x - y, (x, y) => x - y); }
        public static HTuple operator *(HTuple a, HTuple b) { return Apply(a, b, (x, y) => x * y, (x, y) => x * y); }
        public static HTuple operator /(HTuple a, HTuple b) { return Apply(a, b, (x, y) => x / y, (x, y) => x / y); }
        public static HTuple operator -(HTuple a) { return Of(0L) - a; }
        public static bool operator <(HTuple a, HTuple b) { return a.D < b.D; }
        public static bool operator >(HTuple a, HTuple b) { return a.D > b.D; }
        public static bool operator <=(HTuple a, HTuple b) { return a.D <= b.D; }
        public static bool operator >=(HTuple a, HTuple b) { return a.D >= b.D; }

        public override string ToString()
        {
            var parts = items.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture));
            return items.Count == 1 ? parts.First() : "[" + string.Join(", ", parts) + "]";
        }
    }

    /// <summary>图标对象的一个元素: 图像或 XLD。</summary>
    internal abstract class HIconic
    {
        public virtual void Free() { }
    }

    /// <summary>XLD 十字 (GenCrossContourXld); 窗口不画它, 不必记下几何参数。</summary>
    internal sealed class HCrossXld : HIconic { }

    /// <summary>byte 图像: 每个通道一块 Width*Height 的非托管内存, 行与行之间没有填充。</summary>
    internal sealed class HImageData : HIconic
    {
        public readonly int Width, Height;
        private readonly IntPtr[] planes;

        public HImageData(int width, int height, int channels)
        {
            if (width <= 0 || height <= 0 || channels <= 0)
                throw new InvalidOperationException("HALCON: 图像尺寸不对 " + width + "*" + height);
            Width = width;
            Height = height;
            planes = new IntPtr[channels];
            for (int c = 0; c < channels; c++)
                planes[c] = Marshal.AllocHGlobal(width * height);
        }

        public int Channels { get { return planes.Length; } }

        /// <summary>通道指针; 只要图像未释放就一直有效。</summary>
        public IntPtr Plane(int channel)
        {
            lock (this)
            {
                if (planes[channel] == IntPtr.Zero) throw new InvalidOperationException("HALCON: 图像已释放");
                return planes[channel];
            }
        }

        public byte[] Read(int channel)
        {
            var buf = new byte[Width * Height];
            lock (this) Marshal.Copy(Plane(channel), buf, 0, buf.Length);
            return buf;
        }

        public void Write(int channel, byte[] buf)
        {
            lock (this) Marshal.Copy(buf, 0, Plane(channel), Width * Height);
        }

        public override void Free()
        {
            lock (this)
            {
                for (int c = 0; c < planes.Length; c++)
                {
                    if (planes[c] != IntPtr.Zero) Marshal.FreeHGlobal(planes[c]);
                    planes[c] = IntPtr.Zero;
                }
            }
        }

        ~HImageData() { Free(); }
    }

    /// <summary>图标对象: new 出来时未初始化; GenEmptyObj 得到已初始化、0 个元素的对象。</summary>
    public class HObject : IDisposable
    {
        internal List<HIconic> objs;

        public HObject() { }
        internal HObject(params HIconic[] content) { objs = new List<HIconic>(content); }

        public bool IsInitialized() { return objs != null; }
        public int CountObj() { return objs == null ? 0 : objs.Count; }

        public void Dispose()
        {
            if (objs != null) foreach (var o in objs) o.Free();
            objs = null;
        }

        internal void Replace(HIconic content)
        {
            Dispose();
            objs = new List<HIconic> { content };
        }

        /// <summary>取第一个元素作为图像; 空对象或非图像时抛出异常。</summary>
        internal HImageData Image
        {
            get
            {
                var img = objs != null && objs.Count > 0 ? objs[0] as HImageData : null;
                if (img == null) throw new InvalidOperationException("HALCON: 对象中没有图像");
                return img;
            }
        }
    }

    public class HImage : HObject
    {
        public HImage() { }
        internal HImage(HImageData data) : base(data) { }

        public void GenImage1(string type, int width, int height, IntPtr pixelPointer)
        {
            Replace(HOperatorSet.Gen(type, width, height, pixelPointer));
        }

        public void GenImage3(string type, int width, int height, IntPtr pixelPointerRed, IntPtr pixelPointerGreen, IntPtr pixelPointerBlue)
        {
            Replace(HOperatorSet.Gen(type, width, height, pixelPointerRed, pixelPointerGreen, pixelPointerBlue));
        }

        public void GenImageInterleaved(IntPtr pixelPointer, string colorFormat, int originalWidth, int originalHeight, int alignment,
            string type, int imageWidth, int imageHeight, int startRow, int startColumn, int bitsPerChannel, int bitShift)
        {
            Replace(HOperatorSet.Interleaved(pixelPointer, colorFormat, originalWidth, originalHeight, alignment, type,
                imageWidth, imageHeight, startRow, startColumn));
        }

        /// <summary>RGB 三通道按 0.299R + 0.587G + 0.114B 转灰度; 单通道图像得到一份拷贝。</summary>
        public HImage Rgb1ToGray()
        {
            HImageData src = Image;
            var dst = new HImageData(src.Width, src.Height, 1);
            if (src.Channels < 3)
            {
                dst.Write(0, src.Read(0));
                return new HImage(dst);
            }
            byte[] r = src.Read(0), g = src.Read(1), b = src.Read(2), grey = new byte[r.Length];
            for (int i = 0; i < grey.Length; i++)
                grey[i] = (byte)Math.Round(0.299 * r[i] + 0.587 * g[i] + 0.114 * b[i]);
            dst.Write(0, grey);
            return new HImage(dst);
        }

        public IntPtr GetImagePointer1(out string type, out int width, out int height)
        {
            HImageData img = Image;
            type = "byte";
            width = img.Width;
            height = img.Height;
            return img.Plane(0);
        }
    }

    /// <summary>只有 "flush_graphic" 有作用: 为 "false" 时窗口不重画; 其他系统参数 (图像尺寸上限等) 不限制替身。</summary>
    public static class HSystem
    {
        internal static volatile bool FlushGraphic = true;

        public static void SetSystem(string parameter, string value)
        {
            if (parameter == "flush_graphic") FlushGraphic = value != "false";
        }
    }

    public static class HOperatorSet
    {
        private static void CheckByte(string type)
        {
            if (type != "byte") throw new InvalidOperationException("HALCON: 只支持 byte 图像, 不支持 " + type);
        }

        internal static HImageData Gen(string type, int width, int height, params IntPtr[] planes)
        {
            CheckByte(type);
            var img = new HImageData(width, height, planes.Length);
            var buf = new byte[width * height];
            for (int c = 0; c < planes.Length; c++)
            {
                if (planes[c] == IntPtr.Zero) throw new InvalidOperationException("HALCON: 像素指针为空");
                Marshal.Copy(planes[c], buf, 0, buf.Length);
                img.Write(c, buf);
            }
            return img;
        }

        /// <summary>交错的 "bgr" 像素 → 红、绿、蓝三个通道。alignment 为每行字节数对齐到的倍数, -1 按 Windows 位图的 4 字节对齐。</summary>
        internal static HImageData Interleaved(IntPtr pixels, string colorFormat, int originalWidth, int originalHeight, int alignment,
            string type, int imageWidth, int imageHeight, int startRow, int startColumn)
        {
            CheckByte(type);
            if (colorFormat != "bgr") throw new InvalidOperationException("HALCON: 不支持的颜色格式 " + colorFormat);
            if (pixels == IntPtr.Zero) throw new InvalidOperationException("HALCON: 像素指针为空");
            if (imageWidth <= 0) imageWidth = originalWidth;
            if (imageHeight <= 0) imageHeight = originalHeight;
            if (startRow + imageHeight > originalHeight || startColumn + imageWidth > originalWidth)
                throw new InvalidOperationException("HALCON: 图像区域超出原图");
            int align = alignment > 0 ? alignment : 4;
            int stride = (originalWidth * 3 + align - 1) / align * align;
            var all = new byte[stride * originalHeight];
            Marshal.Copy(pixels, all, 0, all.Length);
            var img = new HImageData(imageWidth, imageHeight, 3);
            for (int c = 0; c < 3; c++)
            {
                var plane = new byte[imageWidth * imageHeight];
                for (int r = 0; r < imageHeight; r++)
                    for (int col = 0; col < imageWidth; col++)
                        plane[r * imageWidth + col] = all[(startRow + r) * stride + (startColumn + col) * 3 + (2 - c)];
                img.Write(c, plane);
            }
            return img;
        }

        public static void GenEmptyObj(out HObject emptyObject)
        {
            emptyObject = new HObject(new HIconic[0]);
        }

        public static void GenImage1(out HObject image, HTuple type, HTuple width, HTuple height, HTuple pixelPointer)
        {
            image = new HImage(Gen(type, width, height, pixelPointer));
        }

        public static void GenImageInterleaved(out HObject imageRGB, HTuple pixelPointer, HTuple colorFormat, HTuple originalWidth,
            HTuple originalHeight, HTuple alignment, HTuple type, HTuple imageWidth, HTuple imageHeight, HTuple startRow,
            HTuple startColumn, HTuple bitsPerChannel, HTuple bitShift)
        {
            imageRGB = new HImage(Interleaved(pixelPointer, colorFormat, originalWidth, originalHeight, alignment, type,
                imageWidth, imageHeight, startRow, startColumn));
        }

        public static void GetImagePointer1(HObject image, out HTuple pointer, out HTuple type, out HTuple width, out HTuple height)
        {
            HImageData img = image.Image;
            pointer = img.Plane(0);
            type = "byte";
            width = img.Width;
            height = img.Height;
        }

        public static void GetImagePointer3(HObject imageRGB, out HTuple pointerRed, out HTuple pointerGreen, out HTuple pointerBlue,
            out HTuple type, out HTuple width, out HTuple height)
        {
            HImageData img = imageRGB.Image;
            if (img.Channels < 3) throw new InvalidOperationException("HALCON: 图像不是三通道");
            pointerRed = img.Plane(0);
            pointerGreen = img.Plane(1);
            pointerBlue = img.Plane(2);
            type = "byte";
            width = img.Width;
            height = img.Height;
        }

        /// <summary>"row": 上下翻转 (第 r 行变成第 Height-1-r 行)。</summary>
        public static void MirrorImage(HObject image, out HObject imageMirror, HTuple mode)
        {
            if ((string)mode != "row") throw new InvalidOperationException("HALCON: 不支持的镜像方式 " + mode);
            HImageData src = image.Image;
            var dst = new HImageData(src.Width, src.Height, src.Channels);
            for (int c = 0; c < src.Channels; c++)
            {
                byte[] s = src.Read(c), d = new byte[s.Length];
                for (int r = 0; r < src.Height; r++)
                    Array.Copy(s, r * src.Width, d, (src.Height - 1 - r) * src.Width, src.Width);
                dst.Write(c, d);
            }
            imageMirror = new HImage(dst);
        }

        public static void GetImageSize(HObject image, out HTuple width, out HTuple height)
        {
            HImageData img = image.Image;
            width = img.Width;
            height = img.Height;
        }

        /// <summary>每个 (行, 列) 给出各通道的灰度; 点在图像外时抛出异常。</summary>
        public static void GetGrayval(HObject image, HTuple row, HTuple column, out HTuple grayval)
        {
            HImageData img = image.Image;
            grayval = new HTuple();
            for (int i = 0; i < row.Length; i++)
            {
                int r = row[i].I, c = column[i].I;
                if (r < 0 || c < 0 || r >= img.Height || c >= img.Width)
                    throw new InvalidOperationException("HALCON: 点 (" + r + ", " + c + ") 在图像之外");
                for (int ch = 0; ch < img.Channels; ch++)
                    grayval.items.Add((long)Marshal.ReadByte(img.Plane(ch), r * img.Width + c));
            }
        }

        public static void GenCrossContourXld(out HObject cross, HTuple row, HTuple column, HTuple size, HTuple angle)
        {
            cross = new HObject(new HCrossXld());
        }

        private static double[] Numbers(HTuple t)
        {
            return t.items.Select(v => Convert.ToDouble(v)).ToArray();
        }

        /// <summary>由点对 (px, py) → (qx, qy) 用最小二乘求仿射矩阵; 至少 3 对且不共线。</summary>
        public static void VectorToHomMat2d(HTuple px, HTuple py, HTuple qx, HTuple qy, out HTuple homMat2D)
        {
            double[] x = Numbers(px), y = Numbers(py), u = Numbers(qx), v = Numbers(qy);
            int n = x.Length;
            if (n < 3 || y.Length != n || u.Length != n || v.Length != n)
                throw new InvalidOperationException("HALCON: 至少需要 3 对长度相同的点");
            // 法方程 (MᵀM) h = Mᵀq, M 的每行为 [x y 1]
            var m = new double[3, 3];
            double[] bu = new double[3], bv = new double[3];
            for (int k = 0; k < n; k++)
            {
                double[] row = { x[k], y[k], 1 };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++) m[i, j] += row[i] * row[j];
                    bu[i] += row[i] * u[k];
                    bv[i] += row[i] * v[k];
                }
            }
            double[] h1 = Solve3(m, bu), h2 = Solve3(m, bv);
            homMat2D = new HTuple(h1.Concat(h2).Cast<object>());
        }

        private static double Det3(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                 - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                 + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        /// <summary>克莱姆法则解 3x3 方程组; 矩阵奇异 (点共线) 时抛出异常。</summary>
        private static double[] Solve3(double[,] m, double[] b)
        {
            double det = Det3(m);
            double scale = Math.Pow(m[0, 0] + m[1, 1] + m[2, 2], 3);
            if (Math.Abs(det) <= 1e-12 * scale) throw new InvalidOperationException("HALCON: 点共线, 无法求仿射矩阵");
            var result = new double[3];
            for (int col = 0; col < 3; col++)
            {
                var mc = (double[,])m.Clone();
                for (int r = 0; r < 3; r++) mc[r, col] = b[r];
                result[col] = Det3(mc) / det;
            }
            return result;
        }

        private static double[] Mat(HTuple homMat2D)
        {
            double[] h = Numbers(homMat2D);
            if (h.Length != 6) throw new InvalidOperationException("HALCON: 仿射矩阵需要 6 个元素");
            return h;
        }

        /// <summary>a∘b: 先作用 b 再作用 a。</summary>
        private static HTuple Compose(double[] a, double[] b)
        {
            return HTuple.Of(a[0] * b[0] + a[1] * b[3], a[0] * b[1] + a[1] * b[4], a[0] * b[2] + a[1] * b[5] + a[2],
                             a[3] * b[0] + a[4] * b[3], a[3] * b[1] + a[4] * b[4], a[3] * b[2] + a[4] * b[5] + a[5]);
        }

        public static void HomMat2dIdentity(out HTuple homMat2DIdentity)
        {
            homMat2DIdentity = HTuple.Of(1.0, 0.0, 0.0, 0.0, 1.0, 0.0);
        }

        /// <summary>在原矩阵之后再绕点 (px, py) 旋转 phi 弧度。</summary>
        public static void HomMat2dRotate(HTuple homMat2D, HTuple phi, HTuple px, HTuple py, out HTuple homMat2DRotate)
        {
            double c = Math.Cos(phi.D), s = Math.Sin(phi.D), x = px.D, y = py.D;
            double[] rotate = { c, -s, x - c * x + s * y, s, c, y - s * x - c * y };
            homMat2DRotate = Compose(rotate, Mat(homMat2D));
        }

        public static void HomMat2dInvert(HTuple homMat2D, out HTuple homMat2DInvert)
        {
            double[] h = Mat(homMat2D);
            double det = h[0] * h[4] - h[1] * h[3];
            if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("HALCON: 矩阵奇异, 不能求逆");
            double a = h[4] / det, b = -h[1] / det, d = -h[3] / det, e = h[0] / det;
            homMat2DInvert = HTuple.Of(a, b, -(a * h[2] + b * h[5]), d, e, -(d * h[2] + e * h[5]));
        }

        private static void Transform(HTuple homMat2D, HTuple p0, HTuple p1, out HTuple q0, out HTuple q1)
        {
            double[] h = Mat(homMat2D), x = Numbers(p0), y = Numbers(p1);
            if (x.Length != y.Length) throw new InvalidOperationException("HALCON: 坐标个数不同");
            q0 = new HTuple(x.Select((v, i) => (object)(h[0] * v + h[1] * y[i] + h[2])));
            q1 = new HTuple(x.Select((v, i) => (object)(h[3] * v + h[4] * y[i] + h[5])));
        }

        public static void AffineTransPixel(HTuple homMat2D, HTuple row, HTuple col, out HTuple rowTrans, out HTuple colTrans)
        {
            Transform(homMat2D, row, col, out rowTrans, out colTrans);
        }

        public static void AffineTransPoint2d(HTuple homMat2D, HTuple px, HTuple py, out HTuple qx, out HTuple qy)
        {
            Transform(homMat2D, px, py, out qx, out qy);
        }

        public static void SetSystem(HTuple systemParameter, HTuple value)
        {
            HSystem.SetSystem(systemParameter, value.ToString());
        }

        private static HWindow Window(HTuple windowHandle)
        {
            var w = windowHandle == null || windowHandle.Length == 0 ? null : windowHandle.items[0] as HWindow;
            if (w == null) throw new InvalidOperationException("HALCON: 窗口句柄无效");
            return w;
        }

        public static void SetPart(HTuple windowHandle, HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            Window(windowHandle).SetPart(row1.D, column1.D, row2.D, column2.D);
        }

        public static void DispObj(HObject objectHandle, HTuple windowHandle)
        {
            HWindow w = Window(windowHandle);
            if (objectHandle.objs == null) throw new InvalidOperationException("HALCON: 对象未初始化");
            foreach (var img in objectHandle.objs.OfType<HImageData>()) w.Show(img);
        }

        public static void ClearWindow(HTuple windowHandle)
        {
            Window(windowHandle).Clear();
        }

        // 替身窗口不画区域, 绘制方式与颜色不起作用
        public static void SetDraw(HTuple windowHandle, HTuple mode)
        {
            Window(windowHandle);
        }

        public static void SetColor(HTuple windowHandle, HTuple color)
        {
            Window(windowHandle);
        }

        public static void GetMposition(HTuple windowHandle, out HTuple row, out HTuple column, out HTuple button)
        {
            Window(windowHandle).Mposition(out double r, out double c, out int b);
            row = (int)Math.Floor(r);
            column = (int)Math.Floor(c);
            button = b;
        }
    }
}
