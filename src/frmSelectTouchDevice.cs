using System.Windows.Forms;

namespace PrideNo
{
    /// <summary>
    /// The form whose size and place a touched device is mapped to.
    /// </summary>
    public class frmSelectTouchDevice : Form
    {
    }
}
