/*
 * Manages a product license kept as a password-protected zip archive whose entries hold
 * base64-encoded XML; the constructor loads that file when it exists. Activate and Remove both
 * call ComLicenseCall, which builds a ValidationContext and chooses a checker: a web request to a
 * license server when HasInternet is true, otherwise an offline HMAC comparison keyed by
 * MachineID. A successful activation writes registry entries, unpacks the archive into a folder
 * under local application data and sets a user environment variable pointing to it. Removal
 * deletes those first, whatever the server answers. Results reach the caller only through the
 * showMessage callback, using the message properties, so these and HasInternet must be set before
 * either call.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Ionic.Zip;
using Microsoft.Win32;

namespace TeeCalc_Engine
{
    public class TeeCalc_Engine
    {
        /// <summary>
        /// Built once in the constructor; both loading and InstallLicenseFolder read the archive
        /// from this path.
        /// </summary>
        private readonly string licenseFilePath;
        /// <summary>
        /// Stays null when no license file existed at construction. ValidateWithCallbackAsync and
        /// LicenseID branch on this null.
        /// </summary>
        private readonly XmlDocument licenseDocument;
        /// <summary>
        /// Set only through HasInternet. CheckForInternetConnection does not update it, so the
        /// caller must assign its result.
        /// </summary>
        private bool hasInternet;
        private readonly bool isWindows;
        private readonly Action<bool> setInternet;
        private readonly Action<string> showMessage;

        private string successDeActivation;
        private string failureDeActivation;
        private string successActivation;
        private string failureActivation;
        private string callMsgActivation;
        private string callMsgDeActivation;

        /// <summary>
        /// The license path is startPath, the platform separator and a resource file name joined as
        /// plain strings. A missing file is not an error here; it only leaves licenseDocument null.
        /// </summary>
        public TeeCalc_Engine(string startPath, Action<bool> setInternet, Action<string> showMessage)
        {
            this.showMessage = showMessage;
            licenseFilePath = string.Concat(startPath, Path.DirectorySeparatorChar, ResourceStringTable.GetString(30816));
            this.setInternet = setInternet;
            isWindows = IsWindowsPlatform();
            if (File.Exists(licenseFilePath))
            {
                licenseDocument = LoadLicense(licenseFilePath);
            }
        }

        /// <summary>
        /// Reads the whole stream as base64 text, decodes it to UTF-8 and parses it as XML.
        /// Malformed base64 throws FormatException before any parsing starts.
        /// </summary>
        public XmlDocument GetXmlFromStream(Stream stream)
        {
            XmlDocument doc;
            using (StreamReader str = new StreamReader(stream))
            {
                byte[] encData_byte = Convert.FromBase64String(str.ReadToEnd());

                // Prohibiting DTDs and clearing the resolver stops the parser from fetching
                // external entities. Whitespace-only nodes are dropped, so node positions do not
                // depend on formatting.
                using (XmlTextReader reader = new XmlTextReader(new StringReader(Encoding.UTF8.GetString(encData_byte)))
                { WhitespaceHandling = WhitespaceHandling.None, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader);
                    doc = xmlDoc;
                }
            }
            return doc;
        }

        public bool HasInternet
        {
            get { return hasInternet; }
            // Also forwards the new value to the setInternet callback, so the UI can track the
            // chosen validation mode.
            set
            {
                hasInternet = value;
                setInternet?.Invoke(value);
            }
        }

        /// <summary>
        /// Builds a GET URL of base, licenseID, separator, MachineID, separator and an activate or
        /// deactivate segment, then compares the body with one expected string. Any exception is
        /// shown through showMessage and yields false.
        /// </summary>
        public async Task<bool> SteemaServerValidates(string licenseID, bool doActivation)
        {
            bool validated = false;
            string url = string.Concat(ResourceStringTable.GetString(30958), licenseID, ResourceStringTable.GetString(31891), MachineID(),
                ResourceStringTable.GetString(31891), doActivation ? ResourceStringTable.GetString(31960) : ResourceStringTable.GetString(31889));
            try
            {
                // This assignment is process-wide, so it affects every later ServicePointManager
                // connection in the application, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                using (StreamReader reader = new StreamReader(await client.OpenReadTaskAsync(new Uri(url, UriKind.Absolute))))
                {
                    // Exact string equality: a body that differs in any character, including
                    // trailing whitespace, counts as a failure.
                    validated = reader.ReadToEnd() == ResourceStringTable.GetString(31958);
                }
            }
            catch (Exception e)
            {
                showMessage?.Invoke(e.Message);
            }
            return validated;
        }

        /// <summary>
        /// The licenseId argument only fills ValidationContext.LicenseId. The online checker
        /// instead receives the ID read from the license XML.
        /// </summary>
        private async Task<bool> ComLicenseCall(bool doActivation, Func<XmlDocument> getValidLicense, string licenseId)
        {
            ValidationContext context = new ValidationContext
            {
                IsActivation = doActivation,
                LicenseId = licenseId,
                GetValidLicense = getValidLicense,
                Engine = this
            };
            if (HasInternet)
            {
                return await context.ValidateWithCallbackAsync(SteemaServerValidates);
            }
            return await context.ValidateWithCallbackAsync(context.CheckHashAsync);
        }

        /// <summary>
        /// Returns true when one resource URL can be opened and false on any exception. It does not
        /// change HasInternet.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            try
            {
                using (WebClient client = new WebClient())
                    using (client.OpenRead(ResourceStringTable.GetString(31030)))
                        return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On Windows, uses a WMI property. If that is empty or equals either of two resource
        /// values, a second WMI property is used instead. Elsewhere it joins platform, machine name
        /// and user name, e.g. "Unix", separator, host, separator, user.
        /// </summary>
        public string MachineID()
        {
            string machineHash;

            if (isWindows)
            {
                machineHash = GetWindowsID();
                if (string.IsNullOrEmpty(machineHash) || machineHash == ResourceStringTable.GetString(30990) || machineHash == ResourceStringTable.GetString(31081))
                {
                    machineHash = GetMachineID();
                }
            } else
            {
                machineHash = Environment.OSVersion.Platform + ResourceStringTable.GetString(31154) + Environment.MachineName + ResourceStringTable.GetString(31154) + Environment.UserName;
            }
            return machineHash;
        }

        /// <summary>
        /// Takes the property from the first instance only and stops. No instances gives an empty
        /// string. The result is upper-cased so the same machine always produces the same text.
        /// </summary>
        private string GetWindowsID()
        {
            string mid = string.Empty;
            ManagementClass mc = new ManagementClass(ResourceStringTable.GetString(31190));
            foreach (ManagementObject obj in mc.GetInstances())
            {
                mid = obj.Properties[ResourceStringTable.GetString(31270)].Value.ToString();
                break;
            }
            return mid.ToUpperInvariant();
        }

        private string GetMachineID()
        {
            string mid = string.Empty;
            ManagementClass mc = new ManagementClass(ResourceStringTable.GetString(31259));
            foreach (ManagementObject obj in mc.GetInstances())
            {
                mid = obj.Properties[ResourceStringTable.GetString(31351)].Value.ToString();
                break;
            }
            return mid.ToUpperInvariant();
        }

        /// <summary>
        /// Clears values under two LocalMachine keys and deletes subtrees under two ClassesRoot
        /// keys. Keys that cannot be opened are skipped by the helpers.
        /// </summary>
        private void UnregisterWindows()
        {
            if (isWindows)
            {
                RemoveRegistryValue(Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(31317), true));
                RemoveRegistryValue(Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(31308), true));
                DeleteRegistrySubKey(Registry.ClassesRoot.OpenSubKey(ResourceStringTable.GetString(31415), true));
                DeleteRegistrySubKey(Registry.ClassesRoot.OpenSubKey(ResourceStringTable.GetString(31409), true));
            }
        }

        /// <summary>
        /// Opens the keys for writing. Under LocalMachine this usually needs administrator rights,
        /// and OpenSubKey can return null, which the helpers treat as nothing to do.
        /// </summary>
        private void SelfRegisterWindows()
        {
            if (isWindows)
            {
                WriteRegistryKeys(Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(31391), true));
                WriteRegistryKeys(Registry.LocalMachine.OpenSubKey(ResourceStringTable.GetString(31382), true));
                CreateRegistryDefault(Registry.ClassesRoot.OpenSubKey(ResourceStringTable.GetString(31361), true));
                CreateRegistryDefault(Registry.ClassesRoot.OpenSubKey(ResourceStringTable.GetString(31483), true));
            }
        }

        /// <summary>
        /// Verifies an RSA signature over the UTF-8 bytes of one node's OuterXml, using a signature
        /// and a CSP-format public key held in other nodes of the same document. A missing node
        /// makes SelectSingleNode return null, and the call then throws.
        /// </summary>
        public bool VerifyKey(XmlDocument license)
        {
            string xmlString = license.SelectSingleNode(ResourceStringTable.GetString(31465)).OuterXml;
            byte[] sigData = Convert.FromBase64String(license.SelectSingleNode(ResourceStringTable.GetString(31455)).InnerText);
            byte[] pubKey = Convert.FromBase64String(license.SelectSingleNode(ResourceStringTable.GetString(31438)).InnerText);

            byte[] encoded = Encoding.UTF8.GetBytes(xmlString);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(pubKey);

                // The hash name is mapped to its OID for VerifyData. A mismatch returns false
                // instead of throwing.
                return rsa.VerifyData(encoded, CryptoConfig.MapNameToOID(ResourceStringTable.GetString(31428)), sigData);
            }
        }

        /// <summary>
        /// The loaded file always takes priority. The callback is invoked only when no file was
        /// loaded, and null is returned when neither source gives a document.
        /// </summary>
        public string LicenseID(Func<XmlDocument> getValidLicense)
        {
            XmlDocument resultDoc = licenseDocument;
            if (resultDoc != null)
            {
                return licenseDocument.SelectSingleNode(ResourceStringTable.GetString(31549)).Attributes[ResourceStringTable.GetString(31539)].Value;
            }
            XmlDocument xmlDocument = getValidLicense != null ? getValidLicense() : null;
            if (xmlDocument != null)
            {
                return xmlDocument.SelectSingleNode(ResourceStringTable.GetString(31549)).Attributes[ResourceStringTable.GetString(31539)].Value;
            }
            return null;
        }

        /// <summary>
        /// Removes the local folder and registry entries before contacting the checker, so the
        /// local state is gone even when deactivation is reported as failed.
        /// </summary>
        public async Task Remove(Func<XmlDocument> getValidLicense, string password)
        {
            RemoveLicenseFolder();
            UnregisterWindows();
            if (await ComLicenseCall(false, getValidLicense, password))
            {
                showMessage?.Invoke(SuccessDeActivation);
                return;
            }
            showMessage?.Invoke(FailureDeActivation);
        }

        public string SuccessDeActivation
        {
            get { return successDeActivation; }
            set { successDeActivation = value; }
        }

        public string FailureDeActivation
        {
            get { return failureDeActivation; }
            set { failureDeActivation = value; }
        }

        public string SuccessActivation
        {
            get { return successActivation; }
            set { successActivation = value; }
        }

        public string FailureActivation
        {
            get { return failureActivation; }
            set { failureActivation = value; }
        }

        public string CallMsgActivation
        {
            get { return callMsgActivation; }
            set { callMsgActivation = value; }
        }

        public string CallMsgDeActivation
        {
            get { return callMsgDeActivation; }
            set { callMsgDeActivation = value; }
        }

        /// <summary>
        /// Unregisters first so old entries are cleared. On success it registers again, unpacks the
        /// license folder and passes licenseFilePath to deliverLicense before the success message.
        /// </summary>
        public async Task Activate(Action<string> deliverLicense, Func<XmlDocument> getValidLicense, string password)
        {
            UnregisterWindows();
            if (await ComLicenseCall(true, getValidLicense, password))
            {
                SelfRegisterWindows();
                InstallLicenseFolder();
                deliverLicense?.Invoke(licenseFilePath);
                showMessage?.Invoke(SuccessActivation);
                return;
            }
            showMessage?.Invoke(FailureActivation);
        }

        private XmlDocument LoadLicense(string archivePath)
        {
            return GetXmlFromStream(ExtractArchive(archivePath));
        }

        /// <summary>
        /// Extracts every entry, one after another, into a single memory stream. The position is
        /// reset to 0 so GetXmlFromStream reads from the start and not from the end.
        /// </summary>
        private static MemoryStream ExtractArchive(string archivePath)
        {
            MemoryStream result = new MemoryStream();
            using (ZipFile zip = ZipFile.Read(archivePath))
            {
                zip.Password = ResourceStringTable.GetString(31536);
                foreach (ZipEntry ent in zip)
                    ent.Extract(result);
            }
            result.Position = 0;
            return result;
        }

        /// <summary>
        /// All four Windows platform IDs count; Unix and MacOSX do not, which turns off the WMI,
        /// registry and folder steps.
        /// </summary>
        internal static bool IsWindowsPlatform()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            return platform == PlatformID.Win32NT || platform == PlatformID.Win32S || platform == PlatformID.WinCE || platform == PlatformID.Win32Windows;
        }

        /// <summary>
        /// Deletes one named value from one subkey only when both exist, so a repeated call does
        /// nothing.
        /// </summary>
        internal static void RemoveRegistryValue(RegistryKey parent)
        {
            if (parent != null)
            {
                RegistryKey keyClasses = parent.OpenSubKey(ResourceStringTable.GetString(31515), true);
                if (keyClasses != null && keyClasses.GetValue(ResourceStringTable.GetString(31614)) != null)
                {
                    keyClasses.DeleteValue(ResourceStringTable.GetString(31614));
                }
            }
        }

        /// <summary>
        /// Deletes the whole subtree only when it exists; DeleteSubKeyTree would otherwise throw.
        /// </summary>
        internal static void DeleteRegistrySubKey(RegistryKey parent)
        {
            if (parent != null && parent.OpenSubKey(ResourceStringTable.GetString(31599)) != null)
            {
                parent.DeleteSubKeyTree(ResourceStringTable.GetString(31599));
            }
        }

        internal static void WriteRegistryDefault(RegistryKey key)
        {
            key.SetValue(ResourceStringTable.GetString(31560), ResourceStringTable.GetString(31673));
        }

        /// <summary>
        /// SetValue with a bool infers a string kind, so those two values are stored as the text
        /// "True". The other two are explicit DWORD zeros.
        /// </summary>
        internal static void WriteRegistryFlags(RegistryKey key)
        {
            key.SetValue(ResourceStringTable.GetString(31625), true);
            key.SetValue(ResourceStringTable.GetString(31731), 0, RegistryValueKind.DWord);
            key.SetValue(ResourceStringTable.GetString(31740), 0, RegistryValueKind.DWord);
            key.SetValue(ResourceStringTable.GetString(31718), true);
        }

        /// <summary>
        /// An existing subkey only gets its default value rewritten. The flags are written only
        /// when the subkey is newly created.
        /// </summary>
        internal static void WriteRegistryKeys(RegistryKey parent)
        {
            if (parent != null)
            {
                RegistryKey keyClasses = parent.OpenSubKey(ResourceStringTable.GetString(31703), true);
                if (keyClasses != null)
                {
                    WriteRegistryDefault(keyClasses);
                }
                else
                {
                    keyClasses = parent.CreateSubKey(ResourceStringTable.GetString(31703));
                    if (keyClasses != null)
                    {
                        WriteRegistryDefault(keyClasses);
                        WriteRegistryFlags(keyClasses);
                    }
                }
            }
        }

        internal static void CreateRegistryDefault(RegistryKey parent)
        {
            if (parent != null)
            {
                // An empty name sets the key's default value. CreateSubKey opens the subkey when
                // it already exists.
                parent.CreateSubKey(ResourceStringTable.GetString(31802)).SetValue("", ResourceStringTable.GetString(31758));
            }
        }

        /// <summary>
        /// The resource string is appended directly to the local application data path, so it must
        /// begin with its own separator. Setting the user variable to an empty string deletes it.
        /// </summary>
        private void RemoveLicenseFolder()
        {
            if (!isWindows)
            {
                return;
            }
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path += ResourceStringTable.GetString(31863);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Environment.SetEnvironmentVariable(ResourceStringTable.GetString(31846), "", EnvironmentVariableTarget.User);
        }

        /// <summary>
        /// Deletes any existing folder and recreates it, so files from an earlier activation do not
        /// survive. Every archive entry is then written into one file.
        /// </summary>
        private void InstallLicenseFolder()
        {
            if (!isWindows)
            {
                return;
            }
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path += ResourceStringTable.GetString(31833);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            path += ResourceStringTable.GetString(31816);
            using (FileStream str = File.Create(path))
            {
                using (ZipFile zip = ZipFile.Read(licenseFilePath))
                {
                    zip.Password = ResourceStringTable.GetString(31925);
                    foreach (ZipEntry ent in zip)
                        ent.Extract(str);
                }
            }
            // A user-level variable is stored persistently for the user. Processes already
            // running, including this one, do not see it through their inherited environment.
            Environment.SetEnvironmentVariable(ResourceStringTable.GetString(31904), path, EnvironmentVariableTarget.User);
        }

        /// <summary>
        /// Holds the state of one activation or deactivation request so the checker methods can
        /// reach the engine, the mode and the ID given by the caller.
        /// </summary>
        private sealed class ValidationContext
        {
            public TeeCalc_Engine Engine;
            public string LicenseId;
            public bool IsActivation;
            public Func<XmlDocument> GetValidLicense;

            /// <summary>
            /// Key is a resource prefix plus MachineID; data is another prefix plus the input. The
            /// Base64 of a 32-byte SHA-256 digest is always 44 characters, so only a 44-character
            /// LicenseId can match.
            /// </summary>
            internal string ComputeHmac(string input)
            {
                string keyPrefix = ResourceStringTable.GetString(30892);
                string dataPrefix = ResourceStringTable.GetString(30923);
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(string.Concat(keyPrefix, Engine.MachineID()))))
                {
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(dataPrefix, input))));
                }
            }

            /// <summary>
            /// The activation parameter is not used; the message is chosen from IsActivation. An
            /// empty LicenseId shows the call-in message and fails without hashing.
            /// </summary>
            internal async Task<bool> CheckHashAsync(string input, bool activation)
            {
                if (string.IsNullOrEmpty(LicenseId))
                {
                    Engine.showMessage?.Invoke(IsActivation ? Engine.CallMsgActivation : Engine.CallMsgDeActivation);
                    return await Task.FromResult(false);
                }
                return await Task.FromResult(ComputeHmac(input) == LicenseId);
            }

            /// <summary>
            /// With a loaded file, the file's license ID is always checked. Without one, activation
            /// fails at once. Deactivation then asks GetValidLicense for an ID, and an empty ID
            /// gives false.
            /// </summary>
            internal async Task<bool> ValidateWithCallbackAsync(Func<string, bool, Task<bool>> checker)
            {
                if (Engine.licenseDocument != null)
                {
                    string fileLicenseId = Engine.LicenseID(null);
                    if (!string.IsNullOrEmpty(fileLicenseId))
                    {
                        return await checker(fileLicenseId, IsActivation);
                    }
                    return false;
                }
                if (IsActivation)
                {
                    return false;
                }
                string licenseId = Engine.LicenseID(GetValidLicense);
                if (!string.IsNullOrEmpty(licenseId))
                {
                    return await checker(licenseId, IsActivation);
                }
                return false;
            }
        }
    }
}
