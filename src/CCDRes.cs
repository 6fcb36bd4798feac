/*
 * Holds the state of one camera's vision tool and converts its coordinates between pixels and the
 * world frame. The state covers Halcon regions and tuples for template matching, area measurement
 * and circle or cross fitting, along with threshold settings. Calibrate fits an affine matrix from
 * matching pixel and world point lists, stores it in HomMat2D and sets isCalibrate. PixelToWorld
 * and WorldToPixel convert only while HomMat2D is not null and isCalibrate is true, and otherwise
 * return false. The CalOffsetXYR overloads combine these conversions with a rotation about a given
 * centre. They turn a module pose and a label pose (row, column, angle in radians) into an X, Y
 * offset and an angle in degrees; two of them read the module position through a second CCDRes.
 */
using HalconDotNet;
using System;
using System.Windows.Forms;

namespace ToolDll
{
    public class CCDRes
    {

        public Model_Property ccdParams = new Model_Property();
        //模板创建需要显示的图像
        public HTuple ModeleID;
        public HObject SearchRegion; //模板匹配ROI;
        public HObject ModelRegion;  //模板ROI;
        public HTuple ResultROIHomMat2D; //ROI区域变换矩阵
        public HObject AreaModelRegion;  //面积计算ROI
        public HTuple OpearRegion;

        public int MinGruy;     //最小灰度
        public int MaxGruy;     //最大灰度

        public int MinThreshold = 0;        //最小设定阈值
        public int MaxThreshold = 150;      //最大设定阈值

        public int OpenRegionSize = 2;      //开ron大小

        public int NowAreaSize = 0;         //当前面积
        public int DifAreaSize = 0;         //面积差值

        public bool isShowXC = false;       //默认不显示线段
        public bool isShowLineCK = false;   //是否显示直线卡尺

        //拟合圆、拟合交点
        public HTuple Row, NewRow, Col, NewCol;               //行，列
        public HTuple FitCirclePointX, FitCirclePointY, FitCircleParams, FitCircleCenter;
        public HTuple FitCrossResult_Y, FitCrossResult_X, FitCrossCenter, FitModelCrossCenter;

        //标定
        public HTuple HomMat2D = null;  //仿射变换矩阵;
        /// <summary>
        /// Set together with HomMat2D by Calibrate. Both conversion methods need HomMat2D not null
        /// and this flag true, so a failed calibration turns conversion off even when HomMat2D is
        /// not null.
        /// </summary>
        public bool isCalibrate = false;

        //执行方法
        public CCDRes()
        {
            // Every tuple and region that is read later starts as an empty tuple or an empty
            // Halcon object instead of null.
            Row = new HTuple();
            NewRow = new HTuple();
            Col = new HTuple();
            NewCol = new HTuple();
            ModeleID = new HTuple();
            HOperatorSet.GenEmptyObj(out ModelRegion);
            HOperatorSet.GenEmptyObj(out SearchRegion);
            HOperatorSet.GenEmptyObj(out AreaModelRegion);
            ResultROIHomMat2D = new HTuple();

            FitCircleParams = new HTuple();
            FitCirclePointX = new HTuple();
            FitCirclePointY = new HTuple();
            FitCircleCenter = new HTuple();

            FitCrossResult_Y = new HTuple();
            FitCrossResult_X = new HTuple();
            FitCrossCenter = new HTuple();
        }
        ~CCDRes()
        {
            // The finalizer releases the Halcon memory of the two matching regions when the object
            // is collected.
            ModelRegion.Dispose();
            SearchRegion.Dispose();
        }
        /// <summary>
        /// 工具栏4----标定
        /// </summary>
        /// <param name="hv_Px">图像坐标x</param>
        /// <param name="hv_Py">图像坐标y</param>
        /// <param name="hv_WorldX">机械手坐标x</param>
        /// <param name="hv_WorldY">机械手坐标y</param>
        /// <returns></returns>
        public bool Calibrate(double[] hv_Px, double[] hv_Py, double[] hv_WorldX, double[] hv_WorldY)
        {
            HTuple hv_X1 = null;
            HTuple hv_Y1 = null;
            HTuple hv_PixelX = new HTuple();
            HTuple hv_PixelY = new HTuple();
            hv_X1 = new HTuple();
            hv_Y1 = new HTuple();
            try
            {
                // Each input array is copied element by element into an HTuple. Assigning one
                // index past the end of an HTuple extends it, so after the loops each tuple has
                // the length of its array.
                for (int i = 0; i < hv_Px.Length; i++)//点数范围确定输出数据
                {
                    hv_PixelX[i] = hv_Px[i];
                }
                for (int i = 0; i < hv_Py.Length; i++)//点数范围确定输出数据
                {
                    hv_PixelY[i] = hv_Py[i];
                }
                for (int i = 0; i < hv_WorldX.Length; i++)//点数范围确定输出数据
                {
                    hv_X1[i] = hv_WorldX[i];
                }
                for (int i = 0; i < hv_WorldY.Length; i++)//点数范围确定输出数据
                {
                    hv_Y1[i] = hv_WorldY[i];
                }
                // Fits an affine transform that maps each (PixelX, PixelY) pair to its (X1, Y1)
                // pair. HomMat2D then carries pixel coordinates into the robot frame used by
                // PixelToWorld.
                HOperatorSet.VectorToHomMat2d(hv_PixelX, hv_PixelY, hv_X1, hv_Y1, out HomMat2D);
                isCalibrate = true;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from the copy loops or from the fit, leaves isCalibrate false, so
                // both conversion methods return false until a later call succeeds.
                isCalibrate = false;
                return false;
            }
        }
        /// <summary>
        /// Halcon像素转世界
        /// </summary>
        /// <param name="_PixelPt"></param>
        /// <param name="_WorldPt"></param>
        /// <returns></returns>
        public bool PixelToWorld(double[] _PixelPt, out double[] _WorldPt)
        {
            // The output array is always allocated, so on the false branch the caller gets {0, 0}
            // instead of null.
            _WorldPt = new double[2];
            if ((HomMat2D != null) && (isCalibrate == true))
            {
                HTuple World_X = new HTuple();//存储坐标X
                HTuple World_Y = new HTuple();//存储坐标Y
                // _PixelPt[0] and _PixelPt[1] are passed as row and column, and the result is in
                // the world frame fitted by Calibrate.
                HOperatorSet.AffineTransPixel(HomMat2D, _PixelPt[0], _PixelPt[1],out World_X, out World_Y);//标定转换
                _WorldPt[0] = World_X;       //转换成翻转出来的坐标
                _WorldPt[1] = World_Y;       //转换成翻转出来的坐标
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Halcon世界转像素
        /// </summary>
        /// <param name="_WorldPt"></param>
        /// <param name="_PixelPt"></param>
        /// <returns></returns>
        public bool WorldToPixel(double[] _WorldPt, out double[] _PixelPt)
        {
            // As in PixelToWorld, the false branch still hands back a {0, 0} array.
            _PixelPt = new double[2];
    

            if ((HomMat2D != null) && (isCalibrate == true))
            {
                HTuple _Value = new HTuple();
                HTuple _ValueRe = new HTuple();

                HOperatorSet.AffineTransPixel(HomMat2D, _PixelPt[0], _PixelPt[1], out _Value, out _ValueRe);
                HTuple HomMat2DInvert;
                // Inverting the pixel-to-world matrix gives the world-to-pixel mapping.
                // AffineTransPoint2d applies it to the world point and overwrites _Value and
                // _ValueRe with the pixel result.
                HOperatorSet.HomMat2dInvert(HomMat2D, out HomMat2DInvert);
                HOperatorSet.AffineTransPoint2d(HomMat2DInvert, _WorldPt[0], _WorldPt[1], out _Value, out _ValueRe);

                _PixelPt[0] = _Value;       //转换成翻转出来的坐标
                _PixelPt[1] = _ValueRe;       //转换成翻转出来的坐标
                return true;
            }
            else
            {
                return false;
            }
        }
        //长线，犯规
        public bool CalOffsetXYR(double[] listModule, double[]listLablePos,double[] rotateCenter,double XuanZhuanBuChang,CCDRes ccdB, out double[] _fOutputData)
        {
            // XuanZhuanBuChang is given in degrees and added to the module angle in radians. For
            // example, 1 degree becomes 0.01745 rad. The caller's array is left unchanged.
            double moduleAngle = listModule[2] + XuanZhuanBuChang / 180 * Math.PI;
            // Angle is the label angle minus the compensated module angle, in radians. For
            // example, label 0.5 and module 0.3 with no compensation give Angle 0.2, so the label
            // is rotated by -0.2 rad.
            double Angle = listLablePos[2] - moduleAngle;

            HTuple HomMat2DRotate;
            //旋转
            HOperatorSet.HomMat2dIdentity(out HomMat2DRotate);                                        //1.生成等比2维矩阵（单位矩阵）
            // Builds a rotation by -Angle about (rotateCenter[0], rotateCenter[1]) in row/column
            // pixel coordinates.
            HOperatorSet.HomMat2dRotate(HomMat2DRotate, -Angle, rotateCenter[0], rotateCenter[1], out HomMat2DRotate);    //2.生成旋转矩阵

            HTuple Result_Row, Result_Col;
            HOperatorSet.AffineTransPixel(HomMat2DRotate, listLablePos[0], listLablePos[1], out Result_Row, out Result_Col); //点A绕Module中心旋转，Angle度

            double[] RotateResult = new double[2];
            // The rotated label point goes through this instance's calibration, and the module
            // position goes through ccdB's. Flag turns false if either conversion has no
            // calibration, but the offsets are still computed from the {0, 0} arrays those calls
            // return, so callers must check the return value.
            bool Flag = PixelToWorld(new double[] { Result_Row.D, Result_Col.D }, out RotateResult);

            double[] ModulePos = new double[2];
            Flag &= ccdB.PixelToWorld(new double[] { listModule[0], listModule[1] }, out ModulePos);                                         //36工位到target的offset moduleXY

            double OffsetX = ModulePos[0] - RotateResult[0];        //eModutleXY = eModutleXY-L          
            double OffsetY = ModulePos[1] - RotateResult[1];

            // The reported angle is -Angle in degrees; for example, Angle 0.2 rad gives about
            // -11.46.
            double Angle1 = -Angle * (180D / Math.PI);
            // Results beyond ±300 degrees are moved back by one full turn: 350 becomes -10 and
            // -340 becomes 20.
            if (Angle1 > 300)
            {
                Angle1 -= 360;
            }
            if (Angle1 < -300)
            {
                Angle1 += 360;
            }

            _fOutputData = new double[3] { OffsetX, OffsetY, Angle1 };
            return Flag;
        }

        //短线，正规
        public bool CalOffsetXYR(double[] listModule, double[] listLablePos,double[] rotateCenter,CCDRes ccdB,out double[] _fOutputData)
        {
            // Angle is the label angle minus the module angle, in radians, and this overload adds
            // no compensation term.
            double Angle = listLablePos[2] - listModule[2];//模块到标靶的角度差

            double[] LablePos = new double[2];
            bool Flag = PixelToWorld(new double[] { listLablePos[0], listLablePos[1] }, out LablePos);

            double[] moduleCentre = new double[2];
            // The rotation centre is also converted with this instance's calibration, so the
            // rotation below happens in world coordinates instead of pixels.
            Flag &= PixelToWorld(new double[] { rotateCenter[0], rotateCenter[1] }, out moduleCentre);  //某参考点坐标
            // The call below passes the label's world position as the pivot (XRotation, YRotation)
            // and the converted centre as the point to rotate. RotateResult is therefore the
            // centre turned by -Angle degrees about the label.
            double[] RotateResult = new double[2];

            // GetRoratedCoordinator expects degrees, while Angle is in radians.
            GetRoratedCoordinator(LablePos[0], LablePos[1], -Angle * 180 / Math.PI, moduleCentre[0], moduleCentre[1], ref RotateResult[0], ref RotateResult[1]);

            double[] ModulePos = new double[2];
            // The module position uses ccdB's calibration, and its result also feeds Flag.
            Flag &= ccdB.PixelToWorld(new double[] { listModule[0], listModule[1] }, out ModulePos);                //当前点的offset moduleXY

            double OffsetX = ModulePos[0] - RotateResult[0];        //X轴偏移量
            double OffsetY = ModulePos[1] - RotateResult[1];

            // Here the reported angle keeps the sign of Angle, the reverse of the other two
            // overloads, and it is not wrapped.
            double Angle1 = Angle * (180D / Math.PI);

            _fOutputData = new double[3] { OffsetX, OffsetY, Angle1 };
            return Flag;
        }
        /// <summary>
        /// Rotates (XBefore, YBefore) about (XRotation, YRotation) by ARotate degrees with the
        /// standard formula, where positive angles turn X toward Y. For example, (1, 0) about (0,
        /// 0) by 90 gives (0, 1). The result is written to XAfter and YAfter.
        /// </summary>
        public static bool GetRoratedCoordinator(double XRotation, double YRotation, double ARotate, double XBefore, double YBefore, ref double XAfter, ref double YAfter)
        {
            try
            {
                double Arotated_HuDu = 0.0;
                Arotated_HuDu = ARotate * Math.PI / 180;

                XAfter = (XBefore - XRotation) * Math.Cos(Arotated_HuDu) - (YBefore - YRotation) * Math.Sin(Arotated_HuDu) + XRotation;
                YAfter = (YBefore - YRotation) * Math.Cos(Arotated_HuDu) + (XBefore - XRotation) * Math.Sin(Arotated_HuDu) + YRotation;

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses only this instance's calibration. The robot move is converted back to pixels and
        /// shifts the rotation centre before the label is rotated.
        /// </summary>
        public bool CalOffsetXYR(double[] Robotold, double[] RobotNew, double[] listModule, double[] listLablePos, double[] rotateCenter, out double[] _fOutputData)
        {
            double[] oldRbt = new double[2];                            //点A old
            bool Flag = WorldToPixel(Robotold, out oldRbt);
            double[] newRbt = new double[2];                            //点A new
            Flag &= WorldToPixel(RobotNew, out newRbt);
            // offsetRbt is the old pixel position minus the new one. For example, old (100, 200)
            // and new (98, 205) give (2, -5), which is added to rotateCenter.
            double[] offsetRbt = new double[2] { oldRbt[0] - newRbt[0], oldRbt[1] - newRbt[1] };     //点A Rotate
            double[] rotateCenterNew = new double[2] { rotateCenter[0] + offsetRbt[0], rotateCenter[1] + offsetRbt[1] };
            // Angle is the module angle minus the label angle here, the reverse order of the other
            // overloads. Because -Angle is passed to HomMat2dRotate, the label turns by the label
            // angle minus the module angle.
            double Angle = listModule[2] - listLablePos[2];
            HTuple HomMat2DRotate;
            //旋转
            HOperatorSet.HomMat2dIdentity(out HomMat2DRotate);                                        //1.生成等比2维矩阵（单位矩阵）
            HOperatorSet.HomMat2dRotate(HomMat2DRotate, -Angle, rotateCenterNew[0], rotateCenterNew[1], out HomMat2DRotate);    //2.生成旋转矩阵

            HTuple Result_Row, Result_Col;
            HOperatorSet.AffineTransPixel(HomMat2DRotate, listLablePos[0], listLablePos[1], out Result_Row, out Result_Col); //点A绕Module中心旋转，Angle度

            double[] RotateResult = new double[2];
            Flag &= PixelToWorld(new double[] { Result_Row.D, Result_Col.D }, out RotateResult);

            double[] ModulePos = new double[2];
            Flag &= PixelToWorld(new double[] { listModule[0], listModule[1] }, out ModulePos);                                         //36工位到target的offset moduleXY

            // The offsets are the rotated label minus the module, the reverse sign of the other
            // overloads.
            double OffsetX = RotateResult[0] - ModulePos[0];
            double OffsetY = RotateResult[1] - ModulePos[1];

            // -Angle is the label angle minus the module angle in degrees, and it is not wrapped.
            double Angle1 = -Angle * (180D / Math.PI);

            _fOutputData = new double[3] { OffsetX, OffsetY, Angle1 };
            return Flag;
        }
    }
}
