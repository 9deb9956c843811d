using System;
using System.Drawing;
using System.Windows.Forms;
using ConfigurationWizard.Resource;

namespace ConfigurationWizard
{
    /// <summary>
    /// The add-account wizard window: a welcome page (with the first-time warning when Receiver
    /// is the first product installed, and the "don't show again" check box), then a finish page.
    /// Its texts come from FTUResource; closing it ends the program.
    /// </summary>
    public class ConfigurationWizBase : Form
    {
        private readonly PictureBox logo;
        private readonly Label welcomeDescription;
        private readonly Label firstPageWarning;
        private readonly CheckBox doNotShowCheckBox;
        private readonly Button nextButton;
        private readonly Button cancelButton;
        private bool finishPage;

        public ConfigurationWizBase()
        {
            Text = FTUResource.ObrotroReceiver;
            Icon = FTUResource.dazzleSmall;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(525, 200);

            logo = new PictureBox
            {
                Image = Properties.Resources._000_Receiver_h32bit_32,
                Size = new Size(32, 32),
                Location = new Point(477, 110)
            };
            welcomeDescription = new Label
            {
                Name = "WellcomeDescription",
                Text = FTUResource.WellcomeDescription_Text,
                Location = FTUResource.WellcomeDescription_Location,
                MaximumSize = FTUResource.WellcomeDescription_MaximumSize,
                Size = FTUResource.WellcomeDescription_Size,
                AutoSize = true
            };
            firstPageWarning = new Label
            {
                Name = "FirstPage_Warning",
                Text = FTUResource.FirstPage_Warning_Text,
                Location = FTUResource.FirstPage_Warning_Location,
                MaximumSize = FTUResource.FirstPage_Warning_MaximumSize,
                Size = FTUResource.FirstPage_Warning_Size,
                AutoSize = false, // a fixed box that wraps its lines (Mono's AutoSize keeps one line)
                Visible = false
            };
            doNotShowCheckBox = new CheckBox
            {
                Name = "DoNotShow",
                Text = FTUResource.DoNotShowText,
                Location = new Point(19, 120),
                AutoSize = true
            };
            nextButton = new Button { Text = FTUResource.NextButtonText, Location = new Point(337, 160), Size = new Size(85, 27) };
            cancelButton = new Button { Text = FTUResource.CancelButtonText, Location = new Point(428, 160), Size = new Size(85, 27), DialogResult = DialogResult.Cancel };

            nextButton.Click += OnNext;
            // Shown with Application.Run, not ShowDialog: the button's DialogResult alone does not close it.
            cancelButton.Click += (sender, e) => Close();
            AcceptButton = nextButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { logo, welcomeDescription, firstPageWarning, doNotShowCheckBox, nextButton, cancelButton });
        }

        /// <summary>
        /// Started by the self-service plug-in: the window is titled for adding an account.
        /// </summary>
        public void setSSPTitle()
        {
            Text = FTUResource.AddAccount;
        }

        /// <summary>
        /// Receiver is the first product installed: the first-time warning is shown.
        /// </summary>
        public void SetFirstTime()
        {
            firstPageWarning.Visible = true;
        }

        /// <summary>
        /// The store configuration asks to hide the check box.
        /// </summary>
        public void HideCheckBox()
        {
            doNotShowCheckBox.Visible = false;
        }

        private void OnNext(object sender, EventArgs e)
        {
            if (finishPage)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            finishPage = true;
            welcomeDescription.Text = FTUResource.FinishWarningMainForAddAccount;
            firstPageWarning.Visible = false;
            doNotShowCheckBox.Visible = false;
            cancelButton.Visible = false;
            nextButton.Text = FTUResource.Finish;
        }
    }
}
