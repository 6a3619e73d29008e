using System;
using System.Windows.Forms;

namespace BrivaLio.UI
{
    /// <summary>
    /// Shows the product name and the version of BrivaLio.exe.
    /// </summary>
    public class About : Form
    {
        private System.Windows.Forms.Label productLabel;
        private System.Windows.Forms.Button okButton;

        public About()
        {
            InitializeComponent();
        }

        public void ShowScreen()
        {
            var version = typeof(About).Assembly.GetName().Version;
            this.productLabel.Text = $"{Application.ProductName} {version.Major}.{version.Minor}.{version.Build}";
            this.Show();
        }

        private void InitializeComponent()
        {
            this.productLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // productLabel
            // 
            this.productLabel.Location = new System.Drawing.Point(12, 15);
            this.productLabel.Name = "productLabel";
            this.productLabel.Size = new System.Drawing.Size(260, 23);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(197, 50);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // About
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(284, 85);
            this.Controls.Add(this.productLabel);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About";
            this.ResumeLayout(false);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // The button's DialogResult closes only a modal dialog. ShowScreen shows this form
            // modelessly, so Close is needed.
            this.Close();
        }
    }
}
