/*
 * Helpers that start and stop frmMain in a known state and let tests drive it without its own
 * message loop. StartForm resets setting.ini, the device script and the IPC registry key before
 * building the form. Pump runs queued messages on the test thread while polling a condition, and
 * Get and Send reach private fields and WndProc by reflection. StderrCapture points file
 * descriptor 2 at a temporary file so that native output can be read back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PrideNo;

namespace PrideNo.Tests
{
    /// <summary>
    /// Starts frmMain against the stand-ins: setting.ini beside the host, a device file for the
    /// ElanTouch stand-in, and no launch marker, so that the window shows.
    /// </summary>
    public static class TestSupport
    {
        /// <summary>
        /// The tests expect this device to show as PID 0732 and to map (2048, 2048) to the middle
        /// of the screen rectangle.
        /// </summary>
        public const string DEVICE_0732 = "device 04F3 0732 4095 4095\n";
        /// <summary>
        /// Kept in the startup folder, so the path does not depend on the current directory.
        /// </summary>
        public static readonly string IniPath = Path.Combine(Application.StartupPath, "setting.ini");

        public static void SetDevices(string sDevices)
        {
            // A null script removes the variable, and no device connects. Otherwise the script
            // goes to a new temporary file whose path the variable carries.
            string sPath = null;
            if (sDevices != null)
            {
                sPath = Path.GetTempFileName();
                File.WriteAllText(sPath, sDevices);
            }
            Environment.SetEnvironmentVariable("ELANTOUCH_DEVICES", sPath);
        }

        public static frmMain StartForm(string sIni, string sDevices)
        {
            // Deleting first means any setting not passed in takes its default.
            File.Delete(IniPath);
            // The icon is copied next to the host before the form loads, overwriting any old copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elan.ico"), Path.Combine(Application.StartupPath, "Elan.ico"), true);
            if (sIni != null)
                File.WriteAllText(IniPath, "[Setting]\r\n" + sIni);
            SetDevices(sDevices);
            // Does not throw if the key is already absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ELAN\IPC", false);
            frmMain form = new frmMain();
            form.Show();
            // Gives Load and the messages queued by Show 300 ms to run.
            Pump(300, null);
            return form;
        }

        public static void Exit(frmMain form)
        {
            // Skips the click for a form the test has already closed.
            if (!form.IsDisposed)
                Get<Button>(form, "btnExit").PerformClick();
            Pump(100, null);
            File.Delete(IniPath);
        }

        /// <summary>
        /// Runs the form's messages for up to nMs ms, or until bDone holds.
        /// </summary>
        public static bool Pump(int nMs, Func<bool> bDone)
        {
            DateTime end = DateTime.Now.AddMilliseconds(nMs);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (bDone != null && bDone())
                    return true;
                Thread.Sleep(10);
            }
            // With no condition, Pump always waits the full time and returns true. With a
            // condition, it returns true as soon as the condition holds and false on timeout; for
            // example, Pump(3000, () => n == 1).
            return bDone == null;
        }

        public static T Get<T>(object obj, string sField)
        {
            // Looks the field up on the object's runtime type; a misspelled name throws
            // NullReferenceException rather than returning null.
            return (T)obj.GetType().GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        /// <summary>
        /// Hands the form a message as Windows would.
        /// </summary>
        public static void Send(frmMain form, int nMsg, int wParam, IntPtr lParam)
        {
            // Reading Handle creates the window handle if needed. The message runs synchronously
            // on this thread, and an exception inside comes out wrapped in
            // TargetInvocationException.
            object[] args = { Message.Create(form.Handle, nMsg, new IntPtr(wParam), lParam) };
            typeof(frmMain).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }
    }

    /// <summary>
    /// Catches what the stand-ins write to stderr.
    /// </summary>
    public sealed class StderrCapture : IDisposable
    {
        [DllImport("libc")]
        private static extern int dup(int fd);
        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);
        [DllImport("libc")]
        private static extern int close(int fd);
        [DllImport("libc")]
        private static extern int open(string path, int flags);
        private readonly string m_sPath = Path.GetTempFileName();
        private readonly int m_nSaved;

        public StderrCapture()
        {
            // Keeps a copy of the original descriptor 2 for Dispose.
            m_nSaved = dup(2);
            // GetTempFileName has already created the file, so it is opened without a create flag.
            int fd = open(m_sPath, 0x401);  // O_WRONLY | O_APPEND
            dup2(fd, 2);
            // Descriptor 2 now refers to the file, so the extra descriptor can be closed.
            close(fd);
        }

        public string Text
        {
            // Reads the whole file on each call, so the text includes all output so far.
            get { return File.ReadAllText(m_sPath); }
        }

        public bool WaitFor(string sText, int nMs)
        {
            // Pumps messages while polling, so the form's thread keeps running.
            return TestSupport.Pump(nMs, () => Text.Contains(sText));
        }

        public void Dispose()
        {
            // Restores descriptor 2 before the file is deleted.
            dup2(m_nSaved, 2);
            close(m_nSaved);
            File.Delete(m_sPath);
        }
    }
}
