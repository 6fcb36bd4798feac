// 替身: MindVision 相机 SDK (MVSDK), 本机没有相机。一台普通的替身相机: 只含 ToolDll 调用的 MvApi 成员、结构、枚举和委托。
// 设备信息的型号 (acProductName) 以 "M" 结尾为黑白相机, 其余为彩色; 型号为空的设备打不开。
// 画面 640*480 由程序生成, 像素 (r, c) 的灰度为 (r + c) % 256, 在采集器自己的线程上交给注册的回调:
// 触发模式 1 时每次软触发一帧, 模式 0 时在 StartLive 之后连续送帧。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MVSDK
{
    public enum CameraSdkStatus
    {
        CAMERA_STATUS_SUCCESS = 0,
        CAMERA_STATUS_FAILED = -1,
    }

    public struct tSdkCameraDevInfo
    {
        public string acProductName;
        public string acFriendlyName;
    }

    public struct tSdkIspCapacity
    {
        public int bMonoSensor;
    }

    public struct tSdkCameraCapbility
    {
        public tSdkIspCapacity sIspCapacity;
    }

    public struct tSdkFrameHead
    {
        public uint uiMediaType;
        public int iWidth;
        public int iHeight;
    }

    public struct tSdkGrabberStat
    {
        public int Width;
        public int Height;
        public float DispFps;
        public float CapFps;
    }

    public delegate void pfnCameraGrabberFrameCallback(IntPtr Grabber, IntPtr pFrameBuffer, ref tSdkFrameHead pFrameHead, IntPtr Context);

    /// <summary>一台替身相机及其采集器线程。</summary>
    internal sealed class StandInCamera
    {
        public const uint Mono8 = 17301505u, Bgr8 = 35127317u;
        public const int Width = 640, Height = 480;

        public readonly IntPtr Grabber;
        public readonly int Handle;
        public readonly bool Mono;
        public readonly string Name;
        public uint OutFormat = Bgr8;
        public int TriggerMode;
        public pfnCameraGrabberFrameCallback Callback;
        public IntPtr Context;
        public Form SettingPage;
        public readonly Dictionary<int, uint> IO = new Dictionary<int, uint>();

        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread thread;
        private volatile bool destroyed, live;
        private int triggers, frames;
        private DateTime liveSince;
        private tSdkFrameHead last;

        public StandInCamera(IntPtr grabber, int handle, tSdkCameraDevInfo info)
        {
            Grabber = grabber;
            Handle = handle;
            Mono = info.acProductName.EndsWith("M");
            Name = info.acFriendlyName;
        }

        public void StartLive()
        {
            lock (this)
            {
                live = true;
                liveSince = DateTime.Now;
                frames = 0;
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "MVSDK grabber" };
                    thread.Start();
                }
            }
        }

        public void Trigger()
        {
            Interlocked.Increment(ref triggers);
            wake.Set();
        }

        public tSdkGrabberStat Stat()
        {
            lock (this)
            {
                double seconds = Math.Max((DateTime.Now - liveSince).TotalSeconds, 1e-3);
                float fps = live ? (float)(frames / seconds) : 0f;
                return new tSdkGrabberStat { Width = last.iWidth, Height = last.iHeight, CapFps = fps, DispFps = fps };
            }
        }

        public void Destroy()
        {
            destroyed = true;
            wake.Set();
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }

        private void Run()
        {
            IntPtr buffer = Marshal.AllocHGlobal(Width * Height * 3);
            try
            {
                while (!destroyed)
                {
                    wake.WaitOne(TriggerMode == 0 && live ? 66 : 500);
                    if (destroyed || !live) continue;
                    if (TriggerMode == 0 || Interlocked.Exchange(ref triggers, 0) > 0)
                        Deliver(buffer);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private void Deliver(IntPtr buffer)
        {
            bool mono8 = OutFormat == Mono8;
            int bpp = mono8 ? 1 : 3;
            var pixels = new byte[Width * Height * bpp];
            for (int r = 0; r < Height; r++)
                for (int c = 0; c < Width; c++)
                {
                    int i = (r * Width + c) * bpp;
                    pixels[i] = (byte)((r + c) % 256);              // 黑白, 或 B
                    if (!mono8)
                    {
                        pixels[i + 1] = (byte)(Mono ? (r + c) % 256 : r % 256);   // G
                        pixels[i + 2] = (byte)(Mono ? (r + c) % 256 : c % 256);   // R
                    }
                }
            Marshal.Copy(pixels, 0, buffer, pixels.Length);
            var head = new tSdkFrameHead { uiMediaType = mono8 ? Mono8 : Bgr8, iWidth = Width, iHeight = Height };
            lock (this)
            {
                frames++;
                last = head;
            }
            Callback?.Invoke(Grabber, buffer, ref head, Context);
        }
    }

    public static class MvApi
    {
        private static readonly Dictionary<IntPtr, StandInCamera> grabbers = new Dictionary<IntPtr, StandInCamera>();
        private static int nextHandle;

        private static CameraSdkStatus With(IntPtr grabber, Action<StandInCamera> action)
        {
            StandInCamera cam;
            lock (grabbers)
                if (!grabbers.TryGetValue(grabber, out cam)) return CameraSdkStatus.CAMERA_STATUS_FAILED;
            action(cam);
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }

        /// <summary>相机句柄与采集器句柄是同一个数。</summary>
        private static CameraSdkStatus With(int hCamera, Action<StandInCamera> action)
        {
            return With(new IntPtr(hCamera), action);
        }

        public static CameraSdkStatus CameraGrabber_Create(out IntPtr Grabber, ref tSdkCameraDevInfo pDevInfo)
        {
            Grabber = IntPtr.Zero;
            if (string.IsNullOrEmpty(pDevInfo.acProductName)) return CameraSdkStatus.CAMERA_STATUS_FAILED;
            lock (grabbers)
            {
                int handle = ++nextHandle;
                Grabber = new IntPtr(handle);
                grabbers[Grabber] = new StandInCamera(Grabber, handle, pDevInfo);
            }
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }

        public static CameraSdkStatus CameraGrabber_GetCameraHandle(IntPtr Grabber, out int hCamera)
        {
            int handle = 0;
            CameraSdkStatus status = With(Grabber, c => handle = c.Handle);
            hCamera = handle;
            return status;
        }

        public static CameraSdkStatus CameraCreateSettingPage(int hCamera, IntPtr hwndParent, string pWinText, Delegate pCallbackFunc,
            IntPtr pCallbackCtx, uint uReserved)
        {
            // This page is an empty form that ignores the parent window and callback, unlike the
            // MVSDK settings page, which carries the camera's parameter controls.
            return With(hCamera, c => c.SettingPage = new Form { Text = pWinText, Width = 320, Height = 240 });
        }

        public static CameraSdkStatus CameraShowSettingPage(int hCamera, uint bShow)
        {
            return With(hCamera, c => { if (bShow != 0) c.SettingPage.Show(); else c.SettingPage.Hide(); });
        }

        public static CameraSdkStatus CameraGrabber_SetRGBCallback(IntPtr Grabber, pfnCameraGrabberFrameCallback Callback, IntPtr Context)
        {
            return With(Grabber, c => { c.Callback = Callback; c.Context = Context; });
        }

        public static CameraSdkStatus CameraGetCapability(int hCamera, out tSdkCameraCapbility pCameraInfo)
        {
            var info = new tSdkCameraCapbility();
            CameraSdkStatus status = With(hCamera, c => info.sIspCapacity.bMonoSensor = c.Mono ? 1 : 0);
            pCameraInfo = info;
            return status;
        }

        public static CameraSdkStatus CameraSetIspOutFormat(int hCamera, uint uFormat)
        {
            if (uFormat != StandInCamera.Mono8 && uFormat != StandInCamera.Bgr8) return CameraSdkStatus.CAMERA_STATUS_FAILED;
            return With(hCamera, c => c.OutFormat = uFormat);
        }

        public static CameraSdkStatus CameraGrabber_SetHWnd(IntPtr Grabber, IntPtr hWnd)
        {
            // The window handle is ignored in this stub, so nothing is drawn, unlike MVSDK, whose
            // grabber displays frames in that window.
            return With(Grabber, c => { });
        }

        public static CameraSdkStatus CameraGrabber_StartLive(IntPtr Grabber)
        {
            return With(Grabber, c => c.StartLive());
        }

        public static CameraSdkStatus CameraSetTriggerMode(int hCamera, int iModeSel)
        {
            return With(hCamera, c => c.TriggerMode = iModeSel);
        }

        public static CameraSdkStatus CameraSoftTriggerEx(int hCamera, uint uFlags)
        {
            return With(hCamera, c => c.Trigger());
        }

        public static CameraSdkStatus CameraGrabber_GetStat(IntPtr Grabber, out tSdkGrabberStat stat)
        {
            var s = new tSdkGrabberStat();
            CameraSdkStatus status = With(Grabber, c => s = c.Stat());
            stat = s;
            return status;
        }

        public static CameraSdkStatus CameraSetIOState(int hCamera, int iOutputIOIndex, uint uState)
        {
            return With(hCamera, c => { lock (c.IO) c.IO[iOutputIOIndex] = uState; });
        }

        public static CameraSdkStatus CameraGetIOState(int hCamera, int iInputIOIndex, ref uint puState)
        {
            uint state = puState;
            // This reads back the value last written to the same index through CameraSetIOState,
            // unlike a real camera, which reports the state of its input line.
            CameraSdkStatus status = With(hCamera, c => { lock (c.IO) c.IO.TryGetValue(iInputIOIndex, out state); });
            puState = state;
            return status;
        }

        public static CameraSdkStatus CameraGrabber_Destroy(IntPtr Grabber)
        {
            StandInCamera cam;
            lock (grabbers)
            {
                if (!grabbers.TryGetValue(Grabber, out cam)) return CameraSdkStatus.CAMERA_STATUS_FAILED;
                grabbers.Remove(Grabber);
            }
            cam.Destroy();
            if (cam.SettingPage != null) cam.SettingPage.Dispose();
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }
    }
}
