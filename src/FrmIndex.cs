/*
 * Main window of TdxBanlv: an otherwise empty form titled with the program name.
 */
using System.Windows.Forms;

namespace TdxBanlv
{
    /// <summary>
    /// 主窗体
    /// </summary>
    public class FrmIndex : Form
    {
        public FrmIndex()
        {
            Text = "TdxBanlv";
        }
    }
}
