using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HalconDotNet;
using MVSDK;
using Xunit;

namespace ToolDll.Tests
{
    public sealed class ControlTests : IDisposable
    {
        private readonly Form form = new Form { ClientSize = new Size(700, 520) };
        private readonly Panel panel = new Panel { Size = new Size(640, 480) };
        private readonly UserControlHalconTool tool = new UserControlHalconTool();

        public ControlTests()
        {
            form.Controls.Add(panel);
            panel.Controls.Add(tool);
            tool.init(panel, true);
            form.Show();
            // The condition is always false, so this simply pumps messages for 0.2 s so that the
            // form is shown and laid out before any test reads sizes.
            Help.PumpUntil(() => false, 0.2);
        }

        public void Dispose()
        {
            tool.closeCamera();
            form.Dispose();
        }

        // 像用户一样在窗口上操作: 触发控件自己的鼠标事件
        private void Mouse(string what, MouseButtons button, int x, int y, int delta = 0)
        {
            // Calls the protected Control.OnMouseMove, OnMouseDown and similar methods on the
            // HALCON window control, so handlers attached to that control run as if the mouse had
            // acted. DoEvents then lets any messages they post run before the caller asserts.
            typeof(Control).GetMethod("On" + what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tool.hWindow, new object[] { new MouseEventArgs(button, 1, x, y, delta) });
            Application.DoEvents();
        }

        private string Hover(int x, int y)
        {
            Mouse("MouseMove", MouseButtons.None, x, y);
            // The label text is read right after the move, so it holds whatever the move handler
            // wrote.
            return tool.lable.Text;
        }

        private double Column(int x)
        {
            Mouse("MouseMove", MouseButtons.None, x, 0);
            HOperatorSet.GetMposition(tool.windowsHtuple, out HTuple row, out HTuple column, out HTuple button);
            return column.D;
        }

        /// <summary>
        /// Row-major test pattern, for example Pixel(25, 50) = (75 + 50) % 256 = 125, which keeps
        /// neighbouring coordinates distinguishable.
        /// </summary>
        private static int Pixel(int r, int c) { return (r * 3 + c) % 256; }

        [Fact]
        public void ImageWindowShowsFitsZoomsAndPans()
        {
            Assert.Equal(panel.Size, tool.Size);
            Assert.Equal(panel.Size, tool.hWindow.Size);
            var pixels = new byte[320 * 240];
            // Index i maps to row i / 320 and column i % 320, the same layout that GenImage1
            // reads.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)Pixel(i / 320, i % 320);
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            HOperatorSet.GenImage1(out HObject image, "byte", 320, 240, pin.AddrOfPinnedObject());
            // The pin can be freed here because gen_image1 copies the buffer into a new HALCON
            // image.
            pin.Free();
            tool.ho_Image_Main = image;
            tool.showImage(tool.ho_Image_Main);
            tool.isEnable = true;
            tool.GetImageSize();

            Mouse("MouseDown", MouseButtons.Right, 5, 5);     // 右键: 取得焦点并适应窗口
            Assert.True(tool.hWindow.Focused);
            // Fitting 320*240 into 640*480 gives 2 window pixels per image pixel, so window point
            // (100, 50) lands on image column 50, row 25.
            Assert.Equal("X: 50  Y: 25   灰度: " + Pixel(25, 50), Hover(100, 50));   // 整幅图放大两倍显示

            Mouse("MouseWheel", MouseButtons.None, 320, 240, 120);   // 以指针处 (120, 160) 为中心放大
            // The expected values mean 2.5 window pixels per image pixel around image point (160,
            // 120): 160 + (100 − 320) / 2.5 = 72 and 120 + (50 − 240) / 2.5 = 44.
            Assert.Equal("X: 72  Y: 44   灰度: " + Pixel(44, 72), Hover(100, 50));
            Mouse("MouseWheel", MouseButtons.None, 320, 240, -120);  // 缩小
            Assert.StartsWith("X: 54  Y: 28 ", Hover(100, 50));
            for (int i = 0; i < 20; i++) Mouse("MouseWheel", MouseButtons.None, 320, 240, -120);
            // After twenty steps out, the 640 window columns must span between 320 and 640 image
            // columns, so zooming out stops.
            Assert.InRange(Column(639) - Column(0), 320, 640);      // 缩小到图宽的两倍为止

            Mouse("MouseDown", MouseButtons.Right, 5, 5);
            string before = Hover(200, 200);
            Mouse("MouseDown", MouseButtons.Left, 200, 200);        // 左键拖动: 图像随指针移动
            Mouse("MouseMove", MouseButtons.Left, 300, 250);
            Mouse("MouseUp", MouseButtons.Left, 300, 250);
            // After dragging by (100, 50), the point that was under (200, 200) must now be under
            // (300, 250).
            Assert.Equal(before, Hover(300, 250));

            Mouse("MouseDown", MouseButtons.Right, 5, 5);
            // A right click restores the fitted view, so the same coordinates as right after the
            // first right click come back.
            Assert.StartsWith("X: 50  Y: 25 ", Hover(100, 50));
        }

        private void Frame()
        {
            tool.is_oncePlay_OK = false;
            tool.oncePlayImage();
            // Waits up to 10 s, pumping messages, for is_oncePlay_OK to become true again after it
            // was cleared.
            Assert.True(Help.PumpUntil(() => tool.is_oncePlay_OK, 10));
        }

        [Fact]
        public void MonoCameraDeliversMirroredFramesAndAnswersEveryCall()
        {
            tool.openCamera(new tSdkCameraDevInfo { acProductName = "MV-SUA133GM", acFriendlyName = "工位1相机" });
            Frame();
            HOperatorSet.GetImageSize(tool.ho_Image_Main, out HTuple w, out HTuple h);
            Assert.Equal("640*480", w + "*" + h);
            Assert.Equal(((479 - 10 + 5) % 256).ToString(), Help.Gray(tool.ho_Image_Main, 10, 5));   // 上下镜像

            Assert.True(tool.showMessage());
            Assert.Matches(@"^宽\*高:640\*480,Disp:[0-9.]+\|Cap:[0-9.]+\|$", tool.lable.Text);

            tool.IOcount(true, 2);
            // Reading index 2 after IOcount(true, 2) gives 1, and after IOcount(false, 2) gives 0.
            Assert.Equal(1u, tool.GetIo(false, 2));
            tool.IOcount(false, 2);
            Assert.Equal(0u, tool.GetIo(false, 2));

            tool.settingsCCD();
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "工位1相机" && f.Visible);

            tool.changeCCDPlayImage(0);                                  // 连续采集: 不触发也有新帧
            tool.is_oncePlay_OK = false;
            Assert.True(Help.PumpUntil(() => tool.is_oncePlay_OK, 10));

            tool.closeCamera();
            // Closing must leave the image uninitialised and remove the settings form that
            // settingsCCD opened.
            Assert.False(tool.ho_Image_Main.IsInitialized());
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "工位1相机");
        }

        [Fact]
        public void ColourCameraFramesTakeTheBgrBranch()
        {
            tool.openCamera(new tSdkCameraDevInfo { acProductName = "MV-SUA133GC", acFriendlyName = "彩色" });
            Frame();
            int r = 479 - 10;   // 镜像前的行
            Assert.Equal("[" + 5 % 256 + ", " + r % 256 + ", " + (r + 5) % 256 + "]", Help.Gray(tool.ho_Image_Main, 10, 5));
        }

        [Fact]
        public void ACameraThatCannotOpenLeavesEveryCallANoOp()
        {
            tool.openCamera(new tSdkCameraDevInfo());
            tool.oncePlayImage();
            Assert.False(Help.PumpUntil(() => tool.is_oncePlay_OK, 1));
            Assert.False(tool.isEnable);
            Assert.False(tool.showMessage());
            tool.IOcount(true, 1);
            Assert.Equal(0u, tool.GetIo(false, 1));
            tool.settingsCCD();
            tool.changeCCDPlayImage(0);
            tool.closeCamera();
        }
    }
}
