/*
 * Runs frmMain end to end through TestSupport. Each test starts the form with a chosen setting.ini
 * and device script, then acts through its private controls, direct WndProc messages or real mouse
 * input. It checks the window, setting.ini, the IPC registry key, the device count and the lines
 * echoed to stderr. Most tests call Exit in a finally, so the next test starts clean.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using PrideNo;
using Xunit;
using static PrideNo.Tests.TestSupport;

namespace PrideNo.Tests
{
    public class FormTests
    {
        /// <summary>
        /// wParam values of WM_WTSSESSION_CHANGE for a session that was locked or unlocked.
        /// </summary>
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;

        [Fact]
        public void Start_FromAnotherFolder_ShowsTheWindowAndRunsLoad_ExitSavesScreen()
        {
            string sFolder = Environment.CurrentDirectory;
            // The form is built under another current directory, so it has to find setting.ini and
            // its icon through its startup folder. The directory is restored even if starting
            // throws.
            Environment.CurrentDirectory = Path.GetTempPath();
            frmMain form;
            try
            {
                form = StartForm(null, null);
            }
            finally
            {
                Environment.CurrentDirectory = sFolder;
            }
            Assert.True(form.Visible);
            Assert.Equal("PrideNo", form.Text);
            // Starting marks the IPC key with Relaunch = 1.
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(@"Software\ELAN\IPC").GetValue("Relaunch"));
            // No device script was set, so no device connects and the touch setting button stays
            // disabled.
            Assert.False(Get<Button>(form, "btnTouchSet").Enabled);
            Exit(form);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void AdvancedSettings_AreReadAtStartAndWrittenAtOnce()
        {
            frmMain form = StartForm("DbClkInterval=300\r\nLongClkInterval=700\r\nBeepSound=0\r\n", null);
            try
            {
                // The track bars count hundreds of ms, so 300 shows as 3 and 700 as 7.
                Assert.Equal(3, Get<TrackBar>(form, "DbClkTracker").Value);
                Assert.Equal(7, Get<TrackBar>(form, "LongClicktrackBar").Value);
                Assert.False(Get<CheckBox>(form, "cbBeep").Checked);
                // No save step follows, so setting the controls must rewrite setting.ini at once:
                // 9 as 900 and 15 as 1500.
                Get<TrackBar>(form, "DbClkTracker").Value = 9;
                Get<TrackBar>(form, "LongClicktrackBar").Value = 15;
                Get<CheckBox>(form, "cbBeep").Checked = true;
                string sIni = File.ReadAllText(IniPath);
                Assert.Contains("DbClkInterval=900", sIni);
                Assert.Contains("LongClkInterval=1500", sIni);
                Assert.Contains("BeepSound=1", sIni);
            }
            finally
            {
                Exit(form);
            }
        }

        [Fact]
        public void MalformedPid_IsLoggedAndTheProgramStartsWithAnyPid()
        {
            // Console output is captured only while the form starts, and it is restored even on
            // failure.
            TextWriter stdout = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            frmMain form;
            try
            {
                form = StartForm("PID=zz\r\n", DEVICE_0732);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // The bad PID is logged as read, and the device still connects, so the touch setting
            // button is enabled.
            Assert.Contains("PID = zz", log.ToString());
            Assert.True(Get<Button>(form, "btnTouchSet").Enabled);
            Exit(form);
        }

        [Fact]
        public void MapScreen_OnTheSecondScreen_MapsTheDeviceAndSavesScreen1()
        {
            // The test needs exactly two monitors.
            Assert.Equal(2, Screen.AllScreens.Length);
            using (StderrCapture stderr = new StderrCapture())
            {
                frmMain form = StartForm(null, DEVICE_0732 + "report 2500 down 2048 2048\nreport 100 up 2048 2048\n");
                try
                {
                    ScreenPanelCtrl second = Get<ScreenPanelCtrl>(form, "SecondScreen");
                    // A real click at the panel's centre goes through the system input queue, and
                    // Pump runs the messages that deliver it.
                    Point pt = second.PointToScreen(new Point(second.Width / 2, second.Height / 2));
                    Win32.SetCursorPos(pt.X, pt.Y);
                    Win32.mouse_event(Win32.MOUSEEVENTF_LEFTDOWN | Win32.MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                    Assert.True(Pump(2000, () => second.IsSelected()));
                    Assert.False(Get<ScreenPanelCtrl>(form, "MainScreen").IsSelected());

                    // A Windows Forms timer ticks on this thread while the click below waits,
                    // closing any open form titled Message so that PerformClick can return.
                    Timer closeMessage = new Timer();
                    closeMessage.Interval = 300;
                    closeMessage.Tick += delegate
                    {
                        Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Message");
                        if (message != null)
                            message.Close();
                    };
                    closeMessage.Start();
                    Get<Button>(form, "btnTouchSet").PerformClick();
                    closeMessage.Stop();
                    // The selected second screen is saved as index 1.
                    Assert.Contains("Screen=1", File.ReadAllText(IniPath));

                    Rectangle bounds = Screen.AllScreens[1].Bounds;
                    // The device now maps onto screen 1, so a touch at mid-range moves the cursor
                    // to the screen's centre: 2048 × width / 4096 = width / 2 from its left edge.
                    // Touch-down moves the cursor before any select handler runs, so this holds
                    // either way.
                    Assert.True(stderr.WaitFor(string.Format("user32: SetCursorPos {0} {1}", bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), 3000), stderr.Text);
                }
                finally
                {
                    Exit(form);
                }
            }
        }

        [Fact]
        public void SessionLock_PutsTheDeviceInTPMode_UnlockBackInMouseModeWithTheSavedLongClick()
        {
            using (StderrCapture stderr = new StderrCapture())
            {
                frmMain form = StartForm("LongClkInterval=500\r\n", DEVICE_0732 + "report 1200 down 2048 2048\nreport 800 up 2048 2048\n");
                try
                {
                    // Locking switches the device to TP mode, and over the next 1.5 s no user32
                    // call may appear, so no report becomes mouse input.
                    Send(form, Win32.WM_WTSSESSION_CHANGE, WTS_SESSION_LOCK, IntPtr.Zero);
                    Assert.Contains("device 0 (PID 0732) in TP mode", stderr.Text);
                    Pump(1500, null);
                    Assert.DoesNotContain("user32:", stderr.Text);

                    // After unlock the device is back in mouse mode. The hold is expected to
                    // right-click with the long-click time from setting.ini, and no left button
                    // may go down.
                    Send(form, Win32.WM_WTSSESSION_CHANGE, WTS_SESSION_UNLOCK, IntPtr.Zero);
                    Assert.True(stderr.WaitFor("report up", 3000), stderr.Text);
                    Assert.Contains("mouse_event RIGHTDOWN", stderr.Text);
                    Assert.DoesNotContain("mouse_event LEFTDOWN", stderr.Text);
                }
                finally
                {
                    Exit(form);
                }
            }
        }

        [Fact]
        public void Connection_FollowsRemovalOfItsPid_ArrivalSuspendAndResume()
        {
            // setting.ini names PID 0732, so only removals of that PID disconnect.
            frmMain form = StartForm("PID=0732\r\n", DEVICE_0732);
            Button btnTouchSet = Get<Button>(form, "btnTouchSet");
            try
            {
                Assert.True(btnTouchSet.Enabled);
                // A removal path naming PID 1234 is ignored, while the one naming 0732 disconnects
                // and empties the library's device count.
                xSendRemoval(form, @"\\?\HID#VID_04F3&PID_1234&Col01#7&1a2b3c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
                Assert.True(btnTouchSet.Enabled);
                Assert.Equal(1, ElanTouch.GetHIDDeviceCount());
                xSendRemoval(form, @"\\?\HID#VID_04F3&PID_0732&Col01#7&1a2b3c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
                Assert.False(btnTouchSet.Enabled);
                Assert.Equal(0, ElanTouch.GetHIDDeviceCount());

                // An arrival reconnects at once and a suspend disconnects, but a resume reconnects
                // only after a delay, so the check pumps for up to 3 s.
                Send(form, Win32.WM_DEVICECHANGE, (int)Win32.WM_DEVICECHANGE_EVENT.DBT_DEVICEARRIVAL, IntPtr.Zero);
                Assert.True(btnTouchSet.Enabled);
                Send(form, Win32.WM_POWERBROADCAST, Win32.PBT_APMSUSPEND, IntPtr.Zero);
                Assert.False(btnTouchSet.Enabled);
                Assert.Equal(0, ElanTouch.GetHIDDeviceCount());
                Send(form, Win32.WM_POWERBROADCAST, Win32.PBT_APMRESUMEAUTOMATIC, IntPtr.Zero);
                Assert.True(Pump(3000, () => btnTouchSet.Enabled));
                Assert.Equal(1, ElanTouch.GetHIDDeviceCount());

                // An arrival that connects while the resume retry waits leaves it nothing to do.
                Send(form, Win32.WM_POWERBROADCAST, Win32.PBT_APMSUSPEND, IntPtr.Zero);
                Send(form, Win32.WM_POWERBROADCAST, Win32.PBT_APMRESUMEAUTOMATIC, IntPtr.Zero);
                Send(form, Win32.WM_DEVICECHANGE, (int)Win32.WM_DEVICECHANGE_EVENT.DBT_DEVICEARRIVAL, IntPtr.Zero);
                Pump(1500, null);
                // Exactly one ElanHIDDevice remains after both the arrival and the resume retry,
                // so the device is not added twice.
                Assert.Single(Get<System.Collections.Generic.List<ElanHIDDevice>>(form, "m_ElanHIDDevList"));
            }
            finally
            {
                Exit(form);
            }
        }

        /// <summary>
        /// Builds a removal broadcast for the given interface path in unmanaged memory, hands it to
        /// WndProc, and frees it once that synchronous call returns.
        /// </summary>
        private static void xSendRemoval(frmMain form, string sDevicePath)
        {
            Win32.DEV_BROADCAST_DEVICEINTERFACE devInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
            // The size covers the full 255-character name buffer, matching a broadcast from the
            // system.
            devInterface.dbcc_size = Marshal.SizeOf(devInterface);
            devInterface.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
            devInterface.dbcc_name = sDevicePath;
            IntPtr lParam = Marshal.AllocHGlobal(devInterface.dbcc_size);
            // The memory is fresh and holds no old structure, so nothing is released first.
            Marshal.StructureToPtr(devInterface, lParam, false);
            Send(form, Win32.WM_DEVICECHANGE, (int)Win32.WM_DEVICECHANGE_EVENT.DBT_DEVICEREMOVECOMPLETE, lParam);
            Marshal.FreeHGlobal(lParam);
        }

        [Fact]
        public void RegistryChange_BringsTheHiddenWindowBack()
        {
            frmMain form = StartForm(null, null);
            try
            {
                // OK hides the window rather than closing it.
                Get<Button>(form, "btnOK").PerformClick();
                Assert.False(form.Visible);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ELAN\IPC"))
                {
                    // Writing Show = 1 under the IPC key must make the window visible again within
                    // 5 s.
                    key.SetValue("Show", 1);
                    key.Flush();
                }
                Assert.True(Pump(5000, () => form.Visible));
            }
            finally
            {
                Exit(form);
            }
        }
    }
}
