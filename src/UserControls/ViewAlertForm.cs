using System.Windows.Forms;

namespace CrmToOnline.UserControls
{
    /// <summary>
    ///     Shows the alert log of a tracker.
    /// </summary>
    public sealed partial class ViewAlertForm : Form
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ViewAlertForm" /> class.
        /// </summary>
        /// <param name="title">The title of the window.</param>
        /// <param name="text">The alert log.</param>
        public ViewAlertForm(string title, string text)
        {
            InitializeComponent();
            Text = title;
            AlertTextBox.Text = text;
            // Puts the caret at the start with nothing selected, so the log opens at its first
            // line instead of highlighted.
            AlertTextBox.Select(0, 0);
        }
    }
}
