// 示例: 一个窗体, 面板里放 UserControlHalconTool, 打开相机 (本机为 stubs/ 中的替身相机), 取一帧并显示采集统计。
using System;
using System.Drawing;
using System.Windows.Forms;
using MVSDK;
using ToolDll;

static class Program
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "ToolDll 示例", ClientSize = new Size(640, 480) };
        var panel = new Panel { Dock = DockStyle.Fill };
        var view = new UserControlHalconTool();
        form.Controls.Add(panel);
        panel.Controls.Add(view);
        form.Shown += (s, e) =>
        {
            view.init(panel, true);
            view.openCamera(new tSdkCameraDevInfo { acProductName = "MV-SUA133GM", acFriendlyName = "Camera1" });
            view.oncePlayImage();
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s2, e2) =>
            {
                if (!view.is_oncePlay_OK) return;
                timer.Stop();
                view.showMessage();
            };
            timer.Start();
        };
        form.FormClosed += (s, e) => view.closeCamera();
        Application.Run(form);
    }
}
