/*
 * Keeps a source and a target CRM connection in step with two groups of fields, each pair held as
 * a ServiceLogin in SourceLogin and TargetLogin. On load, outside the designer,
 * PopulateFieldsFromConfig copies the configured logins into the fields and subscribes to their
 * status, and then both logins attempt a connection. Leaving a field or picking an auth type
 * writes the value into that side's login, creating the login if needed, and calls TryLogin only
 * when the setter returns true or the auth type differs. Each login's status changes set that
 * side's icon and tooltip and are passed on through the control's own StatusChanged event.
 */
using System;
using System.Windows.Forms;
using CrmToOnline.OrganizationService;
using static CrmToOnline.Config;
using CrmToOnline.Properties;

namespace CrmToOnline.UserControls
{
    public sealed partial class LoginControl : UserControl
    {
        public LoginControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Source and target are filled the same way: clear the user, password and auth fields,
        /// take the login from Configuration, subscribe to it, lock the fields in multi-account
        /// mode, then copy the stored values.
        /// </summary>
        public void PopulateFieldsFromConfig()
        {
            if (Configuration.ErrorOnLoad)
            {
                // BeginInvoke queues the icon change on the UI thread instead of running it
                // inline. Only the source icon reports a configuration load error.
                CheckSourceLabel.BeginInvoke(new InvokeDelegate(() =>
                {
                    SourcePictureBox.Visible = true;
                    SourcePictureBox.Image = Resources.Error;
                    SourceConnectionToolTip.SetToolTip(SourcePictureBox, "Error loading Configuration.");
                }));
            }

            // The fields are cleared first so that values from an earlier call do not remain when
            // the new login has no single account.
            UserNameSourceTextBox.Text = null;
            PasswordSourceTextBox.Text = null;
            AuthTypeSourceComboBox.SelectedItem = null;
            // SourceLogin must be assigned before SetAuthType below. Otherwise the combo box
            // handler would work on a stale or newly created login.
            SourceLogin = Configuration.SourceCredentials;
            if (SourceLogin != null)
            {
                SourceLogin.StatusChanged += SourceLogin_StatusChanged;

                // In multi-account mode every source field is disabled and read-only, so none of
                // the Leave or selection handlers can change that login.
                UrlSourceTextBox.Enabled = !SourceLogin.IsMultiAccount;
                UrlSourceTextBox.ReadOnly = SourceLogin.IsMultiAccount;
                UserNameSourceTextBox.Enabled = !SourceLogin.IsMultiAccount;
                UserNameSourceTextBox.ReadOnly = SourceLogin.IsMultiAccount;
                PasswordSourceTextBox.Enabled = !SourceLogin.IsMultiAccount;
                PasswordSourceTextBox.ReadOnly = SourceLogin.IsMultiAccount;
                AuthTypeSourceComboBox.Enabled = !SourceLogin.IsMultiAccount; 
            }

            // This is false both when there is no login and when the login is empty. In either
            // case the fields keep the cleared values.
            if (SourceLogin?.IsEmpty == false)
            {
                UrlSourceTextBox.Text = SourceLogin.Address.ToString();

                if (SourceLogin.IsMultiAccount)
                {
                    // The user box shows a placeholder and the password box stays empty. The auth
                    // type is not selected in this mode.
                    UserNameSourceTextBox.Text = "Multi Account Mode";
                }
                else if (SourceLogin.SingleAccount != null)
                {
                    UserNameSourceTextBox.Text = SourceLogin.SingleAccount.GetLogin();
                    PasswordSourceTextBox.Text = SourceLogin.SingleAccount.GetPassword();
                    // Selecting the item raises SelectedValueChanged. SourceLogin already holds an
                    // account with this AuthType, so the handler only relabels the user and
                    // password fields and returns before rebuilding credentials or logging in.
                    SetAuthType(AuthTypeSourceComboBox, SourceLogin.SingleAccount.AuthType);
                }
            }

            UserNameTargetTextBox.Text = null;
            PasswordTargetTextBox.Text = null;
            AuthTypeTargetComboBox.SelectedItem = null;

            TargetLogin = Configuration.TargetCredentials;
            if (TargetLogin != null)
            {
                TargetLogin.StatusChanged += TargetLogin_StatusChanged;

                UrlTargetTextBox.Enabled = !TargetLogin.IsMultiAccount;
                UrlTargetTextBox.ReadOnly = TargetLogin.IsMultiAccount;
                UserNameTargetTextBox.Enabled = !TargetLogin.IsMultiAccount;
                UserNameTargetTextBox.ReadOnly = TargetLogin.IsMultiAccount;
                PasswordTargetTextBox.Enabled = !TargetLogin.IsMultiAccount;
                PasswordTargetTextBox.ReadOnly = TargetLogin.IsMultiAccount;
                AuthTypeTargetComboBox.Enabled = !TargetLogin.IsMultiAccount;
            }

            if (TargetLogin?.IsEmpty == false)
            {
                UrlTargetTextBox.Text = TargetLogin.Address.ToString();

                if (TargetLogin.IsMultiAccount)
                {
                    UserNameTargetTextBox.Text = "Multi Account Mode";
                }
                else if (TargetLogin.SingleAccount != null)
                {
                    UserNameTargetTextBox.Text = TargetLogin.SingleAccount.GetLogin();
                    PasswordTargetTextBox.Text = TargetLogin.SingleAccount.GetPassword();
                    SetAuthType(AuthTypeTargetComboBox, TargetLogin.SingleAccount.AuthType);
                }
            }

            // Saving passwords is forced on when either side is multi-account, and the box can
            // only be changed when both logins exist and neither is multi-account. Example: source
            // single, target null gives Checked = Configuration.SavePassword and Enabled = false,
            // because null == false is false.
            SavePasswordCheckBox.Checked = Configuration.SavePassword || (SourceLogin?.IsMultiAccount ?? false) || (TargetLogin?.IsMultiAccount ?? false);
            SavePasswordCheckBox.Enabled = SourceLogin?.IsMultiAccount == false && TargetLogin?.IsMultiAccount == false;
        }

        /// <summary>
        /// The tooltip is cleared first, so an earlier error message does not stay after a later
        /// success. A status outside the listed values throws.
        /// </summary>
        private void TargetLogin_StatusChanged(object sender, string message)
        {
            TargetConnectionToolTip.RemoveAll();
            switch (((ServiceLogin)sender).Status)
            {
                case LoginStatus.Empty:
                case LoginStatus.Untested:
                    TargetPictureBox.Visible = false;
                    break;
                case LoginStatus.Connecting:
                    TargetPictureBox.Visible = true;
                    TargetPictureBox.Image = Resources.Wait;
                    break;
                case LoginStatus.Ready:
                    TargetPictureBox.Visible = true;
                    TargetPictureBox.Image = Resources.Ok;
                    break;
                case LoginStatus.Error:
                    TargetPictureBox.Visible = true;
                    TargetPictureBox.Image = Resources.Error;
                    TargetConnectionToolTip.SetToolTip(TargetPictureBox, message);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // The change is re-raised as the control's event in every handled case, including the
            // hidden-icon ones.
            OnStatusChanged();
        }

        /// <summary>
        /// This mirrors the target handler for the source icon and tooltip. Only Error attaches the
        /// message text.
        /// </summary>
        private void SourceLogin_StatusChanged(object sender, string message)
        {
            SourceConnectionToolTip.RemoveAll();
            switch (((ServiceLogin)sender).Status)
            {
                case LoginStatus.Empty:
                case LoginStatus.Untested:
                    SourcePictureBox.Visible = false;
                    break;
                case LoginStatus.Connecting:
                    SourcePictureBox.Visible = true;
                    SourcePictureBox.Image = Resources.Wait;
                    break;
                case LoginStatus.Ready:
                    SourcePictureBox.Visible = true;
                    SourcePictureBox.Image = Resources.Ok;
                    break;
                case LoginStatus.Error:
                    SourcePictureBox.Visible = true;
                    SourcePictureBox.Image = Resources.Error;
                    SourceConnectionToolTip.SetToolTip(SourcePictureBox, message);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            OnStatusChanged();
        }

        public ServiceLogin TargetLogin { get; private set; }
        public ServiceLogin SourceLogin { get; private set; }

        public void LoginControlOnLoad(object sender, EventArgs e)
        {
            // The designer also raises Load, and the check keeps it from reading Configuration or
            // starting connections there.
            if (!DesignMode)
            {
                PopulateFieldsFromConfig();
                // Connection attempts start only after the fields have been filled, and only for
                // the logins the configuration provided.
                SourceLogin?.TryLogin();
                TargetLogin?.TryLogin();
            }
        }

        private void SavePasswordCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // This also runs when PopulateFieldsFromConfig changes Checked, so a forced value is
            // written back into Configuration.
            Configuration.SavePassword = SavePasswordCheckBox.Checked;
        }

        private void OnStatusChanged()
        {
            // The sender is this control, not the login. Subscribers read SourceLogin and
            // TargetLogin for details.
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler StatusChanged;

        private void UrlSourceTextBox_Leave(object sender, EventArgs e)
        {
            // The login is created on first edit with the status handler already attached, so its
            // first status change updates the icon.
            SourceLogin = SourceLogin ?? NewLogin(SourceLogin_StatusChanged);

            // When SetAddress returns false, no new connection attempt is made.
            if (!SourceLogin.SetAddress(UrlSourceTextBox.Text)) return;

            SourceLogin.TryLogin();
        }
        private void UserNameSourceTextBox_Leave(object sender, EventArgs e)
        {
            SourceLogin = SourceLogin ?? NewLogin(SourceLogin_StatusChanged);

            if (!SourceLogin.SetUserName(UserNameSourceTextBox.Text)) return;

            SourceLogin.TryLogin();
        }
        private void PasswordSourceTextBox_Leave(object sender, EventArgs e)
        {
            SourceLogin = SourceLogin ?? NewLogin(SourceLogin_StatusChanged);

            if (!SourceLogin.SetPassword(PasswordSourceTextBox.Text)) return;

            SourceLogin.TryLogin();
        }

        private void AuthTypeSourceComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            SourceLogin = SourceLogin ?? NewLogin(SourceLogin_StatusChanged);
            // A multi-account login ignores auth type changes. The combo box is disabled in that
            // mode anyway.
            if (SourceLogin.IsMultiAccount) return;

            AuthType? credentialsChanged = GetAuthType(AuthTypeSourceComboBox);
            if (!credentialsChanged.HasValue)
            {
                // No selection, or text that maps to no type, removes the single account without
                // starting a login.
                SourceLogin.SingleAccount = null;
                return;
            }

            // The labels follow the chosen type even when the credentials stay unchanged below.
            UserNameSourceLabel.Text = CrmCredentials.GetLoginLabel(credentialsChanged.Value);
            PasswordSourceLabel.Text = CrmCredentials.GetPasswordLabel(credentialsChanged.Value);

            // When the type is the same as the current account's, the existing credentials are
            // kept and no login is tried.
            if (credentialsChanged == SourceLogin.SingleAccount?.AuthType)
            {
                return;
            }

            // New credentials take the user and password currently typed in the fields, then a
            // login is attempted with them.
            SourceLogin.SingleAccount = CrmCredentials.Create(credentialsChanged.Value);
            SourceLogin.SingleAccount.SetLogin(UserNameSourceTextBox.Text);
            SourceLogin.SingleAccount.SetPassword(PasswordSourceTextBox.Text);
            SourceLogin.TryLogin();
        }

        private void UrlTargetTextBox_Leave(object sender, EventArgs e)
        {
            // The target handlers follow the same create-on-demand, set, then TryLogin-on-true
            // pattern as the source ones.
            TargetLogin = TargetLogin ?? NewLogin(TargetLogin_StatusChanged);
            if (!TargetLogin.SetAddress(UrlTargetTextBox.Text)) return;

            TargetLogin.TryLogin();
        }
        private void UserNameTargetTextBox_Leave(object sender, EventArgs e)
        {
            TargetLogin = TargetLogin ?? NewLogin(TargetLogin_StatusChanged);

            if (!TargetLogin.SetUserName(UserNameTargetTextBox.Text)) return;

            TargetLogin.TryLogin();
        }
        private void PasswordTargetTextBox_Leave(object sender, EventArgs e)
        {
            TargetLogin = TargetLogin ?? NewLogin(TargetLogin_StatusChanged);

            if (!TargetLogin.SetPassword(PasswordTargetTextBox.Text)) return;

            TargetLogin.TryLogin();
        }

        private void AuthTypeTargetComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            TargetLogin = TargetLogin ?? NewLogin(TargetLogin_StatusChanged);
            if (TargetLogin.IsMultiAccount) return;
            AuthType? credentialsChanged = GetAuthType(AuthTypeTargetComboBox);
            if (!credentialsChanged.HasValue)
            {
                TargetLogin.SingleAccount = null;
                return;
            }

            UserNameTargetLabel.Text = CrmCredentials.GetLoginLabel(credentialsChanged.Value);
            PasswordTargetLabel.Text = CrmCredentials.GetPasswordLabel(credentialsChanged.Value);

            // Picking the same type again leaves the account and its connection status untouched.
            if (credentialsChanged == TargetLogin.SingleAccount?.AuthType)
            {
                return;
            }

            TargetLogin.SingleAccount = CrmCredentials.Create(credentialsChanged.Value);
            TargetLogin.SingleAccount.SetLogin(UserNameTargetTextBox.Text);
            TargetLogin.SingleAccount.SetPassword(PasswordTargetTextBox.Text);
            TargetLogin.TryLogin();
        }

        /// <summary>A new, empty login that reports its status changes to <paramref name="statusChanged" />.</summary>
        private static ServiceLogin NewLogin(EventHandler<string> statusChanged)
        {
            var login = new ServiceLogin(null);
            login.StatusChanged += statusChanged;
            return login;
        }

        private AuthType? GetAuthType(ComboBox selector)
        {
            // The strings must match the combo box items exactly. For example,
            // "Online-Certificate" yields Certificate, while no selection or any other text yields
            // null.
            switch (selector.SelectedItem as string)
            {
                case "OnPremise":
                    return AuthType.OnPremise;
                case "Online-OAuth":
                    return AuthType.OAuth;
                case "Online-Certificate":
                    return AuthType.Certificate;
                case "Online-ClientSecret":
                    return AuthType.ClientSecret;
                default:
                    return null;
            }
        }

        private void SetAuthType(ComboBox selector, AuthType authType)
        {
            // This is the inverse of GetAuthType. An unlisted AuthType clears the selection, and
            // if that raises SelectedValueChanged, the handler sets SingleAccount to null.
            switch (authType)
            {
                case AuthType.OAuth:
                    selector.SelectedItem = "Online-OAuth";
                    break;
                case AuthType.OnPremise:
                    selector.SelectedItem = "OnPremise";
                    break;
                case AuthType.Certificate:
                    selector.SelectedItem = "Online-Certificate";
                    break;
                case AuthType.ClientSecret:
                    selector.SelectedItem = "Online-ClientSecret";
                    break;
                default:
                    selector.SelectedItem = null;
                    break;
            }
        }
    }
}
