using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CrmToOnline.Connection;
using static CrmToOnline.Config;

namespace CrmToOnline.UserControls
{
    /// <summary>
    ///     Shows the licence, takes a new licence key and shows the licence request for the target organization.
    /// </summary>
    public sealed partial class LicenceControl : UserControl
    {
        private readonly TargetCrmConnection _target;

        /// <summary>
        ///     Initializes a new instance of the <see cref="LicenceControl" /> class.
        /// </summary>
        /// <param name="target">The connection the licence is validated against.</param>
        public LicenceControl(TargetCrmConnection target)
        {
            InitializeComponent();
            _target = target;
            KeyTextBox.Text = LicenceManager.Licence.Key;
        }

        private async void LicenceControlLoad(object sender, EventArgs e)
        {
            ShowLicence(await LicenceManager.Licence.ValidateLicenceKey(_target));
            RequestTextBox.Text = await LicenceManager.Licence.GetLicenceRequest(_target);
        }

        private async void SaveButtonClick(object sender, EventArgs e)
        {
            LicenceManager.Licence.Key = KeyTextBox.Text.Trim();
            ShowLicence(await LicenceManager.Licence.ValidateLicenceKey(_target));
            Configuration.Save();
        }

        private void ShowLicence(List<string> messages)
        {
            var licence = LicenceManager.Licence;
            TypeLabel.Text = licence.Type.ToString();
            OrganizationLabel.Text = licence.OrganizationName;
            UsersLabel.Text = licence.Users.ToString();
            ExpirationDateLabel.Text = licence.ExpirationDate?.ToShortDateString();
            StatusLabel.Text = string.Join(Environment.NewLine, messages);
        }
    }
}
