/*
 * Shows the outcome of a run: SetResult fills the heading, the process faults (one per line) and
 * the error log text, and ClearErrors empties both text boxes but leaves the heading.
 */
using System;
using System.Windows.Forms;

namespace CrmToOnline
{
    public sealed partial class FinishControl : UserControl
    {
        public FinishControl()
        {
            Dock = DockStyle.Fill;
            InitializeComponent();
        }

        public void SetResult(ProcessEndInformation result)
        {
            CompletedLabel.Text = result.Success ? "Migration Completed" : "Migration Aborted";

            ExceptionsTextBox.Text = String.Join(Environment.NewLine, result.ProcessFaults);

            FaultsTextBox.Text = ErrorLog.GetErrors();


        }

        public void ClearErrors()
        {
            ExceptionsTextBox.Text = null;
            FaultsTextBox.Text = null;
        }
    }
}
