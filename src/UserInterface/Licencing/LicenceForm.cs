/*
 * Shows the licence control for a given target connection in its own window, filling the whole
 * client area.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using CrmToOnline.Connection;
using CrmToOnline.UserControls;

namespace CrmToOnline
{
    public class LicenceForm : Form
    {
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent runs first, so the docked control is added to a form that is already
        /// sized.
        /// </summary>
        public LicenceForm(TargetCrmConnection target)
        {
            InitializeComponent();
            Controls.Add(new LicenceControl(target) { Dock = DockStyle.Fill });
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The window icon is loaded from the form's resource file.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenceForm));
            this.SuspendLayout();
            // 
            // LicenceForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "LicenceForm";
            Text = "Licence";
            ResumeLayout(false);

        }

        #endregion

    }
}
