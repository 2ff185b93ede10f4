/*
 * Hosts a web login page in a fixed-size window and lets that page drive the launcher. Startup
 * reads the local settings and then the downloaded remote settings, which give the window its size
 * and title; a failure in either step shows an error and exits. Once loaded, the browser shows the
 * login URL with this form exposed to page script. Navigations to the xlauncher scheme are
 * intercepted to run pings or, on finishing, to write the server address and port into the game
 * config and start the game executable.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Text;

namespace com.jalvetix.LauncherExecuter
{
    /// <summary>
    /// ComVisible is required because the form itself is set as the browser's ObjectForScripting,
    /// which makes its public methods callable from page script.
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [ComVisible(true)]
    public class MainForm : Form
    {
        // Value
        private string ExecPath;
        private Config config;
        private RemoteConfig remoteConfig;

        /// <summary>
        /// Set only by readGameString from the page's getGameString result, and it keeps its last
        /// value if that call fails.
        /// </summary>
        private string gameString;

        // Const
        private const String quote = "\"";

        // Controls
        private WebBrowser contentBrowser;
        private IContainer components;

        /// <summary>
        /// The WebBrowser control wraps an ActiveX control, which needs a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        // Main form
        public MainForm()
        {
            // Controls Initialize
            this.InitializeComponent();

            // Find current path
            this.ExecPath = Application.StartupPath;

            try
            {
                this.config = new Config(this.ExecPath);
            }
            catch (Exception e)
            {
                // config did not build, so its err_msg text cannot be used and the constant text
                // is shown instead.
                MessageBox.Show(Config.ERROR2);

                // Exit Application
                Environment.Exit(1);
                
            }

            try
            {
                // Needs the IniUrl from config, so it runs after the first block. A download,
                // parse or path error here lands in the catch below.
                this.remoteConfig = new RemoteConfig(this.ExecPath, this.config.IniUrl);

                // Initialize form
                this.ControlBox = this.remoteConfig.MenuBar;
                this.Text = this.remoteConfig.Title;
                this.Width = this.remoteConfig.Width;
                this.Height = this.remoteConfig.Height;

                // A fixed border with no maximize box keeps the window at the size given by the
                // remote settings.
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.CenterToScreen();


            }
            catch (Exception e)
            {
                // This text may come from the err_msg3 key of the local INI.
                MessageBox.Show(this.config.ErrorMessage3);
                Environment.Exit(1);
            }
        }

        // Execute launcher
        public void ExecuteLauncher(Object args)
        {
                // The game string arrives here as the launch arguments, from WebBrowserNavigating
                // or from page script.
                String myArgs = (String) args;
                try
                {
                    // RemoteConfig has already checked that LauncherFileName lies inside the
                    // launcher folder. A missing file shows the err_msg4 message instead of
                    // starting anything.
                    if (this.remoteConfig.LauncherFileName != "" && File.Exists(remoteConfig.LauncherFileName))
                    {
                        Process.Start(remoteConfig.LauncherFileName, myArgs);
                    }
                    else
                    {
                        MessageBox.Show(this.config.ErrorMessage4);
                    }
                }
                catch (Exception e)
                {
                    // Unknown error
                    Environment.Exit(1);
                }

                // Closing the main form ends Application.Run, so the launcher quits after starting
                // the game or after the message is dismissed.
                Close();

        }


        /// <summary>
        /// Public so that page script can end the launcher with exit code 0.
        /// </summary>
        public void CloseButton()
        {
            Environment.Exit(0);
        }

        public void MinimizeBoxButton()
        {
            WindowState = FormWindowState.Minimized;
        }

        // Event handler
        void MainForm_Load(object sender, EventArgs e)
        {
            // ObjectForScripting is set to this form here, and WebBrowserNavigating later clears
            // or restores it according to the host of each http page.
            contentBrowser.Navigate(this.remoteConfig.LoginUrl);
            contentBrowser.AllowWebBrowserDrop = false;
            contentBrowser.AllowNavigation = true;
            contentBrowser.IsWebBrowserContextMenuEnabled= true;
            contentBrowser.WebBrowserShortcutsEnabled = true;
            contentBrowser.ScrollBarsEnabled = false;

            // Set object to javascript
            contentBrowser.ObjectForScripting = this;

            contentBrowser.Navigating+=new WebBrowserNavigatingEventHandler(WebBrowserNavigating);
        }

        // Event handler
        void contentBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Handles every navigation. An xlauncher URL is split on ':' into fields: index 2 is the
        /// action, and for getPing index 3 is the host and index 4 the numeric id. Other http(s)
        /// navigations only update script access and then go ahead.
        /// </summary>
        void WebBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            String scheme = null;
            String[] parameter = null;

            try
            {
                // If building the URL text throws, the empty catch leaves scheme null, so the
                // navigation is treated as ordinary.
                if (e.Url.ToString().ToLower().StartsWith("xlauncher"))
                {
                    scheme = "xlauncher";
                    parameter = e.Url.ToString().Split(':');
                }
            }
            catch {}

            // Only pages of the login site may call the launcher
            if (scheme == null && e.Url.Scheme.StartsWith("http"))
                contentBrowser.ObjectForScripting = e.Url.Host.Equals(new Uri(this.remoteConfig.LoginUrl).Host, StringComparison.OrdinalIgnoreCase) ? this : null;

            // for scheme
          if (scheme == null || scheme == "file")
                return;

            // Keeps the browser from trying to open the custom scheme itself.
            e.Cancel = true;

            // The ObjectForScripting check limits xlauncher actions to times when the latest http
            // page was on the login host. For example, after a page on another host the link is
            // still cancelled but does nothing.
            if (scheme.Equals("xlauncher") && parameter != null && parameter.Length >= 3 && contentBrowser.ObjectForScripting != null)
            {
                String action = parameter[2];

                if (action.Equals("getPing") && parameter.Length >= 5)
                {
                    int pingId = 0;
                    // If field 4 is not a number, TryParse leaves pingId at 0 and the ping still
                    // runs.
                    Int32.TryParse(parameter[4], out pingId);
                    sendPing(pingId, parameter[3]);
                
                }else if (action.Equals("finishWeb"))
                {
                    // Nothing is written or launched unless the page returned a game string.
                    readGameString();
                    if (gameString != null) {
                        setConfigFile(getServerAddress(), getServerPort());
                        ExecuteLauncher(gameString);
                    }
                }
         
            }
        }

        /// <summary>
        /// Sends one ICMP echo with a fixed ASCII payload and a 120 ms timeout. Only on success
        /// does it pass the id and the round-trip milliseconds to the page's setPingInfo function;
        /// failures and timeouts send nothing back.
        /// </summary>
        private void sendPing(int id, String host)
        {
            try
            {
                Ping sender = new Ping();
                PingOptions options = new PingOptions();

                // Use the default Ttl value which is 128,
                // but change the fragmentation behavior.
                options.DontFragment = true;

                string data = "pingtest_from_xlauncher";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;
               
                PingReply reply = sender.Send(host, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    this.contentBrowser.Document.InvokeScript("setPingInfo", new Object[]{ id, reply.RoundtripTime});
                }
            }
            catch(Exception e)
            {
            }
        }

        private void readGameString()
        {
            try
            {
                this.gameString = (String) this.contentBrowser.Document.InvokeScript("getGameString");
            } catch {}
        }
        /// <summary>
        /// Splits the game string on '&amp;' and Base64-decodes whatever follows the first three
        /// characters of the piece starting with H1, for example the text after "H1=". If several
        /// pieces start with H1 the last one wins, and if none does the result is null.
        /// </summary>
        private String getServerAddress()
        {
            String[] addressports = this.gameString.Split('&');

            String serverAddress = null;

            foreach (String addressport in addressports)
            {
                if (addressport.StartsWith("H1")) { serverAddress = Base64Decoding(addressport.Substring(3)); }
            }

            return serverAddress;
        }

        /// <summary>
        /// Same scan as getServerAddress, but for the piece starting with H2.
        /// </summary>
        private String getServerPort()
        {
            String[] addressports = this.gameString.Split('&');

            String serverPort = null;

            foreach (String addressport in addressports)
            {
                if (addressport.StartsWith("H2")) { serverPort = Base64Decoding(addressport.Substring(3)); }
            }

            return serverPort;
        }

        /// <summary>
        /// Rewrites the game config in place, using the base file if it exists and otherwise the
        /// safe-mode file. Lines starting with channelserverip or channelserverport are replaced
        /// with the given values, and all other lines are kept in order. If neither file exists,
        /// the read fails and the catch leaves everything untouched.
        /// </summary>
        private void setConfigFile(String address, String port)
        {
            List<string> lines= new List<string>();
            String configFile = this.remoteConfig.baseConfigFileName;

            try{

                if (remoteConfig.baseConfigFileName != null && File.Exists(remoteConfig.baseConfigFileName))
                {
                    configFile = remoteConfig.baseConfigFileName;
                }
                else if (remoteConfig.safeConfigFileName != null && File.Exists(remoteConfig.safeConfigFileName))
                {
                    configFile = remoteConfig.safeConfigFileName;
                }
                // The whole file is read into memory before the writer opens it, because
                // StreamWriter truncates the same path.
                using (StreamReader reader = new StreamReader(configFile))
                {
                    while (!reader.EndOfStream)
                    {
                        lines.Add(reader.ReadLine());
                    }
                }
                for (int i = 0; i < lines.Count; i ++ )
                {
                    if (lines[i].StartsWith("channelserverip"))
                    {
                        lines[i] = "channelserverip = "+ address;
                    }
                    if (lines[i].StartsWith("channelserverport"))
                    {
                        lines[i] = "channelserverport = "+port;
                    }
                }
                using (StreamWriter writer = new StreamWriter(configFile))
                {
                    for (int i = 0; i < lines.Count; i ++)
                    {
                        writer.WriteLine(lines[i]);
                    }
                }
            }
            catch
            {
            }

        }

        // Lib function
        // Based64Encoding
        public static String Base64Encoding(String EncodingText, Encoding oEncoding = null)
        {
            // A null encoding means UTF-8.
            if (oEncoding == null)
            {
                oEncoding = Encoding.UTF8;
            }

            return Convert.ToBase64String(oEncoding.GetBytes(EncodingText));
        }

        // Based64Decoding
        public static String Base64Decoding(String DecodingText, Encoding oEncoding = null)
        {
            if (oEncoding == null)
            {
                oEncoding = Encoding.UTF8;
            }

            // Throws FormatException if the text is not valid Base64.
            byte[] buffer = Convert.FromBase64String(DecodingText);
            return oEncoding.GetString(buffer);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.contentBrowser = new WebBrowser();

            this.SuspendLayout();
            // 
            // contentBrowser
            // 
            this.contentBrowser.AllowWebBrowserDrop = false;
            this.contentBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentBrowser.Location = new System.Drawing.Point(0, 0);
            this.contentBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.contentBrowser.Name = "contentBrowser";
            this.contentBrowser.Size = new System.Drawing.Size(284, 261);
            this.contentBrowser.TabIndex = 0;
            this.contentBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.contentBrowser_DocumentCompleted);
            //
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Controls.Add(this.contentBrowser);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }
    }
}
