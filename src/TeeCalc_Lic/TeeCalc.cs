/*
 * A Windows Forms front end for a license engine, which the constructor builds with the startup
 * path, this form's connectivity and message-box callbacks, and localized messages. Button
 * handlers pass the engine the typed license id and a delegate that asks for a key XML file. On
 * load, a background check sets the engine's HasInternet flag, which the offline checkbox can also
 * change. Two handlers create or extract a password-protected zip.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using Ionic.Zip;

namespace TeeCalc_Lic
{
    public partial class TeeCalc : Form
    {
        private TeeCalc_Engine.TeeCalc_Engine _TeeCalc_Engine;

        public TeeCalc()
        {
            _TeeCalc_Engine = new TeeCalc_Engine.TeeCalc_Engine(Application.StartupPath, SetHasInternet, ShowMessageBox)
            {
                CallMsgActivation = strings.CallMsgActivation,
                CallMsgDeActivation = strings.CallMsgDeActivation,
                FailureActivation = strings.FailureActivation,
                FailureDeActivation = strings.FailureDeActivation,
                SuccessActivation = strings.SuccessActivation,
                SuccessDeActivation = strings.SuccessDeActivation
            };

            InitializeComponent();

            this.Text = strings.Title;
        }

        /// <summary>
        /// If the save dialog is cancelled, the zip is never opened; otherwise every entry is
        /// extracted into a stream opened on the same chosen file.
        /// </summary>
        public void DeliverLicense(string zipPath)
        {
            if (this.saveFileDialog1.ShowDialog() != DialogResult.OK) { return; }
            using (var zip = Ionic.Zip.ZipFile.Read(zipPath))
            {
                // Set password
                zip.Password = "Tee+Sistemas";

                // Unzip all files to the Browse selected path
                foreach (var entry in zip)
                    using (var stream = saveFileDialog1.OpenFile())
                        entry.Extract(stream);
            }
        }

        private async void Activate_Click(object sender, EventArgs e)
        {
            await _TeeCalc_Engine.Activate(DeliverLicense, GetXmlFromUserDefinedFile, licenseId.Text);
        }

        private void MachineID_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(_TeeCalc_Engine.MachineID());
        }

        private void close_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns null both when the dialog is cancelled and when the engine rejects the key.
        /// </summary>
        private XmlDocument GetXmlFromUserDefinedFile()
        {
            if (openFileDialog1.ShowDialog() != DialogResult.OK) { return null; }
            var xml = _TeeCalc_Engine.GetXmlFromStream(openFileDialog1.OpenFile());
            if (_TeeCalc_Engine.VerifyKey(xml))
            {
                return xml;
            }
            return null;
        }

        private void LicenseID_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(_TeeCalc_Engine.LicenseID(GetXmlFromUserDefinedFile));
        }

        /// <summary>
        /// Invoke runs both updates on the UI thread, so this can be called from a background
        /// thread. Offline shows the license-id box and label, checks the offline box and locks it.
        /// </summary>
        public void SetHasInternet(bool hasInternet)
        {
            void SetHasInternetInternal() => Text = hasInternet ? strings.OnlineTitle : strings.OfflineTitle;
            void SetHasInternetUI()
            {
                licenseId.Visible = !hasInternet;
                label1.Visible = !hasInternet;
                // A change here raises OfflineMode_CheckedChanged, which writes the inverse back
                // into HasInternet.
                OfflineMode.Checked = !hasInternet;
                Activate.Enabled = true;
                DeActivate.Enabled = true;
                OfflineMode.Enabled = hasInternet;
            }

            Invoke(new Action(SetHasInternetInternal));
            Invoke(new Action(SetHasInternetUI));
        }

        public void ShowMessageBox(string message)
        {
            MessageBox.Show(message, strings.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }


        /// <summary>
        /// The connectivity check runs on a thread-pool thread so the form stays responsive.
        /// </summary>
        private async void TeeCalc_Load(object sender, EventArgs e)
        {
            await System.Threading.Tasks.Task.Run(new Action(CheckInternetConnection));
        }

        private void CheckInternetConnection()
        {
            try
            {
                this.Invoke(new Action(SetCheckingTitle));
                // If the check throws, the message is shown and HasInternet keeps its earlier
                // value.
                _TeeCalc_Engine.HasInternet = _TeeCalc_Engine.CheckForInternetConnection();
            }
            catch (Exception ex)
            {
                ShowMessageBox(ex.Message);
            }
        }

        private void SetCheckingTitle()
        {
            this.Text = strings.CheckingTitle;
        }

        private async void DeActivate_Click(object sender, EventArgs e)
        {
            await _TeeCalc_Engine.Remove(GetXmlFromUserDefinedFile, licenseId.Text);
        }

        private void OfflineMode_CheckedChanged(object sender, EventArgs e)
        {
            // Checked means offline, so HasInternet is stored as the inverse.
            _TeeCalc_Engine.HasInternet = !OfflineMode.Checked;
        }

        private void deliverLicense_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog() != DialogResult.OK) { return; }
            using (var zip = new ZipFile())
            {
                // Set password
                zip.Password = "Tee+Sistemas";

                // Include selected file
                zip.AddFile(this.openFileDialog1.FileName, "");

                // The zip goes beside the chosen file under a fixed name, with the file at the
                // archive root because the entry path is empty.
                zip.Save(System.IO.Path.GetDirectoryName(this.openFileDialog1.FileName) + System.IO.Path.DirectorySeparatorChar + "teecalckey.zip");
            }
        }
    }
}
