/*
 * Drives ElanHIDDevice and RegistryMonitor directly. The first test feeds scripted finger reports
 * through the ElanTouch library and checks the user32 and kernel32 calls echoed to stderr. The
 * second counts RegChanged raises against real registry writes.
 */
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PrideNo;
using Xunit;
using static PrideNo.Tests.TestSupport;

namespace PrideNo.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void Touches_BecomeTapDoubleTapAndLongClickAtTheMappedPoint()
        {
            // The expected points follow from a 4096-step range mapped onto 1000×500 at (200,
            // 100): (2048, 2048) gives (200 + 500, 100 + 250).
            SetDevices(DEVICE_0732 +
                "report 100 down 2048 2048\nreport 100 up 2048 2048\n" +    // tap at (700, 350)
                "report 150 down 3072 1024\nreport 100 up 3072 1024\n" +    // second tap, clicked at the first one's point
                "report 600 down 1024 3072\nreport 900 up 1024 3072\n");    // hold at (450, 475)
            using (StderrCapture stderr = new StderrCapture())
            {
                Assert.Equal(ElanTouch.TP_SUCCESS, ElanTouch.Connect(0x04F3, 0, false));
                ElanHIDDevice device = new ElanHIDDevice(0);
                device.SetScreenResolution(1000, 500, 200, 100);
                // The expected output depends on both timings: the second tap must count as one,
                // and the hold must become a right click.
                device.DBClickMaxInterval = 400;
                device.LongClickMinInterval = 600;
                device.BeepSound = 1;
                device.StartSimulateMouse();
                // The last report read ends the script, and the sleep lets the reader act on it
                // before the reader is stopped.
                Assert.True(stderr.WaitFor("report up 1024 3072", 5000), stderr.Text);
                Thread.Sleep(100);
                device.StopSimulateMouse();
                ElanTouch.Disconnect();

                string[] lines = stderr.Text.Split('\n');
                // Each touch-down first moves the cursor. The taps then click, the second one at
                // the first tap's point. The hold right-clicks at its own point while the finger
                // is still down, and its release adds nothing.
                Assert.Equal(new[] {
                    "SetCursorPos 700 350",
                    "SetCursorPos 700 350", "mouse_event LEFTDOWN", "mouse_event LEFTUP",
                    "SetCursorPos 950 225",
                    "SetCursorPos 700 350", "mouse_event LEFTDOWN", "mouse_event LEFTUP",
                    "SetCursorPos 450 475",
                    "SetCursorPos 450 475", "mouse_event RIGHTDOWN", "mouse_event RIGHTUP" },
                    lines.Where(l => l.StartsWith("user32: ")).Select(l => l.Substring(8)));
                // With BeepSound 1, each of the three touch-downs beeps.
                Assert.Equal(3, lines.Count(l => l.StartsWith("kernel32: Beep")));
            }
        }

        [Fact]
        public void RegistryMonitor_RaisesOncePerChange_AndNotAfterStop()
        {
            const string SUB_KEY = @"Software\ELAN\IPC";
            RegistryKey key = Registry.CurrentUser.CreateSubKey(SUB_KEY);
            int nChanges = 0;
            RegistryMonitor monitor = new RegistryMonitor(RegistryHive.CurrentUser, SUB_KEY);
            // The event arrives on the monitor thread, so the count is raised atomically.
            monitor.RegChanged += delegate { Interlocked.Increment(ref nChanges); };
            monitor.Start();
            key.SetValue("Change", 1);
            key.Flush();
            Assert.True(Pump(3000, () => nChanges == 1));
            // Leaves time for any extra notification of the one write, which would make the count
            // 2.
            Thread.Sleep(1000);
            monitor.Stop();
            // After Stop the key is closed, so this write must raise nothing.
            key.SetValue("Change", 2);
            key.Flush();
            Thread.Sleep(1000);
            key.Close();
            Assert.Equal(1, nChanges);
        }
    }
}
