namespace TeeCalc_Lic
{
    partial class TeeCalc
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TeeCalc));
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.Activate = new System.Windows.Forms.Button();
            this.MachineID = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.DeActivate = new System.Windows.Forms.Button();
            this.close = new System.Windows.Forms.Button();
            this.licenseId = new System.Windows.Forms.TextBox();
            this.LicenseID = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.deliverLicense = new System.Windows.Forms.Button();
            this.OfflineMode = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            resources.ApplyResources(this.openFileDialog1, "openFileDialog1");
            // 
            // Activate
            // 
            resources.ApplyResources(this.Activate, "Activate");
            this.Activate.Name = "Activate";
            this.Activate.UseVisualStyleBackColor = true;
            this.Activate.Click += new System.EventHandler(this.Activate_Click);
            // 
            // MachineID
            // 
            resources.ApplyResources(this.MachineID, "MachineID");
            this.MachineID.Name = "MachineID";
            this.MachineID.UseVisualStyleBackColor = true;
            this.MachineID.Click += new System.EventHandler(this.MachineID_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.FileName = "openFileDialog1";
            resources.ApplyResources(this.saveFileDialog1, "saveFileDialog1");
            // 
            // DeActivate
            // 
            resources.ApplyResources(this.DeActivate, "DeActivate");
            this.DeActivate.Name = "DeActivate";
            this.DeActivate.UseVisualStyleBackColor = true;
            this.DeActivate.Click += new System.EventHandler(this.DeActivate_Click);
            // 
            // close
            // 
            resources.ApplyResources(this.close, "close");
            this.close.Name = "close";
            this.close.UseVisualStyleBackColor = true;
            this.close.Click += new System.EventHandler(this.close_Click);
            // 
            // licenseId
            // 
            resources.ApplyResources(this.licenseId, "licenseId");
            this.licenseId.Name = "licenseId";
            // 
            // LicenseID
            // 
            resources.ApplyResources(this.LicenseID, "LicenseID");
            this.LicenseID.Name = "LicenseID";
            this.LicenseID.UseVisualStyleBackColor = true;
            this.LicenseID.Click += new System.EventHandler(this.LicenseID_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // deliverLicense
            // 
            resources.ApplyResources(this.deliverLicense, "deliverLicense");
            this.deliverLicense.Name = "deliverLicense";
            this.deliverLicense.UseVisualStyleBackColor = true;
            this.deliverLicense.Click += new System.EventHandler(this.deliverLicense_Click);
            // 
            // OfflineMode
            // 
            resources.ApplyResources(this.OfflineMode, "OfflineMode");
            this.OfflineMode.Name = "OfflineMode";
            this.OfflineMode.UseVisualStyleBackColor = true;
            this.OfflineMode.CheckedChanged += new System.EventHandler(this.OfflineMode_CheckedChanged);
            // 
            // TeeCalc
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "TeeCalc";
            this.Controls.Add(this.OfflineMode);
            this.Controls.Add(this.deliverLicense);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.LicenseID);
            this.Controls.Add(this.licenseId);
            this.Controls.Add(this.close);
            this.Controls.Add(this.DeActivate);
            this.Controls.Add(this.MachineID);
            this.Controls.Add(this.Activate);
            this.Load += new System.EventHandler(this.TeeCalc_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button Activate;
        private System.Windows.Forms.Button MachineID;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.Button DeActivate;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.TextBox licenseId;
        private System.Windows.Forms.Button LicenseID;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button deliverLicense;
        private System.Windows.Forms.CheckBox OfflineMode;
    }
}
