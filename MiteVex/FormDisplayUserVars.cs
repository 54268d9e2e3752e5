using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// Shows a script's VAR_ALIAS parameters and writes edited values back into its variables.
    /// One instance is reused, so closing only hides it.
    /// </summary>
    internal class FormDisplayUserVars : Form
    {
        private ScriptRunner.Env env;
        private readonly DataGridView grid;

        public FormDisplayUserVars()
        {
            Text = "Parameters";
            ClientSize = new Size(400, 300);
            StartPosition = FormStartPosition.CenterScreen;
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            grid.Columns.Add("Parameter", "Parameter");
            grid.Columns.Add("Value", "Value");
            grid.Columns[0].ReadOnly = true;
            Button buttonOK = new Button { Text = "OK", Dock = DockStyle.Bottom };
            buttonOK.Click += buttonOK_Click;
            Controls.Add(grid);
            Controls.Add(buttonOK);
            AcceptButton = buttonOK;
        }

        /// <summary>
        /// Lists each alias with the current value of the variable it names.
        /// </summary>
        public void Populate(ScriptRunner.Env _env)
        {
            env = _env;
            grid.Rows.Clear();
            foreach (DictionaryEntry de in env.VarAlias)
            {
                grid.Rows.Add(de.Key, ((ScriptRunner.Expr)de.Value).EvalExpr(env));
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            grid.EndEdit();
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                if (!decimal.TryParse(Convert.ToString(grid.Rows[i].Cells[1].Value), out decimal val))
                {
                    MessageBox.Show("\"" + grid.Rows[i].Cells[1].Value + "\" is not a number (parameter \"" + grid.Rows[i].Cells[0].Value + "\")");
                    return;
                }
                lock (Program.MsnSliceLockObject)
                {
                    ((ScriptRunner.Expr)env.VarAlias[i]).AssignLValue(env, val);
                }
            }
            // A modal dialog ends through its result; Mono leaves the owner disabled when it is
            // only hidden.
            DialogResult = DialogResult.OK;
            Hide();
        }

        /// <summary>
        /// Mono leaves a form disabled when it was shown modeless before and is shown with
        /// ShowDialog later on.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible) Enabled = true;
            base.OnVisibleChanged(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
