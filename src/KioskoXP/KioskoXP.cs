/*
 * Hosts a web page in a WinForms WebBrowser and exposes the form's public methods to that page's
 * script. Through them the page can change the window mode, read and write files under a data
 * folder beside the executable, print, and pass calls to Gateway.Pax. The constructor builds the
 * browser, registers the form for scripting, records the executable folder, then loads the page
 * and applies the window mode. A right-click menu offers window controls, reload and exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Melsalio;

namespace KioskoXP
{
    /// <summary>
    /// WebBrowser.ObjectForScripting accepts only COM-visible objects, so this attribute lets the
    /// constructor hand the form to the browser.
    /// </summary>
    [ComVisible(true)]
    public class KioskoXP : Form
    {
        private string app;
        private string root;
        /// <summary>
        /// Starts false, so the constructor's Fullscreen call opens a bordered, normal-sized
        /// window.
        /// </summary>
        private bool fullscreen;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser browser;

        public KioskoXP(string app)
        {
            // Must run first, because it creates the browser that the next lines configure.
            InitializeComponent();
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Opening += OnMenuPopup;
            browser.ObjectForScripting = this;
            browser.ContextMenuStrip = ContextMenuStrip;

            this.app = app;
            // Backslashes become slashes so the "/"-joined paths below use one separator style.
            root = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath).Replace('\\', '/');

            Gateway.Pax.root = root;

            Navigate();
            Fullscreen();
        }

        private void OnMenuPopup(object sender, CancelEventArgs e)
        {
            // Runs on each opening, so clearing first keeps the items from piling up.
            ContextMenuStrip.Items.Clear();
            ContextMenuStrip.Items.Add(new ToolStripMenuItem("Fullscreen", null, OnMenuClick, "fullscreen"));
            ContextMenuStrip.Items.Add(new ToolStripMenuItem("Minimize", null, OnMenuClick, "minimize"));
            ContextMenuStrip.Items.Add(new ToolStripMenuItem("Reload", null, OnMenuClick, "reload"));
            ContextMenuStrip.Items.Add(new ToolStripMenuItem("Exit", null, OnMenuClick, "exit"));
        }

        private void OnMenuClick(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            if (menu.Name.Equals("fullscreen"))
            {
                fullscreen = !fullscreen;
                Fullscreen();
            }
            else if (menu.Name.Equals("minimize"))
            {
                this.WindowState = FormWindowState.Minimized;
            }
            else if (menu.Name.Equals("reload"))
            {
                browser.Refresh(WebBrowserRefreshOption.Completely);
            }
            else if (menu.Name.Equals("exit"))
            {
                System.Windows.Forms.Application.Exit();
            }

        }

        /// <summary>
        /// True gives a borderless, topmost, maximized window; false gives a fixed-border normal
        /// window.
        /// </summary>
        private void Fullscreen()
        {
            TopMost = fullscreen;
            FormBorderStyle = fullscreen ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
            WindowState = fullscreen ? FormWindowState.Maximized : FormWindowState.Normal;
        }

        /// <summary>
        /// Application.Exit from the menu also raises this event, so exiting goes through the same
        /// prompt and No cancels it.
        /// </summary>
        void OnFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            DialogResult result = MessageBox.Show("Are you sure you want to Exit?", "Confirm Exit", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.No)
                e.Cancel = true;
        }

        
        private void Navigate()
        {
            // If building the Uri or navigating throws, the message goes to the console and the
            // browser stays hidden.
            browser.Visible = false;
            string url = "https://kiosk.example/1.8/";
            url += app + ".html";

            Console.WriteLine(url);
            try
            {
                browser.Url = new Uri(url);
                browser.Refresh(WebBrowserRefreshOption.Completely);
                browser.Visible = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void melsalio_shell_screen(string screen)
        {
            // Any value but "fullscreen" clears the flag and restores the border; "minimized"
            // first leaves fullscreen, then minimizes, and an unknown value leaves a normal
            // bordered window.
            fullscreen = screen.Equals("fullscreen");
            Fullscreen();
            if (screen.Equals("normal")) this.WindowState = FormWindowState.Normal;
            if (screen.Equals("minimized")) this.WindowState = FormWindowState.Minimized;
            if (screen.Equals("maximized")) this.WindowState = FormWindowState.Maximized;
        }

        public bool melsalio_filer_write(string file, string text)
        {
            string data = root + "/data";
            // The folder is created only on writes; reads go straight to Filer.Read.
            if (!Directory.Exists(data))
            {
                Directory.CreateDirectory(data);
            }
            string path = data + "/" + file;
            if (!IsInside(data, path))
            {
                return false;
            }
            return Filer.Write(path, text);
        }

        public string melsalio_filer_read(string file)
        {
            string data = root + "/data";
            string path = data + "/" + file;
            if (!IsInside(data, path))
            {
                return null;
            }
            return Filer.Read(path);
        }

        /// <summary>
        /// Resolves both paths and compares prefixes. With root "C:/app", file "../x.txt" resolves
        /// to "C:\app\x.txt", which lacks the prefix "C:\app\data\" and fails. The added separator
        /// keeps a sibling like "C:\app\database" from matching. Any exception while resolving
        /// counts as outside.
        /// </summary>
        private static bool IsInside(string baseDir, string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                string prefix = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string melsalio_print_list()
        {
            return Printer.List();
        }

        public bool melsalio_print(string printer, string type, string text)
        {
            // Only the exact value "reg" uses PrintDocument; every other type, empty included,
            // goes through PrintRaw.
            if (type.Equals("reg"))
            {
                return Printer.PrintDocument("Pelnotro KioskoXP", printer, text);
            }
            else
            {
                return Printer.PrintRaw("Pelnotro KioskoXP", printer, text);
            }
        }

        public string kiosko_muid()
        {
            return "NOTUSED";
        }

        public string gw_pax(string op, string args)
        {
            return Gateway.Pax.Send(op, args);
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
        /// Docks the browser to fill the form, disables its own context menu so the form's strip
        /// shows instead, and hooks the closing prompt.
        /// </summary>
        private void InitializeComponent()
        {
            this.browser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // browser
            // 
            this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browser.IsWebBrowserContextMenuEnabled = false;
            this.browser.Location = new System.Drawing.Point(0, 0);
            this.browser.MinimumSize = new System.Drawing.Size(20, 20);
            this.browser.Name = "browser";
            this.browser.Size = new System.Drawing.Size(800, 450);
            this.browser.TabIndex = 0;
            // 
            // KioskoXP
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.browser);
            this.Name = "KioskoXP";
            this.ShowIcon = false;
            this.Text = "KioskoXP";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.ResumeLayout(false);
        }

    }
}
