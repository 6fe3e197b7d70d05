/*
 * Shows one window whose button runs JALRATOServerSqlDatabaseInstaller.Install under a wait
 * cursor, then shows a success message box when Install returns true; any exception from it is
 * shown as its message instead.
 */
using System;
using System.Windows.Forms;

namespace SELVOTRA
{
    /// <summary>
    /// The main window: its one button runs the service pack.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnInstall;

        public frmMain()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.btnInstall = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(12, 12);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(260, 23);
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "Install Service Pack";
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // frmMain
            // 
            this.ClientSize = new System.Drawing.Size(284, 47);
            this.Controls.Add(this.btnInstall);
            this.Name = "frmMain";
            this.Text = "SELVOTRA Service Pack";
            this.ResumeLayout(false);
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            try
            {
                // The WaitCursor is disposed before the catch runs, whether Install returns or
                // throws.
                using(new WaitCursor(this))
                {
                    // Install shows its own message when it returns false.
                    if(new JALRATOServerSqlDatabaseInstaller().Install())
                    {
                        MessageBox.Show("The service pack is installed.");
                    }
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
