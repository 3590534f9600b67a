/*
 * Declares the Windows messages, structures and API calls the tool uses: INI file access, beeps,
 * cursor moves and button input, and window notifications of device arrival, device removal and
 * session changes. RegisterForUsbEvents returns the handle that UnregisterForUsbEvents takes,
 * while the session pair both take the window handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrideNo
{
    /// <summary>
    /// Windows API declarations and helpers used by the touch tool.
    /// </summary>
    public class Win32
    {
        /// <summary>
        /// Message numbers a window receives, with the device and power events carried in wParam as
        /// the constants below.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;
        public const int WM_POWERBROADCAST = 0x0218;
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        public const int PBT_APMSUSPEND = 0x0004;
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        /// <summary>
        /// Device type in a broadcast header for a device interface, used both as the registration
        /// filter and to recognise such broadcasts.
        /// </summary>
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        public const int NOTIFY_FOR_THIS_SESSION = 0;
        /// <summary>
        /// Button flags for mouse_event; a down and an up can be combined in one call.
        /// </summary>
        public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const uint MOUSEEVENTF_LEFTUP = 0x0004;
        public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
        /// <summary>
        /// Device interface class of HID devices.
        /// </summary>
        public static Guid HIDGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// wParam values of WM_DEVICECHANGE for an interface that arrived or was removed.
        /// </summary>
        public enum WM_DEVICECHANGE_EVENT
        {
            DBT_DEVICEARRIVAL = 0x8000,
            DBT_DEVICEREMOVECOMPLETE = 0x8004
        }

        /// <summary>
        /// Common header that starts every device broadcast; dbch_DeviceType tells which full
        /// structure the lParam points to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public int dbch_Size;
            public int dbch_DeviceType;
            public int dbch_Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Marshaled inline as 255 UTF-16 characters, which makes Marshal.SizeOf include the
            /// name buffer; longer names are cut.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        public static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        public static extern bool Beep(uint dwFreq, uint dwDuration);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE NotificationFilter, int Flags);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);
        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int X, int Y);
        [DllImport("user32.dll")]
        public static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);
        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        /// <summary>
        /// Registers the window for arrival and removal of device interfaces of the class.
        /// </summary>
        public static IntPtr RegisterForUsbEvents(IntPtr hWnd, Guid gClass)
        {
            // The name stays empty because the filter selects by class GUID only.
            DEV_BROADCAST_DEVICEINTERFACE oInterfaceIn = new DEV_BROADCAST_DEVICEINTERFACE();
            // The size must cover the full name buffer.
            oInterfaceIn.dbcc_size = Marshal.SizeOf(oInterfaceIn);
            oInterfaceIn.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            oInterfaceIn.dbcc_classguid = gClass;
            // Returns a handle for UnregisterForUsbEvents, or IntPtr.Zero on failure; SetLastError
            // lets Marshal.GetLastWin32Error give the cause.
            return RegisterDeviceNotification(hWnd, ref oInterfaceIn, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public static bool UnregisterForUsbEvents(IntPtr hHandle)
        {
            return UnregisterDeviceNotification(hHandle);
        }

        public static bool RegisterWTS(IntPtr hWnd)
        {
            // Only changes to this window's own session, such as lock and unlock, reach it as
            // WM_WTSSESSION_CHANGE.
            return WTSRegisterSessionNotification(hWnd, NOTIFY_FOR_THIS_SESSION);
        }

        public static bool UnregisterWTS(IntPtr hWnd)
        {
            return WTSUnRegisterSessionNotification(hWnd);
        }
    }
}
