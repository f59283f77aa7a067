/*
 * Checks the licence engine from a fresh temporary start path where no licence archive exists, so
 * activation and removal both take their failure paths. Each test builds its engine through
 * NewEngine, which routes reported messages into the shared list, so assertions can tell exactly
 * which configured text came back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TeeCalc.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so this list starts empty every time.
        /// </summary>
        private readonly List<string> messages = new List<string>();

        private TeeCalc_Engine.TeeCalc_Engine NewEngine()
        {
            // A new path: no licence archive stands there.
            string startPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The first callback ignores the connection state, and the second appends each
            // reported message to messages.
            return new TeeCalc_Engine.TeeCalc_Engine(startPath, hasInternet => { }, messages.Add)
            {
                // Each outcome gets its own text, so an assertion can tell which branch reported.
                FailureActivation = "activation failed",
                FailureDeActivation = "deactivation failed",
                SuccessActivation = "activated",
                SuccessDeActivation = "deactivated",
                CallMsgActivation = "call to activate",
                CallMsgDeActivation = "call to deactivate"
            };
        }

        [Fact]
        public async Task ActivateWithoutLicenseArchiveFails()
        {
            bool delivered = false;
            // The flag records whether the first callback ran, and it must stay false when
            // activation fails.
            await NewEngine().Activate(path => delivered = true, () => null, "code");
            Assert.Equal(new[] { "activation failed" }, messages);
            Assert.False(delivered);
        }

        [Fact]
        public async Task RemoveWithCancelledLicenseFails()
        {
            await NewEngine().Remove(() => null, "code");
            Assert.Equal(new[] { "deactivation failed" }, messages);
        }

        [Fact]
        public void GetXmlFromStreamReadsBase64Xml()
        {
            string xml = "<license id=\"L-42\"><owner>\u00c1gata</owner></license>";
            // The stream holds ASCII Base64 of UTF-8 bytes, and the non-ASCII owner name checks
            // that decoding keeps UTF-8.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))));
            var doc = NewEngine().GetXmlFromStream(stream);
            Assert.Equal("license", doc.DocumentElement.Name);
            Assert.Equal("L-42", doc.DocumentElement.GetAttribute("id"));
            Assert.Equal("\u00c1gata", doc.DocumentElement.InnerText);
        }

        [Fact]
        public void MachineIdOffWindowsJoinsPlatformMachineAndUser()
        {
            // The expected layout puts the platform first, the machine name inside and the user
            // name last.
            string id = NewEngine().MachineID();
            Assert.StartsWith(Environment.OSVersion.Platform.ToString(), id);
            Assert.Contains(Environment.MachineName, id);
            Assert.EndsWith(Environment.UserName, id);
        }
    }
}
