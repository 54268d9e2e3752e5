/*
 * Nested helpers for the main form: a throttle that accepts a time only once enough milliseconds
 * have passed since the last accepted one, a delegate signature, a view-style enum, and a form
 * wrapping one control, which keeps the control's home tab page, panel container and tab index and
 * comes to the front when clicked. Shared file dialogs and a static counter sit alongside.
 */
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace MiteVex;

internal partial class FormMain : Form
{
    private class UpdateIntervalChecker
    {
        public double prev_update_time;

        public double limitMilliseconds;

        public UpdateIntervalChecker(double _limit)
        {
            limitMilliseconds = _limit;
            // Starting at -1 means the first call passes only when its time exceeds the limit
            // minus one; with a limit of 100 it needs a time above 99.
            prev_update_time = -1.0;
        }

        public bool CheckTime(double currentTimeMilliseconds)
        {
            // The stored time moves only when a call is accepted, so rejected calls never push
            // back the next accepted one.
            bool flag = currentTimeMilliseconds - prev_update_time > limitMilliseconds;
            if (flag)
            {
                prev_update_time = currentTimeMilliseconds;
            }

            return flag;
        }

        public void SetLimit(double _limit)
        {
            limitMilliseconds = _limit;
        }
    }

    private delegate void OutputClassicTextDelegate(int i, int col, string s, decimal val);

    public enum ViewStyle
    {
        Tabbed,
        Paneled,
        Floating
    }

    private class PanelTabForm : Form
    {
        public int OriginalTabIndex;

        public TabPage HomeTabPage;

        public Control HomePaneledContainer;

        public bool ExtractInPanelMode;

        public Control thisControl;

        public PanelTabForm(Control c)
        {
            thisControl = c;
            base.Left = 0;
            base.Top = 0;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            BringToFront();
            base.OnMouseDown(e);
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Message 161 raises the form before default handling, and 160 goes on unchanged.
                case 161:
                    BringToFront();
                    break;
                case 160:
                    break;
            }

            base.WndProc(ref m);
        }
    }

    private static int timerSliceInstances = 0;

    private static readonly OpenFileDialog ofd = new OpenFileDialog();

    private static readonly SaveFileDialog sfd = new SaveFileDialog();
}
