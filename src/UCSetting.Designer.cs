namespace WB2FSupportTool
{
    partial class UcSetting
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.ucSettingGrid1 = new WB2FSupportTool.UcSettingGrid();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.BackColor = System.Drawing.SystemColors.Control;
            this.richTextBox1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.richTextBox1.Location = new System.Drawing.Point(529, 111);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(224, 292);
            this.richTextBox1.TabIndex = 5;
            this.richTextBox1.Text = "";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(529, 3);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(224, 40);
            this.button1.TabIndex = 6;
            this.button1.Text = "アップロード\r\n(本体->CSV File)";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(529, 49);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(224, 40);
            this.button2.TabIndex = 7;
            this.button2.Text = "ダウンロード\r\n(CSV File->本体)";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // ucSettingGrid1
            // 
            this.ucSettingGrid1.Location = new System.Drawing.Point(6, 0);
            this.ucSettingGrid1.Margin = new System.Windows.Forms.Padding(0);
            this.ucSettingGrid1.Name = "ucSettingGrid1";
            this.ucSettingGrid1.Size = new System.Drawing.Size(509, 403);
            this.ucSettingGrid1.TabIndex = 8;
            this.ucSettingGrid1.MsgEvent += new WB2FSupportTool.UcSettingGrid.MsgEventHandler(this.ucSettingGrid1_MsgEvent);
            // 
            // UcSetting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ucSettingGrid1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.richTextBox1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "UcSetting";
            this.Size = new System.Drawing.Size(792, 406);
            this.Load += new System.EventHandler(this.UcSetting_Load);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private UcSettingGrid ucSettingGrid1;
    }
}
