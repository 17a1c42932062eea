namespace CrmToOnline
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    ///     The start of the program
    /// </summary>
    internal static class Program
    {
        /// <summary>
        ///     Creates the main window, hands it to the trackers as the form that creates their controls and runs it.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            ProgressTracker.FormContext = mainForm;
            EntityProgressTracker.FormContext = mainForm;
            Application.Run(mainForm);
        }
    }
}
