/*
 * Runs a settings window that lives in the notification area. It connects to HID touch devices
 * through ElanTouch, wraps each one in an ElanHIDDevice and maps the first device's touch area
 * onto the first or second display. The constructor loads the screen choice, a hex PID, beep,
 * double-click and long-click values from setting.ini beside the executable, and the controls
 * write them back as they change. WndProc routes device arrival and removal, session lock and
 * unlock, and suspend and resume messages to handlers that reconnect, tear down, or switch devices
 * between mouse simulation and touch mode. These handlers and a resume worker thread share
 * m_bConnected and m_bLockScreen. Closing the window hides it to a tray icon, and a registry flag
 * under the current user decides at load whether the form starts hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using Microsoft.Win32;

namespace PrideNo
{
    /// <summary>
    /// A main form.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Current-user key holding the Relaunch DWORD. frmMain_Load reads and writes it, and
        /// m_RegMonitor watches it for changes.
        /// </summary>
        private const string REG_MONITOR_SUB_KEY = @"Software\ELAN\IPC";
        /// <summary>
        /// Seen in WndProc, this sets m_bCloseAP so that a logoff or shutdown is not cancelled by
        /// the hide-on-close handler.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;
        /// <summary>
        /// Compared with WParam in HandleWTSSessionEvent. Lock and console disconnect are handled
        /// alike, and so are unlock and console connect.
        /// </summary>
        private const int WTS_CONSOLE_CONNECT = 0x1;
        private const int WTS_CONSOLE_DISCONNECT = 0x2;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;
        private System.ComponentModel.IContainer components;

        #region Form Component
        private System.Windows.Forms.TabControl TabCtrl;
        private System.Windows.Forms.TabPage tabGeneralSettingPage;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnTouchSet;
        private ScreenPanelCtrl MainScreen;
        private ScreenPanelCtrl SecondScreen;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.TabPage tabAdvancedSettingPage;
        private System.Windows.Forms.GroupBox groupDoubleClickInterval;
        private System.Windows.Forms.TrackBar DbClkTracker;
        private System.Windows.Forms.TextBox tbDBClkTimeInterval;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupLongClick;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbDispLongClickInterval;
        private System.Windows.Forms.TrackBar LongClicktrackBar;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.CheckBox cbBeep;
        #endregion

        private frmSelectTouchDevice m_frmSelectTPDev;
        private NotifyIcon m_NotifyIcon;
        /// <summary>
        /// When true, frmMain_FormClosing lets the form really close. Only the Exit button and
        /// WM_QUERYENDSESSION set it.
        /// </summary>
        private bool m_bCloseAP;
        /// <summary>
        /// 0 selects the first screen and any other value the second. btnTouchSet_Click only ever
        /// stores 0 or 1.
        /// </summary>
        private int m_nScreenMap;
        /// <summary>
        /// Product ID passed to ElanTouch.Connect. It is read from the ini as hex digits.
        /// </summary>
        private int m_nPID;
        /// <summary>
        /// Any value above 0 means on. The checkbox writes 1 or 0.
        /// </summary>
        private int m_nBeepSound;
        /// <summary>
        /// Trackbar steps of 100 give a range of 100 to 1000, since the bar runs 1 to 10.
        /// </summary>
        private int m_nDBClkMaxInterval;    // (ms)
        /// <summary>
        /// The long-click bar runs 5 to 15, giving 500 to 1500.
        /// </summary>
        private int m_nLongClkInterval;   // (ms)
        /// <summary>
        /// Set only after xSetupTouchScreen succeeds. It makes arrival events be ignored and ends
        /// the ProcResume loop. The resume worker thread reads it.
        /// </summary>
        private bool m_bConnected;
        /// <summary>
        /// Tracks lock and console-disconnect state even while no device is connected, so
        /// xSetupTouchScreen can start new devices in touch mode instead of mouse simulation.
        /// </summary>
        private bool m_bLockScreen;
        private RegistryMonitor m_RegMonitor;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.TabCtrl = new System.Windows.Forms.TabControl();
            this.tabGeneralSettingPage = new System.Windows.Forms.TabPage();
            this.SecondScreen = new PrideNo.ScreenPanelCtrl();
            this.MainScreen = new PrideNo.ScreenPanelCtrl();
            this.btnTouchSet = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tabAdvancedSettingPage = new System.Windows.Forms.TabPage();
            this.cbBeep = new System.Windows.Forms.CheckBox();
            this.groupLongClick = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbDispLongClickInterval = new System.Windows.Forms.TextBox();
            this.LongClicktrackBar = new System.Windows.Forms.TrackBar();
            this.groupDoubleClickInterval = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbDBClkTimeInterval = new System.Windows.Forms.TextBox();
            this.DbClkTracker = new System.Windows.Forms.TrackBar();
            this.btnExit = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.TabCtrl.SuspendLayout();
            this.tabGeneralSettingPage.SuspendLayout();
            this.tabAdvancedSettingPage.SuspendLayout();
            this.groupLongClick.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LongClicktrackBar)).BeginInit();
            this.groupDoubleClickInterval.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DbClkTracker)).BeginInit();
            this.SuspendLayout();
            // 
            // TabCtrl
            // 
            this.TabCtrl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TabCtrl.Controls.Add(this.tabGeneralSettingPage);
            this.TabCtrl.Controls.Add(this.tabAdvancedSettingPage);
            this.TabCtrl.Location = new System.Drawing.Point(-1, -1);
            this.TabCtrl.Name = "TabCtrl";
            this.TabCtrl.SelectedIndex = 0;
            this.TabCtrl.Size = new System.Drawing.Size(294, 224);
            this.TabCtrl.TabIndex = 0;
            // 
            // tabGeneralSettingPage
            // 
            this.tabGeneralSettingPage.Controls.Add(this.SecondScreen);
            this.tabGeneralSettingPage.Controls.Add(this.MainScreen);
            this.tabGeneralSettingPage.Controls.Add(this.btnTouchSet);
            this.tabGeneralSettingPage.Controls.Add(this.label2);
            this.tabGeneralSettingPage.Controls.Add(this.label1);
            this.tabGeneralSettingPage.Location = new System.Drawing.Point(4, 22);
            this.tabGeneralSettingPage.Name = "tabGeneralSettingPage";
            this.tabGeneralSettingPage.Padding = new System.Windows.Forms.Padding(3);
            this.tabGeneralSettingPage.Size = new System.Drawing.Size(286, 198);
            this.tabGeneralSettingPage.TabIndex = 1;
            this.tabGeneralSettingPage.Text = "General Setting";
            this.tabGeneralSettingPage.UseVisualStyleBackColor = true;
            // 
            // SecondScreen
            // 
            this.SecondScreen.BackColor = System.Drawing.SystemColors.Control;
            this.SecondScreen.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SecondScreen.Location = new System.Drawing.Point(156, 22);
            this.SecondScreen.Margin = new System.Windows.Forms.Padding(0);
            this.SecondScreen.Name = "SecondScreen";
            this.SecondScreen.Size = new System.Drawing.Size(107, 86);
            this.SecondScreen.TabIndex = 7;
            this.SecondScreen.MouseClick += new System.Windows.Forms.MouseEventHandler(this.SecondScreen_MouseClick);
            // 
            // MainScreen
            // 
            this.MainScreen.BackColor = System.Drawing.SystemColors.Control;
            this.MainScreen.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.MainScreen.Location = new System.Drawing.Point(21, 22);
            this.MainScreen.Margin = new System.Windows.Forms.Padding(0);
            this.MainScreen.Name = "MainScreen";
            this.MainScreen.Size = new System.Drawing.Size(107, 86);
            this.MainScreen.TabIndex = 6;
            this.MainScreen.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MainScreen_MouseClick);
            // 
            // btnTouchSet
            // 
            this.btnTouchSet.Location = new System.Drawing.Point(24, 148);
            this.btnTouchSet.Name = "btnTouchSet";
            this.btnTouchSet.Size = new System.Drawing.Size(86, 30);
            this.btnTouchSet.TabIndex = 5;
            this.btnTouchSet.Text = "Map Screen";
            this.btnTouchSet.UseVisualStyleBackColor = true;
            this.btnTouchSet.Click += new System.EventHandler(this.btnTouchSet_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(178, 111);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(73, 12);
            this.label2.TabIndex = 4;
            this.label2.Text = "Second Screen";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(44, 111);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 12);
            this.label1.TabIndex = 3;
            this.label1.Text = "First Screen";
            // 
            // tabAdvancedSettingPage
            // 
            this.tabAdvancedSettingPage.BackColor = System.Drawing.Color.WhiteSmoke;
            this.tabAdvancedSettingPage.Controls.Add(this.cbBeep);
            this.tabAdvancedSettingPage.Controls.Add(this.groupLongClick);
            this.tabAdvancedSettingPage.Controls.Add(this.groupDoubleClickInterval);
            this.tabAdvancedSettingPage.Location = new System.Drawing.Point(4, 22);
            this.tabAdvancedSettingPage.Name = "tabAdvancedSettingPage";
            this.tabAdvancedSettingPage.Padding = new System.Windows.Forms.Padding(3);
            this.tabAdvancedSettingPage.Size = new System.Drawing.Size(286, 198);
            this.tabAdvancedSettingPage.TabIndex = 2;
            this.tabAdvancedSettingPage.Text = "Advanced Setting";
            // 
            // cbBeep
            // 
            this.cbBeep.AutoSize = true;
            this.cbBeep.Location = new System.Drawing.Point(10, 169);
            this.cbBeep.Name = "cbBeep";
            this.cbBeep.Size = new System.Drawing.Size(81, 16);
            this.cbBeep.TabIndex = 4;
            this.cbBeep.Text = "Beep Sound";
            this.cbBeep.UseVisualStyleBackColor = true;
            this.cbBeep.CheckedChanged += new System.EventHandler(this.cbBeep_CheckedChanged);
            // 
            // groupLongClick
            // 
            this.groupLongClick.Controls.Add(this.label4);
            this.groupLongClick.Controls.Add(this.tbDispLongClickInterval);
            this.groupLongClick.Controls.Add(this.LongClicktrackBar);
            this.groupLongClick.Location = new System.Drawing.Point(9, 86);
            this.groupLongClick.Name = "groupLongClick";
            this.groupLongClick.Size = new System.Drawing.Size(269, 72);
            this.groupLongClick.TabIndex = 3;
            this.groupLongClick.TabStop = false;
            this.groupLongClick.Text = "Long Click Interval";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(247, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(18, 12);
            this.label4.TabIndex = 2;
            this.label4.Text = "ms";
            // 
            // tbDispLongClickInterval
            // 
            this.tbDispLongClickInterval.Location = new System.Drawing.Point(210, 21);
            this.tbDispLongClickInterval.Name = "tbDispLongClickInterval";
            this.tbDispLongClickInterval.ReadOnly = true;
            this.tbDispLongClickInterval.Size = new System.Drawing.Size(34, 22);
            this.tbDispLongClickInterval.TabIndex = 1;
            // 
            // LongClicktrackBar
            // 
            this.LongClicktrackBar.LargeChange = 1;
            this.LongClicktrackBar.Location = new System.Drawing.Point(6, 21);
            this.LongClicktrackBar.Maximum = 15;
            this.LongClicktrackBar.Minimum = 5;
            this.LongClicktrackBar.Name = "LongClicktrackBar";
            this.LongClicktrackBar.Size = new System.Drawing.Size(198, 45);
            this.LongClicktrackBar.TabIndex = 0;
            this.LongClicktrackBar.Value = 5;
            this.LongClicktrackBar.ValueChanged += new System.EventHandler(this.LongClicktrackBar_ValueChanged);
            // 
            // groupDoubleClickInterval
            // 
            this.groupDoubleClickInterval.Controls.Add(this.label3);
            this.groupDoubleClickInterval.Controls.Add(this.tbDBClkTimeInterval);
            this.groupDoubleClickInterval.Controls.Add(this.DbClkTracker);
            this.groupDoubleClickInterval.Location = new System.Drawing.Point(9, 11);
            this.groupDoubleClickInterval.Name = "groupDoubleClickInterval";
            this.groupDoubleClickInterval.Size = new System.Drawing.Size(269, 72);
            this.groupDoubleClickInterval.TabIndex = 0;
            this.groupDoubleClickInterval.TabStop = false;
            this.groupDoubleClickInterval.Text = "Double Click Interval";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(247, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(18, 12);
            this.label3.TabIndex = 2;
            this.label3.Text = "ms";
            // 
            // tbDBClkTimeInterval
            // 
            this.tbDBClkTimeInterval.Location = new System.Drawing.Point(210, 21);
            this.tbDBClkTimeInterval.Name = "tbDBClkTimeInterval";
            this.tbDBClkTimeInterval.ReadOnly = true;
            this.tbDBClkTimeInterval.Size = new System.Drawing.Size(34, 22);
            this.tbDBClkTimeInterval.TabIndex = 1;
            // 
            // DbClkTracker
            // 
            this.DbClkTracker.LargeChange = 1;
            this.DbClkTracker.Location = new System.Drawing.Point(6, 21);
            this.DbClkTracker.Minimum = 1;
            this.DbClkTracker.Name = "DbClkTracker";
            this.DbClkTracker.Size = new System.Drawing.Size(198, 45);
            this.DbClkTracker.TabIndex = 0;
            this.DbClkTracker.Value = 1;
            this.DbClkTracker.ValueChanged += new System.EventHandler(this.DbClkTracker_ValueChanged);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(179, 225);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(86, 30);
            this.btnExit.TabIndex = 8;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(27, 225);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(86, 30);
            this.btnOK.TabIndex = 9;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(293, 260);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.TabCtrl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.Text = "PrideNo";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Resize += new System.EventHandler(this.frmMain_Resize);
            this.TabCtrl.ResumeLayout(false);
            this.tabGeneralSettingPage.ResumeLayout(false);
            this.tabGeneralSettingPage.PerformLayout();
            this.tabAdvancedSettingPage.ResumeLayout(false);
            this.tabAdvancedSettingPage.PerformLayout();
            this.groupLongClick.ResumeLayout(false);
            this.groupLongClick.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LongClicktrackBar)).EndInit();
            this.groupDoubleClickInterval.ResumeLayout(false);
            this.groupDoubleClickInterval.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.DbClkTracker)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
        /// <summary>
        /// Entry i wraps ElanTouch HID index i. Handlers loop to ElanTouch.GetHIDDeviceCount() and
        /// index this list, so it must be filled by xSetupTouchScreen and cleared only after
        /// ElanTouch.Disconnect.
        /// </summary>
        private List<ElanHIDDevice> m_ElanHIDDevList = new List<ElanHIDDevice>();
        private string m_sIniFilePath = string.Format("{0}\\setting.ini", Application.StartupPath); 
        /// <summary>
        /// Zero means USB notifications were not registered, and FormClosed checks for it before
        /// unregistering.
        /// </summary>
        private IntPtr m_HIDEventHandle = IntPtr.Zero;
        //Constructor
        public frmMain()
        {
            InitializeComponent();
            // Settings are read before the controls are set. Screen, beep and the intervals are
            // decimal, while PID is parsed as hex.
            GetParamValue(ref m_nScreenMap, "Setting", "Screen", "0", m_sIniFilePath);            
            GetParamValue(ref m_nPID, "Setting", "PID", "0", m_sIniFilePath, true);
            GetParamValue(ref m_nBeepSound, "Setting", "BeepSound", "1", m_sIniFilePath);
            GetParamValue(ref m_nDBClkMaxInterval, "Setting", "DbClkInterval", "200", m_sIniFilePath);
            GetParamValue(ref m_nLongClkInterval, "Setting", "LongClkInterval", "1000", m_sIniFilePath);
            // The stored value divided by 100 must fall in the bar's range. For example, 200 gives
            // 2. If the result differs from the designer value, ValueChanged fires, which rounds
            // the interval down to a multiple of 100 and writes it back to the ini: 250 becomes
            // 200.
            DbClkTracker.Value = m_nDBClkMaxInterval / 100;
            tbDBClkTimeInterval.Text = m_nDBClkMaxInterval.ToString();
            LongClicktrackBar.Value = m_nLongClkInterval / 100;
            tbDispLongClickInterval.Text = m_nLongClkInterval.ToString();
            // Checking the box raises CheckedChanged, which writes BeepSound=1 back to the ini.
            if (m_nBeepSound > 0)
                cbBeep.Checked = true;
            else
                cbBeep.Checked = false;
            // The icon starts hidden. Throughout the form, the tray icon is shown exactly when the
            // window is hidden.
            m_NotifyIcon = new NotifyIcon();
            // The icon is read from the executable folder, so that a start from another working
            // directory, such as auto-start at login, finds it too.
            m_NotifyIcon.Icon = new Icon(System.IO.Path.Combine(Application.StartupPath, "Elan.ico"));
            m_NotifyIcon.Text = "Contoso IPC Touch Tool";
            m_NotifyIcon.MouseClick += new MouseEventHandler(m_NotifyIcon_MouseClick);
            // Refreshes the screen panels and remaps the device whenever displays are added,
            // removed or resized.
            SystemEvents.DisplaySettingsChanged += new EventHandler(this.SystemEvents_DisplaySettingsChanged);
        }

        /// <summary>
        /// Get the paramter from ini file.
        /// </summary>
        protected static void
        GetParamValue(ref int nValue, string sGroupName, string sParamName, string sDefault, string sPath, bool bHex = false)
        {
            // On a parse failure nValue takes the default, and the error is written to the
            // console.
            string strValue = IniReadValue(sGroupName, sParamName, sPath, sDefault);
            try
            {
                if (bHex)
                {
                    // HexNumber accepts plain hex digits only, so a prefix such as 0x fails and
                    // falls to the default.
                    nValue = int.Parse(strValue, System.Globalization.NumberStyles.HexNumber);
                }
                else
                {
                    nValue = Convert.ToInt32(strValue);
                }
            }
            catch (System.Exception err)
            {
                string log = string.Format("[{0}] \n     {1} = {2}     //{3}", sGroupName, sParamName, strValue, err.Message);
                Console.WriteLine(log);
                // The default must itself parse in the same style, or the exception escapes this
                // handler.
                nValue = bHex ? int.Parse(sDefault, System.Globalization.NumberStyles.HexNumber) : Convert.ToInt32(sDefault);
            }   
        }

        protected static string IniReadValue(string Section, string Key, string sPath, string Default = "")
        {
            // The value is read into a 255-character buffer. A missing key yields Default.
            StringBuilder Ret = new StringBuilder(255);
            Win32.GetPrivateProfileString(Section, Key, Default, Ret, 255, sPath);
            return Ret.ToString();
        }

        /// <summary>
        /// Event handler of notify icon.
        /// </summary>
        private void m_NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Restores the window from the tray and hides the icon.
            this.Show();
            this.WindowState = FormWindowState.Normal;
            m_NotifyIcon.Visible = false;
        }

        /// <summary>
        /// Event handler
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // The second panel is active only with more than one screen. With one screen, the
            // first panel is selected whatever m_nScreenMap says. m_nScreenMap stays unchanged, so
            // reattaching a second display restores the saved choice.
            int nScreenCnt = Screen.AllScreens.Length;
            if (nScreenCnt == 1)
            {
                MainScreen.SetActive(true);
                SecondScreen.SetActive(false);
            }
            else
            {
                MainScreen.SetActive(true);
                SecondScreen.SetActive(true);
            }
            if ((m_nScreenMap == 0) || (nScreenCnt == 1))
            {
                MainScreen.SetSelected(true);
                SecondScreen.SetSelected(false);
            }
            else
            {
                MainScreen.SetSelected(false);
                SecondScreen.SetSelected(true);
            }
            xSetTPMap2Screen();
        }

        /// <summary>
        /// Get Removed Device
        /// </summary>
        private int xGetRemovedDevPID(IntPtr LParam)
        {
            // Only device-interface broadcasts are parsed. Any other type returns -1.
            Win32.DEV_BROADCAST_HDR bdHdr = (Win32.DEV_BROADCAST_HDR)Marshal.PtrToStructure(LParam, typeof(Win32.DEV_BROADCAST_HDR));
            if (bdHdr.dbch_DeviceType == Win32.DBT_DEVTYP_DEVICEINTERFACE)
            {
                Win32.DEV_BROADCAST_DEVICEINTERFACE DevInterface = (Win32.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(LParam, typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE));
                // The interface name is split on '&', and a segment containing PID_ gives the hex
                // after its underscore. For example, PID_00A1 becomes 161. The last match wins,
                // and a failed TryParse leaves 0. With no match the result is -1.
                string[] strPath = DevInterface.dbcc_name.Split('&');
                int nPID = -1;
                foreach (string item in strPath)
                {
                    if (item.ToUpper().Contains("PID_") == true)
                    {
                        string[] strPID = item.Split('_');
                        Int32.TryParse(strPID[1], System.Globalization.NumberStyles.HexNumber, null, out nPID);
                    }
                }                
                Console.WriteLine(string.Format("Removed Device PID:{0}, Current Device PID:{1}", nPID, ElanTouch.GetPID(0)));
                return nPID;
            }
            return -1;
        }

        /// <summary>
        /// Device change event.
        /// </summary>
        private void HandleDevChangeEvent(Message m)
        {
            int nDevCnt;
            // The arrival case blocks the UI thread for 500 ms before connecting. If setup fails,
            // m_bConnected stays false, so a later arrival retries.
            switch (m.WParam.ToInt32())
            {
                //Connected
                case (int)Win32.WM_DEVICECHANGE_EVENT.DBT_DEVICEARRIVAL:
                    if (m_bConnected == true)
                        break;
                    Thread.Sleep(500);
                    if (xSetupTouchScreen() == false)
                        break;
                    xEnableUI();
                    m_bConnected = true; 
                    break;
                //Disconnecte
                case (int)Win32.WM_DEVICECHANGE_EVENT.DBT_DEVICEREMOVECOMPLETE:
                    // Teardown runs only when the removed PID equals that of HID device 0.
                    // Simulation is stopped on every device before Disconnect, and the list is
                    // cleared afterwards because the loop indexes it by the library's count.
                    if (xGetRemovedDevPID(m.LParam) == ElanTouch.GetPID(0))
                    {
                        m_bConnected = false;
                        xDisableUI();
                        nDevCnt = ElanTouch.GetHIDDeviceCount();
                        for (int i = 0; i < nDevCnt; i++)
                        {
                            m_ElanHIDDevList[i].StopSimulateMouse();
                        }
                        Thread.Sleep(100);
                        ElanTouch.Disconnect();
                        m_ElanHIDDevList.Clear();
                        Console.WriteLine("Device Removed");
                    }
                    break;
                default:
                    break;
            }
        }

        private void HandleWTSSessionEvent(Message m)
        {
            Int32 wParam = m.WParam.ToInt32();
            Console.WriteLine("Param:0x{0:x}", wParam);            
            // m_bLockScreen is updated before the connection check. On lock, each device stops
            // mouse simulation and is switched to touch mode. On unlock, simulation simply
            // restarts.
            if ((wParam == WTS_SESSION_LOCK) || (wParam == WTS_CONSOLE_DISCONNECT))
            {
                m_bLockScreen = true;
                Console.WriteLine("Switch to TP");
                if (m_bConnected == false)
                    return;

                for (int i = 0; i < ElanTouch.GetHIDDeviceCount(); i++)
                {
                    m_ElanHIDDevList[i].StopSimulateMouse();
                    m_ElanHIDDevList[i].SwitchToTP();
                }               
            }
            else if ((wParam == WTS_SESSION_UNLOCK) || (wParam == WTS_CONSOLE_CONNECT))
            {
                m_bLockScreen = false;
                Console.WriteLine("Switch to simulate mouse");
                if (m_bConnected == false)
                    return;

                for (int i = 0; i < ElanTouch.GetHIDDeviceCount(); i++)
                {
                    m_ElanHIDDevList[i].StartSimulateMouse();
                }              
            }
        }

        /// <summary>
        /// Handle the Suspend or Resume event.
        /// </summary>
        private void HandleBroadcastEvent(Message m)
        {
            int nDevCnt;
            switch (m.WParam.ToInt32())
            {
                // Resume is handed to a pool thread, so this message returns at once while
                // ProcResume polls.
                case Win32.PBT_APMRESUMEAUTOMATIC:
                    ThreadPool.QueueUserWorkItem(ProcResume);
                    Console.WriteLine("Resume");
                    break;
                case Win32.PBT_APMSUSPEND:
                    // Clearing m_bConnected first lets a later arrival or ProcResume reconnect.
                    // The teardown order matches device removal, with a 200 ms wait.
                    m_bConnected = false;
                    xDisableUI();
                    nDevCnt = ElanTouch.GetHIDDeviceCount();
                    for (int i = 0; i < nDevCnt; i++)
                    {
                        m_ElanHIDDevList[i].StopSimulateMouse();
                    }
                    Thread.Sleep(200);
                    ElanTouch.Disconnect();
                    m_ElanHIDDevList.Clear();
                    Console.WriteLine("Suspend");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// WndProc
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Every message is still passed to base.WndProc after it is handled.
            if (m.Msg == Win32.WM_DEVICECHANGE)
            {
                HandleDevChangeEvent(m);
            }
            else if (m.Msg == Win32.WM_WTSSESSION_CHANGE)
            {
                HandleWTSSessionEvent(m);
            }
            else if (m.Msg == Win32.WM_POWERBROADCAST)
            {
                HandleBroadcastEvent(m);
            }
            else if (m.Msg == WM_QUERYENDSESSION)
            {
                m_bCloseAP = true;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Processing Resume when received Windows resume event.
        /// </summary>
        protected void ProcResume(object objInfo)
        {
            MethodInvoker Invoker = null;
            // Runs on a pool thread. Every second it asks the UI thread, through Invoke, to try
            // xSetupTouchScreen again unless an arrival has connected meanwhile, and it stops once
            // m_bConnected is set or the form is gone. The delegate is built once and reused.
            while (m_bConnected != true)
            {
                Thread.Sleep(1000);
                // The check comes before Invoke, so the loop exits once the form is disposed.
                // Invoke waits for the delegate, so the loop condition sees its result.
                if (this.IsDisposed)
                    break;
                if (Invoker == null)
                {
                    Invoker = delegate
                    {
                        if (m_bConnected == false && xSetupTouchScreen())
                        {
                            xEnableUI();
                            m_bConnected = true;
                        }
                    };                    
                }
                this.Invoke(Invoker);
            }
            return;
        }

        #region Form Method
        protected override void OnHandleCreated(EventArgs e)
        {
            // Registration uses this.Handle, which exists only after the base call. That is why
            // device and session messages reach WndProc.
            base.OnHandleCreated(e);
            // register the class to receive USB device notifications
            m_HIDEventHandle = Win32.RegisterForUsbEvents(this.Handle, Win32.HIDGuid);
            bool bLockWTS = Win32.RegisterWTS(this.Handle);
            // Failure is only logged. Lock and unlock then never switch device modes.
            if (bLockWTS == false)
            {
                Console.WriteLine("[Error] Register WTS Fail...");
            }
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The first connection attempt. If it fails, the UI stays disabled until an arrival or
            // resume connects.
            if (xSetupTouchScreen())
            {
                m_bConnected = true;
            }
            else
            {
                xDisableUI();
            }

            // On the first run the key is created with Relaunch 0 and the window stays visible. If
            // the value is above 0, the window is hidden to the tray.
            RegistryKey regRelaunch = Registry.CurrentUser.OpenSubKey(REG_MONITOR_SUB_KEY, true);
            int nRelaunch = 0;
            if (regRelaunch == null)
            {
                Registry.CurrentUser.CreateSubKey(REG_MONITOR_SUB_KEY).Close();
                regRelaunch = Registry.CurrentUser.OpenSubKey(REG_MONITOR_SUB_KEY, true);
                regRelaunch.SetValue("Relaunch", 0);
            }
            else
            {
                // Requires the existing key to hold a Relaunch DWORD, because the unboxing cast
                // needs it.
                nRelaunch = (Int32)regRelaunch.GetValue("Relaunch");
            }            
            if (nRelaunch > 0)
            {
                // The hide is deferred through a pool thread and Invoke, so it runs after Load has
                // returned.
                ThreadPool.QueueUserWorkItem(xHideWindow, null);
            }
            if (regRelaunch != null)
            {
                // This write happens before the monitor starts, so it does not trigger
                // OnRegChanged.
                regRelaunch.SetValue("Relaunch", 1);
                regRelaunch.Close();
            }

            m_RegMonitor = new RegistryMonitor(RegistryHive.CurrentUser, REG_MONITOR_SUB_KEY);
            m_RegMonitor.RegChanged += new EventHandler(this.OnRegChanged);
            m_RegMonitor.Start();
        }

        /// <summary>
        /// Alternates hiding to the tray and restoring every 2 seconds, without end. bHide is
        /// flipped inside the delegates on the UI thread, and Invoke waits for each one, so the
        /// next pass sees the new value.
        /// </summary>
        private void PreasureTest(object info)
        {
            MethodInvoker InvokeHide = null;
            MethodInvoker InvokeShow = null;

            bool bHide = false;
            while (true)
            {
                if (bHide == false)
                {
                    if (InvokeHide == null)
                    {
                        InvokeHide = delegate
                        {
                            bHide = true;
                            this.Hide();
                            m_NotifyIcon.Visible = true;
                        };
                    }
                    this.Invoke(InvokeHide);
                }
                else
                {
                    if (InvokeShow == null)
                    {
                        InvokeShow = delegate
                        {
                            bHide = false;
                            this.Show();
                            this.WindowState = FormWindowState.Normal;
                            m_NotifyIcon.Visible = false;
                        };
                    }
                    this.Invoke(InvokeShow);
                }
                Thread.Sleep(2000);
            }
        }

        private void OnRegChanged(object obj, EventArgs evt)
        {
            // The window is restored only when it sits in the tray. Relaunch is then set to 1
            // again.
            if (m_NotifyIcon.Visible == true)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    m_NotifyIcon.Visible = false;
                });
            }
            RegistryKey regRelaunch = Registry.CurrentUser.OpenSubKey(REG_MONITOR_SUB_KEY, true);
            if (regRelaunch != null)
            {
                regRelaunch.SetValue("Relaunch", 1);
                regRelaunch.Close();
            }            
        }

        /// <summary>
        /// Hide Window.
        /// </summary>
        private void xHideWindow(object objInfo)
        {
            // Waits 100 ms on the pool thread, then hides on the UI thread and shows the tray
            // icon.
            Thread.Sleep(100);
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate()
            {
                this.Hide();
                m_NotifyIcon.Visible = true;
            });
        }

        /// <summary>
        /// Setup touch screen.
        /// </summary>
        private bool xSetupTouchScreen()
        {            
            System.Console.WriteLine("Connect to Contoso Device");
            
            // Disconnecting first means each attempt starts from a closed connection. A failed
            // Connect returns false and adds nothing to the list.
            ElanTouch.Disconnect();
            if (ElanTouch.Connect(0x04F3, m_nPID, false) != ElanTouch.TP_SUCCESS)
            {
                return false;
            }
            
            int nHIDDevCnt = ElanTouch.GetHIDDeviceCount();
            for (int nHIDIdx = 0; nHIDIdx < nHIDDevCnt; nHIDIdx++)
            {
                // Each device gets the current intervals and beep setting and the full primary
                // bounds at origin 0,0. It then starts in the mode m_bLockScreen calls for.
                ElanHIDDevice mElanHIDDev = new ElanHIDDevice(nHIDIdx);
                Rectangle rScreenBounds = Screen.PrimaryScreen.Bounds;
                mElanHIDDev.DBClickMaxInterval = m_nDBClkMaxInterval;
                mElanHIDDev.LongClickMinInterval = m_nLongClkInterval;
                mElanHIDDev.BeepSound = m_nBeepSound;
                mElanHIDDev.SetScreenResolution(rScreenBounds.Width, rScreenBounds.Height, 0, 0);
                if (m_bLockScreen == false)
                    mElanHIDDev.StartSimulateMouse();
                else
                    mElanHIDDev.SwitchToTP();
                m_ElanHIDDevList.Add(mElanHIDDev);
            }
            int nScreenCnt = Screen.AllScreens.Length;
            if (nScreenCnt == 1)
            {
                MainScreen.SetActive(true);
                SecondScreen.SetActive(false);
            }
            else
            {
                MainScreen.SetActive(true);
                SecondScreen.SetActive(true);
            }
            // Only the chosen panel is selected here. The other is expected to be unselected
            // already, as xDisableUI leaves it.
            if ((m_nScreenMap == 0) || (nScreenCnt == 1))
            {
                MainScreen.SetSelected(true);
            }
            else
            {
                SecondScreen.SetSelected(true);
            }
            // Overrides device 0's primary-screen mapping with the selected screen. Other devices
            // keep the primary bounds.
            xSetTPMap2Screen();
            return true;
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Teardown follows the removal order: stop simulation, wait, disconnect. It then stops
            // the registry monitor and unregisters both notifications.
            int nDevCnt = ElanTouch.GetHIDDeviceCount();
            for (int i = 0; i < nDevCnt; i++)
            {
                m_ElanHIDDevList[i].StopSimulateMouse();
            }            
            Thread.Sleep(100);
            ElanTouch.Disconnect();

            m_RegMonitor.Stop();

            if (m_HIDEventHandle != IntPtr.Zero)
            {
                Win32.UnregisterForUsbEvents(m_HIDEventHandle);
            }
            Win32.UnregisterWTS(this.Handle);
        }

        #region UI Event Handler
        private void btnTouchSet_Click(object sender, EventArgs e)
        {
            // Applies the mapping first, then stores 0 if the first panel is selected and 1
            // otherwise, and persists that value.
            xSetTPMap2Screen();
            if (MainScreen.IsSelected() == true)
                m_nScreenMap = 0;
            else
                m_nScreenMap = 1;
            Win32.WritePrivateProfileString("Setting", "Screen", string.Format("{0}", m_nScreenMap), m_sIniFilePath);

            //Show Message
            string szText = "";
            if (m_nScreenMap == 0)
                szText = "Map to first screen success";
            else
                szText = "Map to second screen success";
            MessageBox.Show(szText, "Message", MessageBoxButtons.OK);
        }

        /// <summary>
        /// Setup touch screen mapping.
        /// </summary>
        private void xSetTPMap2Screen()
        {
            // With no devices nothing is mapped. Only device 0 is mapped to the selected screen's
            // size and top-left corner. For example, a 1280x1024 second screen at X=1920 gives
            // (1280, 1024, 1920, 0).
            if (m_ElanHIDDevList.Count <= 0)
                return;
            if (MainScreen.IsSelected() == true)
            {
                Screen[] screens = Screen.AllScreens;
                Point firstScreenLocation = screens[0].Bounds.Location;
                m_ElanHIDDevList[0].SetScreenResolution(screens[0].Bounds.Width, screens[0].Bounds.Height, firstScreenLocation.X, firstScreenLocation.Y);
            }
            else if (SecondScreen.IsSelected() == true)
            {
                Screen[] screens = Screen.AllScreens;
                Point SecondScreenLocation = screens[1].Bounds.Location;
                m_ElanHIDDevList[0].SetScreenResolution(screens[1].Bounds.Width, screens[1].Bounds.Height, SecondScreenLocation.X, SecondScreenLocation.Y);
            }
        }

        /// <summary>
        /// Click the screen and set this screen mapping to touch screen.
        /// </summary>
        private void MainScreen_MouseClick(object sender, MouseEventArgs e)
        {
            // Only changes the selection. Nothing reaches the device until Map Screen is pressed.
            SecondScreen.SetSelected(false);
            MainScreen.SetSelected(true);
        }

        /// <summary>
        /// Click the second screen and set this screen mapping to touch screen.
        /// </summary>
        private void SecondScreen_MouseClick(object sender, MouseEventArgs e)
        {
            MainScreen.SetSelected(false);
            SecondScreen.SetSelected(true);
        }

        /// <summary>
        /// Set the touch screen device mapped screen.
        /// </summary>
        private void SelectScreenEvent(object Sender, EventArgs args)
        {
            // Detaches from every device first, so only the first report is handled. It then maps
            // the sender to the bounds of m_frmSelectTPDev and closes that form on the UI thread.
            int nDevCount = m_ElanHIDDevList.Count;
            for (int i = 0; i < nDevCount; i++)
            {
                m_ElanHIDDevList[i].SetScreenEvent -= new System.EventHandler(this.SelectScreenEvent);
            }
            ElanHIDDevice DevDiscoverd = (ElanHIDDevice)Sender;
            if (DevDiscoverd == null)
                return;
            Point RefLocation = m_frmSelectTPDev.Location;
            DevDiscoverd.SetScreenResolution(m_frmSelectTPDev.Width, m_frmSelectTPDev.Height, RefLocation.X, RefLocation.Y);
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate() { m_frmSelectTPDev.Close(); });
        }

        private void frmMain_Resize(object sender, EventArgs e)
        {
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Unless m_bCloseAP is set, closing is cancelled and the window hides to the tray, so
            // the title-bar close keeps the program running.
            if (m_bCloseAP)
                return;
            e.Cancel = true;
            this.Hide();
            m_NotifyIcon.Visible = true;
        }
        
        /// <summary>
        /// Disable all controls on tab page.
        /// </summary>
        private void xDisableUI()
        {
            // Disables and unselects both panels and the Map Screen button.
            btnTouchSet.Enabled = false;
            MainScreen.Enabled = false;
            MainScreen.SetSelected(false);
            SecondScreen.Enabled = false;
            SecondScreen.SetSelected(false);
        }

        /// <summary>
        /// Enable the map screen button.
        /// </summary>
        private void xEnableUI()
        {
            // Re-enables only the button and leaves the panels' state untouched.
            btnTouchSet.Enabled = true;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Settings are already saved as they change, so OK only hides the window to the tray.
            this.Hide();
            m_NotifyIcon.Visible = true;
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // The flag must be set before Close so that frmMain_FormClosing allows it. FormClosed
            // then tears the devices down.
            m_bCloseAP = true;
            Win32.WritePrivateProfileString("Setting", "Screen", m_nScreenMap.ToString(), m_sIniFilePath);
            this.Close();
        }
        
        private void DbClkTracker_ValueChanged(object sender, EventArgs e)
        {
            // Bar value times 100. For example, 3 gives 300 ms, which is saved and pushed to every
            // connected device.
            m_nDBClkMaxInterval = this.DbClkTracker.Value * 100;
            tbDBClkTimeInterval.Text = (this.DbClkTracker.Value * 100).ToString();
            Win32.WritePrivateProfileString("Setting", "DbClkInterval", m_nDBClkMaxInterval.ToString(), m_sIniFilePath);
            foreach (ElanHIDDevice item in m_ElanHIDDevList)
            {
                item.DBClickMaxInterval = m_nDBClkMaxInterval;
            }
        }

        private void LongClicktrackBar_ValueChanged(object sender, EventArgs e)
        {
            // Same scheme as the double-click bar. A value of 12 gives 1200 ms.
            m_nLongClkInterval = this.LongClicktrackBar.Value * 100;
            tbDispLongClickInterval.Text = (this.LongClicktrackBar.Value * 100).ToString();
            Win32.WritePrivateProfileString("Setting", "LongClkInterval", m_nLongClkInterval.ToString(), m_sIniFilePath);
            foreach (ElanHIDDevice item in m_ElanHIDDevList)
            {
                item.LongClickMinInterval = m_nLongClkInterval;
            }
        }

        private void cbBeep_CheckedChanged(object sender, EventArgs e)
        {
            // Stored as 1 or 0, saved, and applied to every connected device.
            if (cbBeep.Checked)
                 m_nBeepSound = 1;
            else
                m_nBeepSound = 0;
            Win32.WritePrivateProfileString("Setting", "BeepSound", m_nBeepSound.ToString(), m_sIniFilePath);
            foreach (ElanHIDDevice item in m_ElanHIDDevList)
            {
                item.BeepSound = m_nBeepSound;
            }
        }
        #endregion UI Event Handler
        #endregion Form Method
    }
}
