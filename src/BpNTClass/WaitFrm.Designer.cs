namespace BpNTClass
{
    partial class WaitFrm
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitFrm));
            this.gbxProgress = new System.Windows.Forms.GroupBox();
            this.pgrMain = new System.Windows.Forms.ProgressBar();
            this.lblProgress = new System.Windows.Forms.Label();
            this.gbxProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbxProgress
            // 
            this.gbxProgress.Controls.Add(this.pgrMain);
            this.gbxProgress.Location = new System.Drawing.Point(16, 44);
            this.gbxProgress.Name = "gbxProgress";
            this.gbxProgress.Size = new System.Drawing.Size(393, 55);
            this.gbxProgress.TabIndex = 0;
            this.gbxProgress.TabStop = false;
            this.gbxProgress.Text = "Startvorgang:";
            // 
            // pgrMain
            // 
            this.pgrMain.Location = new System.Drawing.Point(6, 19);
            this.pgrMain.Name = "pgrMain";
            this.pgrMain.Size = new System.Drawing.Size(380, 19);
            this.pgrMain.Step = 1;
            this.pgrMain.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pgrMain.TabIndex = 3;
            this.pgrMain.Click += new System.EventHandler(this.pgrMain_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProgress.Location = new System.Drawing.Point(12, 9);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(390, 22);
            this.lblProgress.TabIndex = 1;
            this.lblProgress.Text = "microtech büro+ Server Startvorgang:";
            // 
            // WaitFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(421, 108);
            this.ControlBox = false;
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.gbxProgress);
            this.Cursor = System.Windows.Forms.Cursors.AppStarting;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WaitFrm";
            this.Text = "microtech büro+ Server";
            this.Deactivate += new System.EventHandler(this.WaitFrm_Deactivate);
            this.Activated += new System.EventHandler(this.WaitFrm_Activated);
            this.gbxProgress.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.GroupBox gbxProgress;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.ProgressBar pgrMain;
    }
}
