/*
 * Turns one touch device's finger reports into cursor moves and mouse clicks on a rectangle of the
 * desktop. The constructor reads the device's range. StartSimulateMouse puts the device in mouse
 * mode and starts a background reader, and StopSimulateMouse ends that reader and joins it. The
 * reader maps each report through xMapToScreen and keeps all touch state in its own locals. It
 * shares with the caller's thread only the screen rectangle, the stop flag, the beep setting and
 * the two timing fields, and it reads them anew on each pass.
 */
using System;
using System.Drawing;
using System.Threading;

namespace PrideNo
{
    /// <summary>
    /// One connected touch device: its finger reports become mouse input on the mapped screen.
    /// </summary>
    public class ElanHIDDevice
    {
        /// <summary>
        /// Measured in mapped screen pixels on each axis from the touch-down point. With the finger
        /// down at (700, 350), a report at (710, 340) still counts as still, while one at (711,
        /// 350) starts a drag.
        /// </summary>
        private const int MOVE_SLOP = 10;       // (pixels) a finger that moves further drags
        /// <summary>
        /// Bounds each wait for a report, so the loop comes round often enough to check for a long
        /// click and for the stop flag.
        /// </summary>
        private const int READ_TIMEOUT = 10;    // (ms)
        private int m_nIndex;
        private int m_nXMax;
        private int m_nYMax;
        private Rectangle m_rScreen;
        private Thread m_ReadThread;
        /// <summary>
        /// Written by the caller's thread and polled by the reader thread on each pass, hence
        /// volatile.
        /// </summary>
        private volatile bool m_bSimulate;
        /// <summary>
        /// Any value above zero beeps on each touch-down.
        /// </summary>
        private int m_nBeepSound;
        /// <summary>
        /// Public fields that the reader thread reads on each pass, so a change applies from the
        /// next touch.
        /// </summary>
        public int DBClickMaxInterval = 200;    // (ms)
        public int LongClickMinInterval = 1000; // (ms)
        /// <summary>
        /// Raised on a touch, in place of a click, while it has handlers.
        /// </summary>
        public event EventHandler SetScreenEvent;

        public int BeepSound
        {
            get { return m_nBeepSound; }
            set { m_nBeepSound = value; }
        }

        public ElanHIDDevice(int nIndex)
        {
            m_nIndex = nIndex;
            ElanTouch.GetRange(nIndex, out m_nXMax, out m_nYMax);
            // Until SetScreenResolution is called, the rectangle equals the device range, so
            // xMapToScreen returns report coordinates unchanged.
            m_rScreen = new Rectangle(0, 0, m_nXMax + 1, m_nYMax + 1);
        }

        /// <summary>
        /// The device's whole range maps onto this rectangle of the virtual desktop.
        /// </summary>
        public void SetScreenResolution(int nWidth, int nHeight, int nX, int nY)
        {
            m_rScreen = new Rectangle(nX, nY, nWidth, nHeight);
        }

        public void StartSimulateMouse()
        {
            // The device is switched to mouse mode on every call, but a second reader thread is
            // never started while one exists.
            ElanTouch.SwitchToMouse(m_nIndex);
            if (m_ReadThread != null)
                return;
            m_bSimulate = true;
            // A background thread, so a reader still running does not keep the process alive at
            // exit.
            m_ReadThread = new Thread(xReadReports);
            m_ReadThread.IsBackground = true;
            m_ReadThread.Start();
        }

        public void StopSimulateMouse()
        {
            if (m_ReadThread == null)
                return;
            // The reader sees the cleared flag after its current read, which waits at most
            // READ_TIMEOUT ms, so Join returns shortly. The device stays in mouse mode until
            // SwitchToTP.
            m_bSimulate = false;
            m_ReadThread.Join();
            m_ReadThread = null;
        }

        public void SwitchToTP()
        {
            ElanTouch.SwitchToTP(m_nIndex);
        }

        private Point xMapToScreen(int nX, int nY)
        {
            // Dividing by max + 1 maps 0..max across the rectangle without reaching its right
            // edge, and the long product keeps nX times width from overflowing int. With max 4095
            // and a 1000-wide rectangle at X 200, nX 2048 gives 200 + 2048000 / 4096 = 700, and nX
            // 4095 gives 1199.
            return new Point(m_rScreen.X + (int)((long)nX * m_rScreen.Width / (m_nXMax + 1)),
                             m_rScreen.Y + (int)((long)nY * m_rScreen.Height / (m_nYMax + 1)));
        }

        private void xClick(Point pt, uint nDown, uint nUp)
        {
            Win32.SetCursorPos(pt.X, pt.Y);
            // mouse_event gets no move flag, so both buttons act wherever SetCursorPos just put
            // the cursor.
            Win32.mouse_event(nDown, 0, 0, 0, UIntPtr.Zero);
            Win32.mouse_event(nUp, 0, 0, 0, UIntPtr.Zero);
        }

        /// <summary>
        /// Reader thread: a tap is a left click, a second tap soon after the first is clicked at the
        /// first one's point, a still hold is a right click, and a moving finger drags.
        /// </summary>
        private void xReadReports()
        {
            // bSelect marks a touch handed to SetScreenEvent. bSecondTap marks a touch that began
            // within DBClickMaxInterval of a first tap's release, and bLastTap records that the
            // last release was such a first tap.
            bool bDown = false, bDrag = false, bLongClick = false, bSelect = false, bSecondTap = false, bLastTap = false;
            Point ptDown = Point.Empty, ptLastTap = Point.Empty;
            int nDownTime = 0, nLastUpTime = 0;
            while (m_bSimulate)
            {
                int nTip, nX, nY;
                int nRet = ElanTouch.ReadFingerReport(m_nIndex, out nTip, out nX, out nY, READ_TIMEOUT);
                int nNow = Environment.TickCount;
                // Checked before the read result, so a still finger gets its right click even when
                // no report arrives, and bLongClick keeps it to one per touch. With
                // LongClickMinInterval 600, a touch at tick 5000 right-clicks on the first pass at
                // or after tick 5600.
                if (bDown && !bDrag && !bLongClick && !bSelect && nNow - nDownTime >= LongClickMinInterval)
                {
                    xClick(ptDown, Win32.MOUSEEVENTF_RIGHTDOWN, Win32.MOUSEEVENTF_RIGHTUP);
                    bLongClick = true;
                }
                // Timeouts and failed reads end the pass here, after the long-click check.
                if (nRet != ElanTouch.TP_SUCCESS)
                    continue;
                Point pt = xMapToScreen(nX, nY);
                if (nTip != 0 && !bDown)
                {
                    bDown = true;
                    bDrag = bLongClick = false;
                    ptDown = pt;
                    nDownTime = nNow;
                    // Tap, tap, tap within the interval gives a click, then a click at the first
                    // point, then a plain click, because a second tap's release clears bLastTap.
                    bSecondTap = bLastTap && nNow - nLastUpTime <= DBClickMaxInterval;
                    // The cursor moves on every touch-down, before the event is raised, so a
                    // select touch also moves it.
                    Win32.SetCursorPos(pt.X, pt.Y);
                    if (m_nBeepSound > 0)
                        Win32.Beep(1000, 50);
                    EventHandler handler = SetScreenEvent;
                    // Any handler turns this whole touch into a selection: no drag, long click or
                    // click follows until the next touch-down. The handler runs on the reader
                    // thread.
                    bSelect = handler != null;
                    if (bSelect)
                        handler(this, EventArgs.Empty);
                }
                else if (nTip != 0)
                {
                    if (bSelect || bLongClick)
                        continue;
                    // Moves within MOVE_SLOP leave the touch a tap.
                    if (!bDrag && Math.Abs(pt.X - ptDown.X) <= MOVE_SLOP && Math.Abs(pt.Y - ptDown.Y) <= MOVE_SLOP)
                        continue;
                    // The left button goes down where the cursor still is, at the touch-down
                    // point, and only then does the cursor follow the finger.
                    if (!bDrag)
                        Win32.mouse_event(Win32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, UIntPtr.Zero);
                    bDrag = true;
                    Win32.SetCursorPos(pt.X, pt.Y);
                }
                else if (bDown)
                {
                    bDown = false;
                    // Cleared on every release; only a plain first tap sets it again below.
                    bLastTap = false;
                    if (bDrag)
                    {
                        // The drag ends at the point of the release report.
                        Win32.SetCursorPos(pt.X, pt.Y);
                        Win32.mouse_event(Win32.MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                    }
                    else if (!bLongClick && !bSelect)
                    {
                        // A second tap clicks at the first tap's point, so both clicks land on one
                        // spot. For example, taps at (700, 350) and then (950, 225) click twice at
                        // (700, 350).
                        xClick(bSecondTap ? ptLastTap : ptDown, Win32.MOUSEEVENTF_LEFTDOWN, Win32.MOUSEEVENTF_LEFTUP);
                        // A second tap closes the pair, so the next tap starts a new one.
                        bLastTap = !bSecondTap;
                        ptLastTap = ptDown;
                        nLastUpTime = nNow;
                    }
                }
            }
        }
    }
}
