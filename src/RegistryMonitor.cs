/*
 * Watches one registry key and raises RegChanged on a background thread each time a value in it is
 * set, added or deleted. Start opens the key and starts the thread. The thread blocks in
 * RegNotifyChangeKeyValue, raises the event when the call returns, and then waits again. Stop sets
 * the flag and closes the key so that the blocked wait returns and the thread exits. Handlers run
 * on the monitor thread, not on the caller's.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace PrideNo
{
    /// <summary>
    /// Watches a registry key on a background thread and raises RegChanged for each change of its
    /// values.
    /// </summary>
    public class RegistryMonitor
    {
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_NOTIFY = 0x0010;
        /// <summary>
        /// Only value changes of the key itself are reported, since subkeys are not watched.
        /// </summary>
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        private RegistryHive m_Hive;
        private string m_sSubKey;
        private IntPtr m_hKey;
        private Thread m_MonitorThread;
        private volatile bool m_bStop;
        public event EventHandler RegChanged;

        [DllImport("advapi32.dll")]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);
        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, int dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);
        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        public RegistryMonitor(RegistryHive hive, string sSubKey)
        {
            m_Hive = hive;
            m_sSubKey = sSubKey;
        }

        public void Start()
        {
            // The hive's enum value is passed as the predefined key handle. A failure throws with
            // the registry error code before any thread starts.
            int nRet = RegOpenKeyEx(new IntPtr((int)m_Hive), m_sSubKey, 0, KEY_QUERY_VALUE | KEY_NOTIFY, out m_hKey);
            if (nRet != 0)
                throw new Win32Exception(nRet);
            m_bStop = false;
            m_MonitorThread = new Thread(xMonitorThread);
            m_MonitorThread.IsBackground = true;
            m_MonitorThread.Start();
        }

        /// <summary>
        /// Closing the key ends the wait in progress.
        /// </summary>
        public void Stop()
        {
            // Set before the key closes, so the wait that the close ends is not reported as a
            // change.
            m_bStop = true;
            RegCloseKey(m_hKey);
            m_MonitorThread.Join();
        }

        private void xMonitorThread()
        {
            // The flag is tested after each wait returns, which is what lets Stop end the loop
            // without a final raise.
            while (RegNotifyChangeKeyValue(m_hKey, false, REG_NOTIFY_CHANGE_LAST_SET, IntPtr.Zero, false) == 0 && !m_bStop)
            {
                EventHandler handler = RegChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }
    }
}
