using System.Runtime.InteropServices;

namespace PrideNo
{
    /// <summary>
    /// The touch controller's native library.
    /// </summary>
    public class ElanTouch
    {
        public const int TP_SUCCESS = 0;

        [DllImport("ElanTouch.dll")]
        public static extern int Connect(int nVID, int nPID, bool bReserved);
        [DllImport("ElanTouch.dll")]
        public static extern void Disconnect();
        [DllImport("ElanTouch.dll")]
        public static extern int GetHIDDeviceCount();
        [DllImport("ElanTouch.dll")]
        public static extern int GetPID(int nIndex);
        /// <summary>
        /// The largest X and Y that the device reports.
        /// </summary>
        [DllImport("ElanTouch.dll")]
        public static extern int GetRange(int nIndex, out int nXMax, out int nYMax);
        /// <summary>
        /// The device sends its finger reports to this program.
        /// </summary>
        [DllImport("ElanTouch.dll")]
        public static extern int SwitchToMouse(int nIndex);
        /// <summary>
        /// The device reports to the OS as a plain touch panel.
        /// </summary>
        [DllImport("ElanTouch.dll")]
        public static extern int SwitchToTP(int nIndex);
        /// <summary>
        /// Waits up to nTimeout ms for the next finger report; nTip is 1 while the finger is down.
        /// </summary>
        [DllImport("ElanTouch.dll")]
        public static extern int ReadFingerReport(int nIndex, out int nTip, out int nX, out int nY, int nTimeout);
    }
}
