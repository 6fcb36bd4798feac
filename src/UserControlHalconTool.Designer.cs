namespace ToolDll
{
    partial class UserControlHalconTool
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.hWindow = new HalconDotNet.HWindowControl();
            this.lable = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // hWindow
            // 
            this.hWindow.AutoSize = true;
            this.hWindow.BackColor = System.Drawing.Color.Black;
            this.hWindow.BorderColor = System.Drawing.Color.Black;
            this.hWindow.ImagePart = new System.Drawing.Rectangle(0, 0, 443, 283);
            this.hWindow.Location = new System.Drawing.Point(0, 0);
            this.hWindow.Name = "hWindow";
            this.hWindow.Size = new System.Drawing.Size(443, 285);
            this.hWindow.TabIndex = 2;
            this.hWindow.WindowSize = new System.Drawing.Size(443, 285);
            // 
            // lable
            // 
            this.lable.AutoSize = true;
            this.lable.BackColor = System.Drawing.Color.White;
            this.lable.ForeColor = System.Drawing.Color.Black;
            this.lable.Location = new System.Drawing.Point(3, 268);
            this.lable.Name = "lable";
            this.lable.Size = new System.Drawing.Size(41, 12);
            this.lable.TabIndex = 3;
            this.lable.Text = "。。。";
            // 
            // UserControlHalconTool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.Controls.Add(this.lable);
            this.Controls.Add(this.hWindow);
            this.Name = "UserControlHalconTool";
            this.Size = new System.Drawing.Size(443, 283);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public HalconDotNet.HWindowControl hWindow;
        public System.Windows.Forms.Label lable;
    }
}
