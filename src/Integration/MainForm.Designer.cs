namespace ShoretelIntegration_Part.Integration
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.textBoxDeviceStatus = new System.Windows.Forms.TextBox();
            this.textBoxSoftphoneStatus = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.SuspendLayout();
            // 
            // textBoxDeviceStatus
            // 
            this.textBoxDeviceStatus.Location = new System.Drawing.Point(102, 68);
            this.textBoxDeviceStatus.Name = "textBoxDeviceStatus";
            this.textBoxDeviceStatus.ReadOnly = true;
            this.textBoxDeviceStatus.Size = new System.Drawing.Size(257, 20);
            this.textBoxDeviceStatus.TabIndex = 9;
            this.textBoxDeviceStatus.TabStop = false;
            this.textBoxDeviceStatus.Text = "Not connected to Jabra Device Service";
            // 
            // textBoxSoftphoneStatus
            // 
            this.textBoxSoftphoneStatus.Location = new System.Drawing.Point(102, 36);
            this.textBoxSoftphoneStatus.Name = "textBoxSoftphoneStatus";
            this.textBoxSoftphoneStatus.ReadOnly = true;
            this.textBoxSoftphoneStatus.Size = new System.Drawing.Size(257, 20);
            this.textBoxSoftphoneStatus.TabIndex = 8;
            this.textBoxSoftphoneStatus.TabStop = false;
            this.textBoxSoftphoneStatus.Text = "Not connected to ShoreTel";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 71);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(75, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "Device status:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 39);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(90, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Softphone status:";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(370, 24);
            this.menuStrip1.TabIndex = 11;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(370, 136);
            this.Controls.Add(this.textBoxDeviceStatus);
            this.Controls.Add(this.textBoxSoftphoneStatus);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Text = "Jabra Shoretel Driver";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainFormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox textBoxDeviceStatus;
        private System.Windows.Forms.TextBox textBoxSoftphoneStatus;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.MenuStrip menuStrip1;
    }
}
