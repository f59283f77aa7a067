/*
 * Drives the licence window through its connection states. After Show, the form's Load starts a
 * connection check that finds no server, and the test waits for that result. SetHasInternet then
 * switches the form between its online and offline layouts. After each switch the test checks the
 * controls' visibility, check state and enabled state, and the window caption.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TeeCalc.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartsOfflineAndSwitchesWithTheConnection()
        {
            using (var form = new TeeCalc_Lic.TeeCalc())
            {
                var offlineMode = (CheckBox)form.Controls["OfflineMode"];
                // Controls[name] ignores case and would find the LicenseID button.
                var licenseId = form.Controls.OfType<TextBox>().Single();
                form.Show();
                // Load starts the connection check, which finds no server here.
                DateTime deadline = DateTime.Now.AddSeconds(20);
                // DoEvents handles queued window messages, so the form can update while this UI
                // thread waits, up to a 20-second limit.
                while (offlineMode.Enabled && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                }
                Assert.Equal("License Activation - offline", form.Text);

                // Online hides the manual ID box, unticks OfflineMode and lets the user change it.
                form.SetHasInternet(true);
                Assert.False(licenseId.Visible);
                Assert.False(offlineMode.Checked);
                Assert.True(offlineMode.Enabled);
                Assert.Equal("License Activation - online", form.Text);

                // Offline shows the ID box and its label, locks OfflineMode ticked, and keeps both
                // buttons usable.
                form.SetHasInternet(false);
                Assert.True(licenseId.Visible);
                Assert.True(form.Controls["label1"].Visible);
                Assert.True(offlineMode.Checked);
                Assert.False(offlineMode.Enabled);
                Assert.True(form.Controls["Activate"].Enabled);
                Assert.True(form.Controls["DeActivate"].Enabled);
                Assert.Equal("License Activation - offline", form.Text);
            }
        }
    }
}
