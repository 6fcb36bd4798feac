/*
 * Shows frames from an MVSDK camera grabber in a HALCON window and lets the user pan, zoom and
 * read pixel values with the mouse. openCamera creates the grabber and registers
 * CameraGrabberFrameCallback, which turns each frame buffer into a HALCON image, flips it, stores
 * it in ho_Image_Main under imageLock and displays it. The mouse handlers share the part fields
 * m_ImageRow0..m_ImageCol1, shift or scale them, then redraw ho_Image_Main and any
 * ho_Image_ShowObj and ModelRegion overlays. init must run before the first frame arrives, since
 * the display calls use the window handle it stores in windowsHtuple.
 */
using HalconDotNet;
using MVSDK;
using System;
using System.Drawing;
using System.Windows.Forms;


namespace ToolDll
{
    public partial class UserControlHalconTool : UserControl
    {
        /// <summary>
        /// ho_Image_Main is replaced by the grabber callback on every frame; ho_Image_ShowObj and
        /// ModelRegion are overlays that the mouse handlers redraw over it whenever they hold at
        /// least one object.
        /// </summary>
        public HObject ho_Image_Main = new HObject(), ho_Image_ShowObj = new HObject();
        public HObject ModelRegion = new HObject();

        public HTuple windowsHtuple;
        /// <summary>
        /// isEnable gates panning, zooming, MouseUp and MouseLeave; oncePlayImage sets it, and
        /// being public, callers may set it too.
        /// </summary>
        public bool isEnable = false;
        /// <summary>
        /// The callback sets this after each stored frame and nothing here clears it, so a caller
        /// waiting for a new frame must reset it first.
        /// </summary>
        public bool is_oncePlay_OK = false;
        /// <summary>
        /// Column (X) and row (Y) of the cursor in image coordinates at the last left press or
        /// wheel step; panning measures the drag from this anchor.
        /// </summary>
        private HTuple ImagePtX, ImagePtY;
        /// <summary>
        /// Downflag is set on a left press and cleared on release or on leaving the window;
        /// MouseMove pans only while both it and MovePress are true.
        /// </summary>
        private bool Downflag;
        /// <summary>
        /// Top-left and bottom-right corners of the image part mapped onto the window; after
        /// panning or zooming they can be fractional or lie outside the image.
        /// </summary>
        private HTuple m_ImageRow0, m_ImageCol0, m_ImageRow1, m_ImageCol1;
        /// <summary>
        /// These start as the window size from init and are overwritten with the image size by
        /// GetImageSize and by each zoom-in; FitHalconWindow and the zoom-out limit use whichever
        /// values are stored.
        /// </summary>
        private HTuple m_Width, m_Height;
        private HTuple hv_Button;
        private bool MovePress;
        /// <summary>
        /// 相机线程替换 ho_Image_Main 与界面线程读取或显示它时共用的锁
        /// </summary>
        private object imageLock = new object();

        /// <summary>
        /// 相机对象相关
        /// </summary>
        public IntPtr m_Grabber = new IntPtr();
        /// <summary>
        /// Camera handle taken from the grabber; the camera methods use it only after checking that
        /// m_Grabber is nonzero.
        /// </summary>
        public int m_hCamera = 0;
        protected tSdkCameraDevInfo m_DevInfo;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable while native code may call it; a
        /// delegate referenced only from native code can be garbage collected.
        /// </summary>
        protected pfnCameraGrabberFrameCallback m_FrameCallback = null;
        /// <summary>
        /// Handle passed both as the parent of the settings page and as the grabber's display
        /// window.
        /// </summary>
        private IntPtr hDispWnds = new IntPtr();    //设置窗口句柄

        /// <summary>
        /// The callback compares each frame header's media type against these two codes to choose a
        /// one-channel or a three-channel conversion; openCamera also requests MediaTypeMono8 from
        /// mono sensors.
        /// </summary>
        private const uint MediaTypeMono8 = 17301505u;
        private const uint MediaTypeRgb8 = 35127317u;

        public UserControlHalconTool()
        {
            // Each image field is replaced with an empty object, so ObjectValided reports false
            // and the mouse handlers do nothing until a frame has been stored.
            InitializeComponent();
            this.hWindow.MouseDown += new System.Windows.Forms.MouseEventHandler(this.hWindow_MouseDown);
            this.hWindow.MouseMove += new System.Windows.Forms.MouseEventHandler(this.hWindow_MouseMove);
            this.hWindow.MouseUp += new System.Windows.Forms.MouseEventHandler(this.hWindow_MouseUp);
            this.hWindow.MouseLeave += new System.EventHandler(this.hWindow_MouseLeave);
            this.hWindow.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.hWindow_HMouseWheel);

            HOperatorSet.GenEmptyObj(out this.ho_Image_Main);
            HOperatorSet.GenEmptyObj(out this.ho_Image_ShowObj);
            HOperatorSet.GenEmptyObj(out this.ModelRegion);
        }

        /// <summary>
        /// 初始化窗口Halcon
        /// </summary>
        /// <param name="panel"></param>
        public void init(Panel panel, bool flag)
        {
            // The control and window take the panel's size, and the label is pinned to the
            // bottom-left corner: a 600-pixel-high panel and a 12-pixel label put it at Y = 588.
            this.Size = panel.Size;
            this.hWindow.Size = panel.Size;
            Point point = new Point();
            point.X = 0;
            point.Y = this.hWindow.Size.Height - lable.Size.Height;
            this.lable.Location = point;

            // The window size serves as the first part extent: an 800x600 panel gives rows 0..599
            // and columns 0..799, stored only in the fields until showImage or FitHalconWindow
            // applies it with SetPart.
            m_Height = this.hWindow.Height;
            m_Width = this.hWindow.Width;
            Halcon_Init();
            windowsHtuple = hWindow.HalconWindow;
            lable.Visible = flag;

            m_ImageCol0 = 0;
            m_ImageCol1 = m_Width - 1;
            m_ImageRow0 = 0;
            m_ImageRow1 = m_Height - 1;

            // Margin mode draws regions such as ModelRegion as outlines, so the image underneath
            // stays visible.
            HOperatorSet.SetDraw(windowsHtuple, new HTuple("margin"));
        }

        /// <summary>
        /// 初始化halcon，
        /// </summary>
        public void Halcon_Init()
        {
            // Sets HALCON's system width and height parameters to 6000 each; init calls this
            // before any image is shown.
            HOperatorSet.SetSystem("width", 6000);
            HOperatorSet.SetSystem("height", 6000);
        }

        /// <summary>
        /// The steps after CameraGrabber_Create run only if it succeeds, ending with live capture
        /// and trigger mode 1, the mode oncePlayImage also sets before a soft trigger; on failure
        /// the method just returns.
        /// </summary>
        public void openCamera(tSdkCameraDevInfo m_D)
        {
            m_DevInfo = m_D;
            // Turns off HALCON's low-level error messages before frames start arriving.
            HOperatorSet.SetSystem("do_low_error", "false");
            m_FrameCallback = new pfnCameraGrabberFrameCallback(CameraGrabberFrameCallback);
            if (MvApi.CameraGrabber_Create(out m_Grabber, ref m_DevInfo) == CameraSdkStatus.CAMERA_STATUS_SUCCESS)
            {
                MvApi.CameraGrabber_GetCameraHandle(m_Grabber, out m_hCamera);
                MvApi.CameraCreateSettingPage(m_hCamera, hDispWnds, m_DevInfo.acFriendlyName,
                null, // no callback 
                IntPtr.Zero, // no callback context 
                0);
                MvApi.CameraGrabber_SetRGBCallback(m_Grabber, m_FrameCallback, IntPtr.Zero);
                tSdkCameraCapbility CameraInfo;
                MvApi.CameraGetCapability(m_hCamera, out CameraInfo);
                // Only mono sensors have their output format switched; the callback converts a
                // frame only when its header reports MediaTypeMono8 or MediaTypeRgb8.
                if (CameraInfo.sIspCapacity.bMonoSensor != 0)
                    MvApi.CameraSetIspOutFormat(m_hCamera, MediaTypeMono8);
                MvApi.CameraGrabber_SetHWnd(m_Grabber, hDispWnds);
                MvApi.CameraGrabber_StartLive(m_Grabber);
                changeCCDPlayImage(1);
            }
        }

        public void closeCamera()
        {
            // The grabber is destroyed only when it was created. The handle is then reset to zero,
            // so later calls do nothing.
            if (m_Grabber != System.IntPtr.Zero)
                MvApi.CameraGrabber_Destroy(m_Grabber);
            m_Grabber = System.IntPtr.Zero;
            if (ObjectValided(ho_Image_Main))
                ho_Image_Main.Dispose();
            if (ObjectValided(ho_Image_ShowObj))
                ho_Image_ShowObj.Dispose();
        }

        /// <summary>
        /// 设置相机参数
        /// </summary>
        public void settingsCCD()
        {
            // Opens the settings page built in openCamera; without a grabber the call is skipped.
            if (m_Grabber != System.IntPtr.Zero)
                MvApi.CameraShowSettingPage(m_hCamera, 1);
        }

        /// <summary>
        /// 播放单帧图像
        /// </summary>
        public void oncePlayImage()
        {
            // Trigger mode 1 is set before the software trigger, and the resulting frame arrives
            // later through the callback, which sets is_oncePlay_OK; isEnable is set here so the
            // mouse can pan and zoom.
            if (m_Grabber != System.IntPtr.Zero)
            {
                changeCCDPlayImage(1);
                MvApi.CameraSoftTriggerEx(m_hCamera, 1);
                isEnable = true;
            }
        }

        /// <summary>
        /// 播放循环图像
        /// </summary>
        public void changeCCDPlayImage(int iMode)
        {
            if (m_Grabber != System.IntPtr.Zero)
                MvApi.CameraSetTriggerMode(m_hCamera, iMode);
        }

        /// <summary>
        /// 显示捕获信息
        /// </summary>
        public bool showMessage()
        {
            // Returns false without a grabber; otherwise writes the frame size and the display and
            // capture frame rates to the label.
            if (m_Grabber != System.IntPtr.Zero)
            {
                tSdkGrabberStat Stat = new tSdkGrabberStat();
                //获得采集统计信息0
                MvApi.CameraGrabber_GetStat(m_Grabber, out Stat);
                string info = string.Format("宽*高:{0}*{1},Disp:{2}|Cap:{3}|", Stat.Width, Stat.Height, Stat.DispFps, Stat.CapFps);
                lable.Text = info;
                return true;
            }
            return false;
        }

        /// <summary>
        /// CameraGrabber回调函数实现
        /// </summary>
        /// <param name="grabber"></param>
        /// <param name="pFrameBuffer"></param>
        /// <param name="pFrameHead"></param>
        /// <param name="Context"></param>
        private void CameraGrabberFrameCallback(IntPtr Grabber, IntPtr pFrameBuffer, ref tSdkFrameHead pFrameHead, IntPtr Context)
        {
            // Called by the grabber for each frame; width and height come from the frame header,
            // and the buffer is copied into a new HALCON image before being stored.
            int x = pFrameHead.iWidth;
            int y = pFrameHead.iHeight;
            HObject NewImage = null;
            HOperatorSet.GenEmptyObj(out NewImage);

            NewImage.Dispose();
            if (pFrameHead.uiMediaType == MediaTypeMono8)
            {
                HOperatorSet.GenImage1(out NewImage, "byte", x, y, pFrameBuffer);
            }
            else if (pFrameHead.uiMediaType == MediaTypeRgb8)
            {
                // Reads the whole x-by-y buffer, starting at row 0 and column 0, with pixels in
                // blue-green-red order, into a three-channel byte image.
                HOperatorSet.GenImageInterleaved(out NewImage, pFrameBuffer, "bgr", x, y, -1, "byte", x, y, 0, 0, -1, 0);
            }

            // 直接显示图像
            lock (imageLock)
            {
                // The old image is disposed and replaced inside the lock, so the mouse handlers,
                // which read ho_Image_Main under the same lock, never use it mid-swap; MirrorImage
                // with "row" reverses the row order, turning the frame upside down.
                ho_Image_Main.Dispose();
                HOperatorSet.MirrorImage(NewImage, out ho_Image_Main, "row");
                NewImage.Dispose();
                is_oncePlay_OK = true;
                // Display happens inside the lock, so a frame cannot be replaced while it is being
                // drawn.
                showImage(this.ho_Image_Main);
            }
        }

        /// <summary>
        /// Writes 1 for true and 0 for false to IO line Num; without a grabber nothing is written.
        /// </summary>
        public void IOcount(bool b, int Num)
        {
            if (m_Grabber != System.IntPtr.Zero)
            {
                uint value = Convert.ToUInt32(b);
                MvApi.CameraSetIOState(m_hCamera, Num, value);
            }
        }

        /// <summary>
        /// Reads the state of IO line Num; without a grabber it returns 0.
        /// </summary>
        public uint GetIo(bool b, int Num)
        {
            uint value = 0;
            if (m_Grabber != System.IntPtr.Zero)
            {
                MvApi.CameraGetIOState(m_hCamera, Num, ref value);
            }
            return value;
        }

        public void showImage(HObject ho_Image)
        {
            HTuple pointer, type, width, height;

            // Only the width and height are used here: a 1280x1024 frame gives a part of rows
            // 0..1023 and columns 0..1279.
            HOperatorSet.GetImagePointer1(ho_Image, out pointer, out type, out width, out height);
            // Each new frame resets the displayed part, and the stored part fields, to the whole
            // image, so the next pan or zoom continues from it.
            m_ImageRow0 = 0;
            m_ImageCol0 = 0;
            m_ImageRow1 = height - 1;
            m_ImageCol1 = width - 1;
            HOperatorSet.SetPart(windowsHtuple, m_ImageRow0, m_ImageCol0, m_ImageRow1, m_ImageCol1);
            // m_Width and m_Height are not updated here, so the zoom-out limit and FitHalconWindow
            // keep the older stored size until GetImageSize or a zoom-in refreshes it.
            HOperatorSet.DispObj(ho_Image, windowsHtuple);
        }
        /// <summary>
        /// Returns true only for a non-null, initialized object holding at least one element; the
        /// empty objects from GenEmptyObj count as invalid.
        /// </summary>
        public bool ObjectValided(HObject Obj)
        {
            if (Obj == null)
            {
                return false;
            }
            else if (!Obj.IsInitialized())
            {
                return false;
            }
            else
            {
                if (Obj.CountObj() < 1)
                {
                    return false;
                }
            }
            return true;
        }

        //处理鼠标事件，鼠标按下、移动、放开事件处理
        private void hWindow_MouseDown(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Mouse events are ignored unless the HALCON window has keyboard focus.
            if (!this.hWindow.Focused)
            {
                return;
            }

            if (!isEnable)
            {
                return;
            }
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                //鼠标移动标志为假，表明第一次鼠标按下,将最新鼠标位置的坐标作为移动的原始坐标
                try
                {
                    if (!ObjectValided(ho_Image_Main))
                    {
                        return;
                    }

                    // The press point is read in image coordinates under the current part and
                    // becomes the pan anchor.
                    HOperatorSet.GetMposition(windowsHtuple, out ImagePtY, out ImagePtX, out hv_Button);

                    if (!Downflag)
                    {
                        Downflag = true;
                        MovePress = true;
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the anchor becomes -1 and Downflag is left unchanged.
                    ImagePtX = -1;
                    ImagePtY = -1;
                    hv_Button = -1;
                }
            }

            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                //鼠标右键，设置图片适应控件大小
                this.FitHalconWindow();

            }

        }


        private void hWindow_MouseMove(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!this.hWindow.Focused)
            {
                return;
            }

            // The first block updates the coordinate and gray-value readout on every move; the
            // second pans only while a left drag is active.
            if (!ObjectValided(ho_Image_Main))
            {
                return;
            }

            HTuple MousePtX, MousePtY, hv_Button;
            try
            {
                HTuple grayval = null;
                HObject ho_Obj;
                HOperatorSet.GenEmptyObj(out ho_Obj);
                HOperatorSet.GetMposition(this.hWindow.HalconWindow, out MousePtY, out MousePtX, out hv_Button);
                // Coordinates are rounded to whole pixels for GetGrayval; Math.Round rounds halves
                // to even, so 12.5 gives 12 and 13.5 gives 14.
                HTuple Mouse_X = new HTuple(System.Convert.ToInt32(System.Math.Round(MousePtX.D).ToString().Trim()));
                HTuple Mouse_Y = new HTuple(System.Convert.ToInt32(System.Math.Round(MousePtY.D).ToString().Trim()));
                // GetGrayval takes row then column.
                lock (imageLock) HOperatorSet.GetGrayval(ho_Image_Main, Mouse_Y, Mouse_X, out grayval);
                ho_Obj.Dispose();
                HOperatorSet.GenCrossContourXld(out ho_Obj, Mouse_Y, Mouse_X, 16, 0);

                // Overlays are redrawn on each move so they stay on top of the image.
                if (ObjectValided(ho_Image_ShowObj))
                {
                    HOperatorSet.DispObj(ho_Image_ShowObj, windowsHtuple);
                }

                if (ObjectValided(ModelRegion))
                {
                    HOperatorSet.DispObj(ModelRegion, windowsHtuple);
                }

                // X shows the column and Y shows the row.
                lable.Text = "X: " + System.Math.Round(MousePtX.D).ToString() + "  Y: " + System.Math.Round(MousePtY.D).ToString() + "   灰度: " + grayval;
                ho_Obj.Dispose();
                // Without a press the method stops after the readout; if the readout throws, for
                // example when the cursor lies off the image, the exception is swallowed and the
                // pan checks below decide instead.
                if (!Downflag)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
            }

            //MousePtX, MousePtY当前图片图片位置，ImagePtX,ImagePtY上次图片位置
            try
            {
                if (!Downflag)
                {
                    return;
                }
                if (!MovePress)
                {
                    return;
                }
                if (!isEnable)
                {
                    return;
                }

                //移动图片,将当前鼠标位置和上一次的位置之差和图片显示位置求和，实现移动
                HOperatorSet.GetMposition(windowsHtuple, out MousePtY, out MousePtX, out hv_Button);
                // GetMposition returns row then column. MousePtY and ImagePtY hold the row and
                // MousePtX and ImagePtX the column, the latter two from MouseDown.
                // The part moves opposite to the drag, so the image follows the cursor.
                m_ImageRow0 = m_ImageRow0 - (MousePtY - ImagePtY);
                // Example: pressed at column 100 and moved to 110, both column edges drop by 10;
                // after SetPart the cursor maps to column 100 again, so ImagePtX remains a valid
                // anchor for the next move.
                m_ImageCol0 = m_ImageCol0 - (MousePtX - ImagePtX);
                m_ImageRow1 = m_ImageRow1 - (MousePtY - ImagePtY);
                m_ImageCol1 = m_ImageCol1 - (MousePtX - ImagePtX);

                HOperatorSet.SetPart(windowsHtuple, m_ImageRow0, m_ImageCol0, m_ImageRow1, m_ImageCol1);
                //使刷新图像时不产生闪烁
                HSystem.SetSystem("flush_graphic", "false");
                //清空图像窗口
                HOperatorSet.ClearWindow(windowsHtuple);
                HSystem.SetSystem("flush_graphic", "true");
                //重新显示图片
                lock (imageLock) HOperatorSet.DispObj(ho_Image_Main, windowsHtuple);

                if (ObjectValided(ho_Image_ShowObj))
                {
                    HOperatorSet.DispObj(ho_Image_ShowObj, windowsHtuple);
                }

                if (ObjectValided(ModelRegion))
                {
                    HOperatorSet.DispObj(ModelRegion, windowsHtuple);
                }
            }
            catch (Exception ex)
            {
                MousePtY = -1;
                MousePtX = -1;
            }
        }


        //处理鼠标离开控件事件
        private void hWindow_MouseLeave(System.Object sender, System.EventArgs e)
        {
            // Leaving clears only Downflag, so re-entering without a press does not pan, since
            // MouseMove needs both flags.
            if (!isEnable)
            {
                return;
            }
            Downflag = false;
        }


        //处理鼠标弹起事件
        private void hWindow_MouseUp(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Release ends the drag only when panning is enabled and the window has focus.
            if (!isEnable)
            {
                return;
            }
            if (!this.hWindow.Focused)
            {
                return;
            }
            //(Downflag将鼠标标志位定位假)
            if (Downflag)
            {
                Downflag = false;
                MovePress = false;
            }
        }

        //处理鼠标轮滚动事件
        private void hWindow_HMouseWheel(Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!this.hWindow.Focused)
            {
                return;
            }
            if (!isEnable)
            {
                return;
            }
            try
            {
                if (!ObjectValided(ho_Image_Main))
                {
                    return;
                }
                HTuple hv_Button, hv_Row0, hv_Col0, hv_Col1, hv_Row1;
                // ZoomStep is the fraction each edge moves per wheel step; ZoomInMax caps the
                // ratio of image width to part width.
                HTuple ZoomStep = new HTuple(0.2);
                HTuple ZoomInMax = new HTuple(43);
                HTuple MousePtX, MousePtY; //获得当前鼠标位置
                try
                {
                    // Row goes into MousePtY and column into MousePtX, as in MouseDown and MouseMove.
                    HOperatorSet.GetMposition(windowsHtuple, out MousePtY, out MousePtX, out hv_Button);
                }
                catch (Exception ex)
                {
                    MousePtX = -1;
                    MousePtY = -1;
                    hv_Button = -1;
                }
                //鼠标向下，图像缩小
                if (e.Delta < 0)
                {
                    // The wheel position becomes the new anchor, so zooming centres on the cursor.
                    ImagePtX = MousePtX;
                    ImagePtY = MousePtY;
                    // Zoom out widens each edge by 0.2 of its distance from the cursor. Example:
                    // columns 0..999 with the cursor at 500 give Col0 = -100 and Col1 = 1098.8, about
                    // 1.2 times wider.
                    hv_Row0 = m_ImageRow0 - ZoomStep * (ImagePtY - m_ImageRow0);
                    hv_Row1 = m_ImageRow1 + ZoomStep * (m_ImageRow1 - ImagePtY);
                    hv_Col0 = m_ImageCol0 - ZoomStep * (ImagePtX - m_ImageCol0);
                    hv_Col1 = m_ImageCol1 + ZoomStep * (m_ImageCol1 - ImagePtX);
                    // Zoom-out is accepted only while the part is at most twice m_Width wide: with
                    // m_Width 1000, a 999-wide part grows to 1198.8 and is accepted, but a step
                    // past 2000 is refused and the part stays as it was.
                    if ((hv_Col1 - hv_Col0).TupleAbs() / m_Width <= 2)
                    {
                        m_ImageRow0 = hv_Row0;
                        m_ImageCol0 = hv_Col0;
                        m_ImageRow1 = hv_Row1;
                        m_ImageCol1 = hv_Col1;
                    }
                }
                //鼠标向上，图像放大
                else
                {
                    ImagePtX = MousePtX;
                    ImagePtY = MousePtY;
                    // Zoom in moves each edge 0.2 of the way toward the cursor. Example: columns
                    // 0..999 with the cursor at 500 give Col0 = 100 and Col1 = 899.2.
                    hv_Row0 = m_ImageRow0 + ZoomStep * (ImagePtY - m_ImageRow0);
                    hv_Row1 = m_ImageRow1 - ZoomStep * (m_ImageRow1 - ImagePtY);
                    hv_Col0 = m_ImageCol0 + ZoomStep * (ImagePtX - m_ImageCol0);
                    hv_Col1 = m_ImageCol1 - ZoomStep * (m_ImageCol1 - ImagePtX);

                    // The image size is reread before the check, and zoom-in stops once the image
                    // width exceeds 43 part widths: a 1280-wide image cannot show fewer than about
                    // 29.8 columns.
                    lock (imageLock) HOperatorSet.GetImageSize(ho_Image_Main, out m_Width, out m_Height);
                    if (m_Width / (hv_Col1 - hv_Col0).TupleAbs() <= ZoomInMax)
                    {
                        m_ImageRow0 = hv_Row0;
                        m_ImageCol0 = hv_Col0;
                        m_ImageRow1 = hv_Row1;
                        m_ImageCol1 = hv_Col1;
                    }
                }
                //显示图片
                HSystem.SetSystem("flush_graphic", "false");
                HOperatorSet.ClearWindow(windowsHtuple);
                HSystem.SetSystem("flush_graphic", "true");
                // Both branches reach this redraw, even when the limit refused the new part.
                HOperatorSet.SetPart(windowsHtuple, m_ImageRow0, m_ImageCol0, m_ImageRow1, m_ImageCol1);
                lock (imageLock) HOperatorSet.DispObj(ho_Image_Main, windowsHtuple);
                if (ObjectValided(ho_Image_ShowObj))
                {
                    HOperatorSet.DispObj(ho_Image_ShowObj, windowsHtuple);
                }

                if (ObjectValided(ModelRegion))
                {
                    HOperatorSet.DispObj(ModelRegion, windowsHtuple);
                }
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// 全局显示图片
        /// </summary>
        public void FitHalconWindow()
        {
            try
            {
                // Without a valid image nothing changes.
                if (!ObjectValided(ho_Image_Main))
                {
                    return;
                }
                // The part is reset from the stored m_Width and m_Height, which hold the window
                // size after init and the image size after GetImageSize or a zoom-in; unlike pan
                // and zoom, the overlays are not redrawn here.
                m_ImageRow0 = 0;
                m_ImageCol0 = 0;
                m_ImageRow1 = m_Height - 1;
                m_ImageCol1 = m_Width - 1;
                //清空图像窗口
                HOperatorSet.ClearWindow(windowsHtuple);
                HOperatorSet.SetColor(windowsHtuple, "green");
                //重新显示图片
                HOperatorSet.SetPart(windowsHtuple, m_ImageRow0, m_ImageCol0, m_ImageRow1, m_ImageCol1);
                HSystem.SetSystem("flush_graphic", "false");
                HOperatorSet.ClearWindow(windowsHtuple);
                HSystem.SetSystem("flush_graphic", "true");
                lock (imageLock) HOperatorSet.DispObj(ho_Image_Main, windowsHtuple);
            }
            catch (Exception ex)
            {
                return;
            }

        }

        /// <summary>
        /// 获取图片的大小
        /// </summary>
        public void GetImageSize()
        {
            if (!ObjectValided(ho_Image_Main))
            {
                return;
            }
            // The size is read under the lock because the callback may swap the image at the same
            // moment; the part fields are reset to the whole image, for example rows 0..1023 and
            // columns 0..1279 for 1280x1024, but are applied only by the next SetPart.
            lock (imageLock) HOperatorSet.GetImageSize(ho_Image_Main, out m_Width, out m_Height);
            m_ImageCol0 = 0;
            m_ImageCol1 = m_Width - 1;
            m_ImageRow0 = 0;
            m_ImageRow1 = this.m_Height - 1;
        }
    }
}
