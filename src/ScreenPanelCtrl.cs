/*
 * Paints a screen preview whose colour shows its state. Enabled stands for active, a private flag
 * stands for selected, and each setter repaints.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrideNo
{
    /// <summary>
    /// A screen on the General Setting tab: grey while inactive, white while active, highlighted
    /// while selected.
    /// </summary>
    public class ScreenPanelCtrl : Panel
    {
        private bool m_bSelected;

        public void SetActive(bool bActive)
        {
            // A disabled panel also receives no mouse input.
            this.Enabled = bActive;
            Invalidate();
        }

        public void SetSelected(bool bSelected)
        {
            m_bSelected = bSelected;
            Invalidate();
        }

        public bool IsSelected()
        {
            return m_bSelected;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color cScreen = !this.Enabled ? SystemColors.ControlDark : (m_bSelected ? SystemColors.Highlight : SystemColors.Window);
            using (SolidBrush brush = new SolidBrush(cScreen))
            {
                // The fill is inset 8 pixels on every side: a 120×80 client area gets a 104×64
                // fill at (8, 8).
                e.Graphics.FillRectangle(brush, 8, 8, this.ClientSize.Width - 16, this.ClientSize.Height - 16);
            }
        }
    }
}
