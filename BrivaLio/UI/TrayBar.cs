/*
 * Hides its own form and uses it only to own a notification-area icon and its context menu.
 * SetSecured receives each new config and compares it with state remembered in fields. Changes in
 * StartCapture and StartSmartCache become icon, tooltip, balloon and menu changes. Menu clicks do
 * not change local state. Each one opens an IPC client on Minedex.PIPENAME and writes a text
 * command such as "isUserDisabled 1", and the display changes only when a later SetSecured call
 * reflects the result. Disabling protection can require a password, which is checked against a
 * stored SHA-256 value. On load the form hides itself, shows the icon and calls Minedex.StartAsUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BrivaLio.Helper;
using BrivaLio.Properties;
using Newtonsoft.Json;
using WatsonWebsocket;

namespace BrivaLio.UI
{
    public class TrayBar : Form
    {
        /// <summary>
        /// True when the last config had StartCapture == 1. It is used to detect changes, and it
        /// decides whether the menu click disables or enables protection.
        /// </summary>
        private bool isSecured;
        /// <summary>
        /// The last config passed to SetSecured, and null before the first call. ShowMsg and the
        /// menu handlers read it.
        /// </summary>
        private Entity.Config config;
        /// <summary>
        /// Decides which command enableDisableSmartCache sends, whichever smart-cache item was
        /// clicked.
        /// </summary>
        private bool isUserDisabledSmartCache;
        /// <summary>
        /// True when the last config had StartSmartCache &gt; 0; used to detect smart-cache
        /// changes.
        /// </summary>
        private bool isSmartCacheActive;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem disableEnableNotifToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableEnableToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem smartcache;
        public System.Windows.Forms.ToolStripMenuItem smartCacheEnableToolStripMenuItem;
        public System.Windows.Forms.ToolStripMenuItem smartCacheDisableToolStripMenuItem;
        public System.Windows.Forms.ToolStripMenuItem smartCacheClearToolStripMenuItem;

        public TrayBar()
        {
            InitializeComponent();
        }

        public void SetSecured(Entity.Config config)
        {
            this.config = config;

            // The designer leaves this item disabled, so it only becomes clickable once a config
            // arrives. It starts hidden, and the branches below decide whether to show it.
            disableEnableToolStripMenuItem.Enabled = true;
            disableEnableToolStripMenuItem.Visible = false;

            // With a null config, the state only switches to disabled if it was secured before,
            // and the smart-cache menu items are left unchanged.
            if (this.config == null)
            {
                if (this.isSecured == true)
                {
                    this.isSecured = false;
                    notifyIcon.Icon = Resources.protection_off;
                    notifyIcon.Text = "MineDex is disabled";
                    ShowMsg("MineDex is disabled", 2000);
                }
                return;
            }

            // Called before StartCapture and the other fields are read below.
            BrivaLio.Helper.Configuration.ReCalculate(config);

            // Reacts only to a change from off to on; repeating the same state shows no balloon.
            if (this.isSecured == false && this.config.StartCapture == 1)
            {
                //enabled
                notifyIcon.Icon = Resources.protection_on;
                notifyIcon.Text = "MineDex is enabled";
                ShowMsg("MineDex is enabled", 2000);
            }

            if (this.isSecured == true && this.config.StartCapture == 0)
            {
                //disabled
                notifyIcon.Icon = Resources.protection_off;
                notifyIcon.Text = "MineDex is disabled";
                ShowMsg("MineDex is disabled", 2000);
            }

            // Updated only after both change checks above have compared the old value.
            this.isSecured = this.config.StartCapture == 1;
            if (this.isSecured == true)
            {
                disableEnableToolStripMenuItem.Text = "Disable";
                disableEnableToolStripMenuItem.Visible = true;
            }
            else
            {
                // When protection is off, "Enable" appears only if this check returns true;
                // otherwise the item stays hidden from the reset above.
                if (BrivaLio.Helper.Configuration.ReCalculateExceptUserIsDisabled(this.config))
                {
                    disableEnableToolStripMenuItem.Text = "Enable";
                    disableEnableToolStripMenuItem.Visible = true;
                }
            }

            // Both items stay hidden unless the smart cache feature is enabled and capture is on.
            // Then exactly one is shown: for example, IsUserDisabledSmartCache == 1 shows
            // "Enable".
            smartCacheEnableToolStripMenuItem.Visible = false;
            smartCacheDisableToolStripMenuItem.Visible = false;
            if (this.config.IsSmartCacheEnabled == 1)
            {
                if (this.config.StartCapture == 1)
                {
                    smartCacheDisableToolStripMenuItem.Visible = this.config.IsUserDisabledSmartCache != 1;
                    smartCacheEnableToolStripMenuItem.Visible = this.config.IsUserDisabledSmartCache == 1;
                }
            }
            this.UpdateEnableDisableNotifMenuItemText();

            // Compares the earlier StartSmartCache state with the new one; for example, a change
            // from 0 to 3 shows "SmartCache is enabled".
            if (this.isSmartCacheActive == false && this.config.StartSmartCache > 0)
            {
                ShowMsg("SmartCache is enabled", 2000);
            }

            if (this.isSmartCacheActive == true && this.config.StartSmartCache == 0)
            {
                ShowMsg("SmartCache is disabled", 2000);
            }

            this.isUserDisabledSmartCache = this.config.IsUserDisabledSmartCache == 1;
            this.isSmartCacheActive = this.config.StartSmartCache > 0;

            // Replaces the tooltip set in the transition branches, e.g. "MineDex is disabled (SC
            // off)" (29 characters). NotifyIcon.Text throws beyond 63 characters on .NET
            // Framework.
            notifyIcon.Text = $"{(this.config.StartCapture == 1 ? "MineDex is enabled" : "MineDex is disabled")} ({(this.config.StartSmartCache > 0 ? "SC on" : "SC off")})";
        }

        /// <summary>
        /// Shows a balloon for timeout milliseconds, but only once a config exists and only when
        /// IsNotifEnabled == 1.
        /// </summary>
        public void ShowMsg(string msg, int timeout = 2000)
        {
            if (this.config == null)
            {
                return;
            }

            if (this.config.IsNotifEnabled == 1)
            {
                notifyIcon.BalloonTipText = msg;
                notifyIcon.ShowBalloonTip(timeout);
            }
        }

        /// <summary>
        /// The designer hides this item; it becomes visible once the first config is applied.
        /// </summary>
        private void UpdateEnableDisableNotifMenuItemText()
        {
            try
            {
                if (this.config.IsNotifEnabled == 1)
                {
                    this.disableEnableNotifToolStripMenuItem.Text = "Turn Off Notifications";
                }
                else
                {
                    this.disableEnableNotifToolStripMenuItem.Text = "Turn On Notifications";
                }

                this.disableEnableNotifToolStripMenuItem.Visible = true;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                MessageBox.Show("An error occured:" + e.Message);
            }
        }

        private void FormTrayBar_Resize(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Sets the initial disabled look. Because config is still null here unless SetSecured
        /// already ran, ShowMsg shows no balloon.
        /// </summary>
        private void FormTrayBar_Load(object sender, EventArgs e)
        {
            this.Visible = false; // Hide form window.
            this.notifyIcon.Visible = true;
            this.WindowState = FormWindowState.Minimized;
            notifyIcon.Icon = Resources.protection_off;
            notifyIcon.Text = "MineDex is disabled";
            ShowMsg("MineDex is disabled", 2000);

            //start capture
            Minedex.StartAsUI();
        }

        /// <summary>
        /// Only hides the tray icon; the form and its components stay alive.
        /// </summary>
        internal void Clear()
        {
            this.notifyIcon.Visible = false;
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var about = new About();
            about.ShowScreen();
        }

        /// <summary>
        /// Sends the opposite of the current setting: IsNotifEnabled == 0 sends 1, and any other
        /// value sends 0.
        /// </summary>
        private void disableEnableNotifToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                {
                    client.WriteString($"isNotifEnabledDisabled {(config.IsNotifEnabled == 0 ? 1 : 0)}");
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                MessageBox.Show("An error occured:" + ex.Message);
            }
        }

        /// <summary>
        /// The secured path asks for the disable password when one is set; the unsecured path sends
        /// the enable command without a check.
        /// </summary>
        private void disableEnableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (isSecured)
                {
                    if (config != null)
                    {
                        // The prompt is skipped when DisablePassword is empty or unprotects to an
                        // empty string, and also when config is null.
                        if (string.IsNullOrEmpty(string.IsNullOrEmpty(config.DisablePassword) ? null : (Protector.UnProtectBase64(config.DisablePassword))))
                        {
                            //CONTINUE AFTER THIS IF
                        }
                        else
                        {
                            DisablePassword d = new DisablePassword();
                            if (d.ShowDialog() != DialogResult.OK)
                            {
                                return;
                            }

                            string psw = d.GetPasswd();

                            string unprotect = Protector.UnProtectBase64(config.DisablePassword);

                            bool isMatch = false;
                            // Any exception during verification is treated as a wrong password.
                            try
                            {
                                isMatch = Util.VerifySHA256(psw, unprotect);
                            }
                            catch (Exception)
                            {
                            }
                            if (isMatch == false)
                            {
                                MessageBox.Show("Password is wrong", "Wrong password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }
                    }

                    IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                    {
                        client.WriteString("isUserDisabled 1");
                    });
                    // The text says "will be" because the new state only shows up after the next
                    // SetSecured call.
                    ShowMsg("Protection will be disabled", 2000);
                }
                else
                {
                    IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                    {
                        client.WriteString("isUserDisabled 0");
                    });
                    ShowMsg("Protection will be enabled", 2000);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                MessageBox.Show("An error occured:" + ex.Message);
            }
        }

        private void smartCacheClearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                {
                    client.WriteString("truncatesmartcache");
                    
                    // The reply is compared without regard to case, so "True" counts as success;
                    // any other reply shows the failure message.
                    if (client.ReadString().ToLower() == ("true"))
                    {
                        ShowMsg("Smart Cache cleared", 2000);
                    }
                    else
                    {
                        ShowMsg("Smart Cache could not cleared", 2000);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                MessageBox.Show("An error occured:" + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the Enable and Disable items. The direction comes from the last config's
        /// IsUserDisabledSmartCache, not from which item was clicked.
        /// </summary>
        private void enableDisableSmartCache()
        {
            try
            {
                if (this.isUserDisabledSmartCache == true)
                {
                    IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                    {
                        client.WriteString("isUserDisabledSmartCache 0");
                    });
                    ShowMsg("SmartCache will be enabled", 2000);
                }
                else
                {
                    IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, (client) =>
                    {
                        client.WriteString("isUserDisabledSmartCache 1");
                    });
                    ShowMsg("SmartCache will be disabled", 2000);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                MessageBox.Show("An error occured:" + ex.Message);
            }
        }

        private void smartCacheEnableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.enableDisableSmartCache();
        }

        private void smartCacheDisableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.enableDisableSmartCache();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The disable/enable item starts disabled, and the notifications item
        /// starts hidden, until SetSecured updates them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayBar));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.smartcache = new System.Windows.Forms.ToolStripMenuItem();
            this.disableEnableNotifToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.smartCacheEnableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.smartCacheDisableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.smartCacheClearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableEnableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon.Text = "MineDex";
            this.notifyIcon.Visible = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.disableEnableNotifToolStripMenuItem,
            this.smartcache,
            this.disableEnableToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(161, 70);
            // 
            // smartcache
            // 
            this.smartcache.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.smartCacheEnableToolStripMenuItem,
            this.smartCacheDisableToolStripMenuItem,
            this.smartCacheClearToolStripMenuItem});
            this.smartcache.Name = "smartcache";
            this.smartcache.Size = new System.Drawing.Size(160, 22);
            this.smartcache.Text = "Smart Cache";
            // 
            // smartCacheEnableToolStripMenuItem
            // 
            this.smartCacheEnableToolStripMenuItem.Name = "smartCacheEnableToolStripMenuItem";
            this.smartCacheEnableToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.smartCacheEnableToolStripMenuItem.Text = "Enable";
            this.smartCacheEnableToolStripMenuItem.Click += new System.EventHandler(this.smartCacheEnableToolStripMenuItem_Click);
            // 
            // smartCacheDisableToolStripMenuItem
            // 
            this.smartCacheDisableToolStripMenuItem.Name = "smartCacheDisableToolStripMenuItem";
            this.smartCacheDisableToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.smartCacheDisableToolStripMenuItem.Text = "Disable";
            this.smartCacheDisableToolStripMenuItem.Click += new System.EventHandler(this.smartCacheDisableToolStripMenuItem_Click);
            // 
            // smartCacheClearToolStripMenuItem
            // 
            this.smartCacheClearToolStripMenuItem.Name = "smartCacheClearToolStripMenuItem";
            this.smartCacheClearToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.smartCacheClearToolStripMenuItem.Text = "Clear";
            this.smartCacheClearToolStripMenuItem.Click += new System.EventHandler(this.smartCacheClearToolStripMenuItem_Click);
            // 
            // disableEnableToolStripMenuItem
            // 
            this.disableEnableToolStripMenuItem.Enabled = false;
            this.disableEnableToolStripMenuItem.Name = "disableEnableToolStripMenuItem";
            this.disableEnableToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.disableEnableToolStripMenuItem.Text = "Disable";
            this.disableEnableToolStripMenuItem.Click += new System.EventHandler(this.disableEnableToolStripMenuItem_Click);
            // 
            // disableEnableNotifToolStripMenuItem
            // 
            this.disableEnableNotifToolStripMenuItem.Name = "disableEnableNotifToolStripMenuItem";
            this.disableEnableNotifToolStripMenuItem.Visible = false;
            this.disableEnableNotifToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.disableEnableNotifToolStripMenuItem.Text = "Turn On Notifications";
            this.disableEnableNotifToolStripMenuItem.Click += new System.EventHandler(this.disableEnableNotifToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // TrayBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TrayBar";
            this.ShowInTaskbar = false;
            this.Text = "TrayBar";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.FormTrayBar_Load);
            this.Resize += new System.EventHandler(this.FormTrayBar_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
