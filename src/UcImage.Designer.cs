namespace WB2FSupportTool {
    partial class UcImage {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.button9 = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.button8 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menu11 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.menu12 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu13 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu14 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu15 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu16 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.menu17 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu21 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu22 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu23 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu18 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu31 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.menu40 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu41 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu42 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu43 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu44 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu45 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu46 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu47 = new System.Windows.Forms.ToolStripMenuItem();
            this.menu48 = new System.Windows.Forms.ToolStripMenuItem();
            this.button7 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(450, 320);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.button9);
            this.panel1.Controls.Add(this.pictureBox2);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Controls.Add(this.button8);
            this.panel1.Controls.Add(this.button5);
            this.panel1.Controls.Add(this.button2);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Controls.Add(this.button7);
            this.panel1.Controls.Add(this.button3);
            this.panel1.Controls.Add(this.button4);
            this.panel1.Controls.Add(this.button6);
            this.panel1.Location = new System.Drawing.Point(3, 29);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(444, 288);
            this.panel1.TabIndex = 4;
            // 
            // button9
            // 
            this.button9.Location = new System.Drawing.Point(337, 200);
            this.button9.Margin = new System.Windows.Forms.Padding(0);
            this.button9.Name = "button9";
            this.button9.Size = new System.Drawing.Size(100, 40);
            this.button9.TabIndex = 13;
            this.button9.Text = "選択範囲キャンセル";
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += new System.EventHandler(this.button9_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.Location = new System.Drawing.Point(72, 67);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(205, 104);
            this.pictureBox2.TabIndex = 12;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
            this.pictureBox2.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseMove);
            this.pictureBox2.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.SystemColors.Control;
            this.label2.Location = new System.Drawing.Point(21, 6);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(35, 12);
            this.label2.TabIndex = 11;
            this.label2.Text = "label2";
            this.label2.Visible = false;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(226, 243);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 40);
            this.button1.TabIndex = 10;
            this.button1.Text = "画像保存";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.checkBox1);
            this.panel2.Location = new System.Drawing.Point(14, 243);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(100, 40);
            this.panel2.TabIndex = 9;
            // 
            // checkBox1
            // 
            this.checkBox1.Appearance = System.Windows.Forms.Appearance.Button;
            this.checkBox1.AutoSize = true;
            this.checkBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.checkBox1.Location = new System.Drawing.Point(0, 0);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(100, 40);
            this.checkBox1.TabIndex = 8;
            this.checkBox1.Text = "RPT撮像";
            this.checkBox1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(120, 243);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(100, 40);
            this.button8.TabIndex = 7;
            this.button8.Text = "撮像";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(337, 243);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(100, 40);
            this.button5.TabIndex = 4;
            this.button5.Text = "Tempコピー";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(337, 160);
            this.button2.Margin = new System.Windows.Forms.Padding(0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(100, 40);
            this.button2.TabIndex = 1;
            this.button2.Text = "選択範囲確定";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Gray;
            this.pictureBox1.ContextMenuStrip = this.contextMenuStrip1;
            this.pictureBox1.Location = new System.Drawing.Point(14, 0);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(320, 240);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
            this.pictureBox1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseMove);
            this.pictureBox1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu11,
            this.toolStripMenuItem1,
            this.menu12,
            this.menu13,
            this.menu14,
            this.menu15,
            this.menu16,
            this.toolStripMenuItem2,
            this.menu17,
            this.menu18});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(124, 192);
            // 
            // menu11
            // 
            this.menu11.Name = "menu11";
            this.menu11.Size = new System.Drawing.Size(123, 22);
            this.menu11.Text = "menu11";
            this.menu11.Click += new System.EventHandler(this.menu_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(120, 6);
            // 
            // menu12
            // 
            this.menu12.Name = "menu12";
            this.menu12.Size = new System.Drawing.Size(123, 22);
            this.menu12.Text = "menu12";
            this.menu12.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu13
            // 
            this.menu13.Name = "menu13";
            this.menu13.Size = new System.Drawing.Size(123, 22);
            this.menu13.Text = "menu13";
            this.menu13.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu14
            // 
            this.menu14.Name = "menu14";
            this.menu14.Size = new System.Drawing.Size(123, 22);
            this.menu14.Text = "menu14";
            this.menu14.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu15
            // 
            this.menu15.Name = "menu15";
            this.menu15.Size = new System.Drawing.Size(123, 22);
            this.menu15.Text = "menu15";
            this.menu15.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu16
            // 
            this.menu16.Name = "menu16";
            this.menu16.Size = new System.Drawing.Size(123, 22);
            this.menu16.Text = "menu16";
            this.menu16.Click += new System.EventHandler(this.menu_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(120, 6);
            // 
            // menu17
            // 
            this.menu17.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu21,
            this.menu22,
            this.menu23});
            this.menu17.Name = "menu17";
            this.menu17.Size = new System.Drawing.Size(123, 22);
            this.menu17.Text = "menu17";
            // 
            // menu21
            // 
            this.menu21.Name = "menu21";
            this.menu21.Size = new System.Drawing.Size(123, 22);
            this.menu21.Text = "menu21";
            this.menu21.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu22
            // 
            this.menu22.Name = "menu22";
            this.menu22.Size = new System.Drawing.Size(123, 22);
            this.menu22.Text = "menu22";
            this.menu22.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu23
            // 
            this.menu23.Name = "menu23";
            this.menu23.Size = new System.Drawing.Size(123, 22);
            this.menu23.Text = "menu23";
            this.menu23.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu18
            // 
            this.menu18.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu31,
            this.toolStripMenuItem3,
            this.menu40,
            this.menu41,
            this.menu42,
            this.menu43,
            this.menu44,
            this.menu45,
            this.menu46,
            this.menu47,
            this.menu48});
            this.menu18.Name = "menu18";
            this.menu18.Size = new System.Drawing.Size(123, 22);
            this.menu18.Text = "menu18";
            // 
            // menu31
            // 
            this.menu31.Name = "menu31";
            this.menu31.Size = new System.Drawing.Size(123, 22);
            this.menu31.Text = "menu31";
            this.menu31.Click += new System.EventHandler(this.menu_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(120, 6);
            // 
            // menu40
            // 
            this.menu40.Name = "menu40";
            this.menu40.Size = new System.Drawing.Size(123, 22);
            this.menu40.Text = "menu40";
            this.menu40.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu41
            // 
            this.menu41.Name = "menu41";
            this.menu41.Size = new System.Drawing.Size(123, 22);
            this.menu41.Text = "menu41";
            this.menu41.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu42
            // 
            this.menu42.Name = "menu42";
            this.menu42.Size = new System.Drawing.Size(123, 22);
            this.menu42.Text = "menu42";
            this.menu42.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu43
            // 
            this.menu43.Name = "menu43";
            this.menu43.Size = new System.Drawing.Size(123, 22);
            this.menu43.Text = "menu43";
            this.menu43.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu44
            // 
            this.menu44.Name = "menu44";
            this.menu44.Size = new System.Drawing.Size(123, 22);
            this.menu44.Text = "menu44";
            this.menu44.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu45
            // 
            this.menu45.Name = "menu45";
            this.menu45.Size = new System.Drawing.Size(123, 22);
            this.menu45.Text = "menu45";
            this.menu45.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu46
            // 
            this.menu46.Name = "menu46";
            this.menu46.Size = new System.Drawing.Size(123, 22);
            this.menu46.Text = "menu46";
            this.menu46.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu47
            // 
            this.menu47.Name = "menu47";
            this.menu47.Size = new System.Drawing.Size(123, 22);
            this.menu47.Text = "menu47";
            this.menu47.Click += new System.EventHandler(this.menu_Click);
            // 
            // menu48
            // 
            this.menu48.Name = "menu48";
            this.menu48.Size = new System.Drawing.Size(123, 22);
            this.menu48.Text = "menu48";
            this.menu48.Click += new System.EventHandler(this.menu_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(337, 120);
            this.button7.Margin = new System.Windows.Forms.Padding(0);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(100, 40);
            this.button7.TabIndex = 6;
            this.button7.Text = "全範囲";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(337, 80);
            this.button3.Margin = new System.Windows.Forms.Padding(0);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 40);
            this.button3.TabIndex = 2;
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(337, 0);
            this.button4.Margin = new System.Windows.Forms.Padding(0);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(100, 40);
            this.button4.TabIndex = 3;
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(337, 40);
            this.button6.Margin = new System.Windows.Forms.Padding(0);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(100, 40);
            this.button6.TabIndex = 5;
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(450, 26);
            this.tableLayoutPanel2.TabIndex = 5;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(3, 3);
            this.label1.Margin = new System.Windows.Forms.Padding(3);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(444, 20);
            this.label1.TabIndex = 2;
            this.label1.Text = "画像モニタ";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UcImage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.MinimumSize = new System.Drawing.Size(450, 320);
            this.Name = "UcImage";
            this.Size = new System.Drawing.Size(450, 320);
            this.Load += new System.EventHandler(this.UcImage_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menu11;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem menu12;
        private System.Windows.Forms.ToolStripMenuItem menu13;
        private System.Windows.Forms.ToolStripMenuItem menu14;
        private System.Windows.Forms.ToolStripMenuItem menu15;
        private System.Windows.Forms.ToolStripMenuItem menu16;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem menu17;
        private System.Windows.Forms.ToolStripMenuItem menu21;
        private System.Windows.Forms.ToolStripMenuItem menu18;
        private System.Windows.Forms.ToolStripMenuItem menu31;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem menu40;
        private System.Windows.Forms.ToolStripMenuItem menu41;
        private System.Windows.Forms.ToolStripMenuItem menu42;
        private System.Windows.Forms.ToolStripMenuItem menu43;
        private System.Windows.Forms.ToolStripMenuItem menu44;
        private System.Windows.Forms.ToolStripMenuItem menu45;
        private System.Windows.Forms.ToolStripMenuItem menu46;
        private System.Windows.Forms.ToolStripMenuItem menu47;
        private System.Windows.Forms.ToolStripMenuItem menu22;
        private System.Windows.Forms.ToolStripMenuItem menu48;
        private System.Windows.Forms.ToolStripMenuItem menu23;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button button9;
    }
}
