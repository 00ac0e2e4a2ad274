/*
 * Carries Windows Installer properties from an immediate custom action into the deferred phase.
 * SessionDataToProperty reads each named session property, doubles any ';' and joins "KEY=value"
 * pairs with ';' into the CADEFERREDVARIABLES property; the two password properties are first
 * encrypted by ProtectData. ReadDeferredVariablesFromCustomActionData takes the parsed
 * CustomActionData, copies each entry into a static property and decrypts the passwords with
 * GetSecretString. Both directions use the AES key and IV that the static constructor derives from
 * the system volume's serial number and the machine name, so the protected text depends on both.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace BranoVex
{
    /// <summary>
    /// Static state shared by the immediate and deferred custom actions; the public properties have
    /// private setters and are assigned only in ReadDeferredVariablesFromCustomActionData.
    /// </summary>
    public static class PostDeferredVariablesHelper
    {

        /// <summary>
        /// 32-byte AES-256 key set once by the static constructor; ProtectData and GetSecretString
        /// must both use this same value.
        /// </summary>
        private static Byte[] HostKey;
        /// <summary>
        /// 16-byte IV, one AES block; because it is fixed, the same secret encrypts to the same
        /// bytes on a given host.
        /// </summary>
        private static Byte[] HostIV;

        /// <summary>
        /// WorkingDir
        /// </summary>
        public static string WorkingDir { get; private set; }
        /// <summary>
        /// WorkingShareDir
        /// </summary>
        public static string WorkingShareDir { get; private set; }
        /// <summary>
        /// WorkingServiceDir
        /// </summary>
        public static string WorkingServiceDir { get; private set; }
        /// <summary>
        /// LegacyWorkingDir
        /// </summary>
        public static string LegacyWorkingDir { get; private set; }
        /// <summary>
        /// Drive
        /// </summary>
        public static string Drive { get; private set; }
        /// <summary>
        /// DriveDirectorySuffix
        /// </summary>
        public static string DriveDirectorySuffix { get; private set; }
        /// <summary>
        /// InstallationTrackingUrl
        /// </summary>
        public static string InstallationTrackingUrl { get; private set; }
        /// <summary>
        /// InstallationForwarderTrackingUrl
        /// </summary>
        public static string InstallationForwarderTrackingUrl { get; private set; }
        /// <summary>
        /// ActivationUrl
        /// </summary>
        public static string ActivationUrl { get; private set; }
        /// <summary>
        /// InstallationTrackingLogFilePath
        /// </summary>
        public static string InstallationTrackingLogFilePath { get; private set; }
        /// <summary>
        /// InstallInstanceId
        /// </summary>
        public static string InstallInstanceId { get; private set; }
        /// <summary>
        /// ActivationCode
        /// </summary>
        public static string ActivationCode { get; private set; }
        /// <summary>
        /// CompanyId
        /// </summary>
        public static string CompanyId { get; private set; }
        /// <summary>
        /// ProductVersion
        /// </summary>
        public static string ProductVersion { get; private set; }
        /// <summary>
        /// ProxyScript
        /// </summary>
        public static string ProxyScript { get; private set; }
        /// <summary>
        /// ProxyServer
        /// </summary>
        public static string ProxyServer { get; private set; }
        /// <summary>
        /// ProxyUserName
        /// </summary>
        public static string ProxyUserName { get; private set; }
        /// <summary>
        /// ProxyPassword
        /// </summary>
        public static string ProxyPassword { get; private set; }
        /// <summary>
        /// InstallDir
        /// </summary>
        public static string InstallDir { get; private set; }
        /// <summary>
        /// CommandPort
        /// </summary>
        public static string CommandPort { get; private set; }
        /// <summary>
        /// ProductName
        /// </summary>
        public static string ProductName { get; private set; }
        /// <summary>
        /// BuildNum
        /// </summary>
        public static string BuildNum { get; private set; }
        /// <summary>
        /// CultureInfoName
        /// </summary>
        public static string CultureInfoName { get; private set; }
        /// <summary>
        /// DCServiceAccountUser
        /// </summary>
        public static string DCServiceAccountUser { get; private set; }
        /// <summary>
        /// ForceCulture
        /// </summary>
        public static string ForceCulture { get; private set; }
        /// <summary>
        /// RunServiceAsLocalSystem
        /// </summary>
        public static string RunServiceAsLocalSystem { get; private set; }
        /// <summary>
        /// RunServiceAsAdminUser
        /// </summary>
        public static string RunServiceAsAdminUser { get; private set; }
        /// <summary>
        /// IgnoreServiceIdentityFailures
        /// </summary>
        public static string IgnoreServiceIdentityFailures { get; private set; }
        /// <summary>
        /// BypassGpoRestrictedGroupCheck
        /// </summary>
        public static string BypassGpoRestrictedGroupCheck { get; private set; }
        /// <summary>
        /// UpgradeFound
        /// </summary>
        public static string UpgradeFound { get; private set; }
        /// <summary>
        /// ProtectedPassword
        /// </summary>
        public static string ProtectedPassword { get; private set; }
        /// <summary>
        /// SameBuildFound
        /// </summary>
        public static string SameBuildFound { get; private set; }

        // Static constructor for calculating hostKey
        static PostDeferredVariablesHelper()
        {
            // Takes the drive part of the system directory, e.g. "C:\Windows\System32" gives "C:",
            // which is the form Win32_LogicalDisk uses for DeviceId.
            string diskLetter = Environment.SystemDirectory.Substring(0, 2);
            ManagementObject disk =
                new ManagementObject(@"Win32_LogicalDisk.DeviceId=""" + diskLetter + @"""");
            // Loads the WMI instance's properties before the reads below.
            disk.Get();
            // An exception here or below is raised inside the static constructor, so the first use
            // of the class fails with a TypeInitializationException.
            string diskSN = disk["VolumeSerialNumber"].ToString();
            string hostname = disk["SystemName"].ToString();
            // Rfc2898DeriveBytes rejects salts shorter than 8 bytes, so short names are padded,
            // e.g. "PC1" becomes "PC1*****".
            if (hostname.Length < 8)
            {
                hostname = hostname + new string('*', 8 - hostname.Length);
            }
            // PBKDF2 with the volume serial as password, the padded machine name as salt and 3000
            // iterations.
            Rfc2898DeriveBytes derivedBytes = new Rfc2898DeriveBytes(diskSN,
                Encoding.UTF8.GetBytes(hostname), 3000);
            // Successive GetBytes calls continue one output stream: the key is the first 32 bytes
            // and the IV the next 16, so swapping these two lines changes both values and existing
            // protected text no longer decrypts.
            HostKey = derivedBytes.GetBytes(32);
            HostIV = derivedBytes.GetBytes(16);
        }



        /// <summary>
        /// Fills the static properties from data passed to a deferred action and returns true; on
        /// any exception, e.g. a password that fails to decrypt, it logs and returns false, leaving
        /// properties set before the failure with their new values and later ones unchanged.
        /// </summary>
        public static bool ReadDeferredVariablesFromCustomActionData(string msiLogFileLocation, CustomActionData customActionData)
        {
            using (MethodLogging ml = new MethodLogging(msiLogFileLocation, "ReadDeferredVariablesFromCustomActionData"))
            {
                try
                {
                    WorkingDir = customActionData["WORKINGDIR"];
                    WorkingShareDir = customActionData["WORKINGSHAREDDIR"];
                    WorkingServiceDir = customActionData["WORKINGSERVICEDIR"];
                    LegacyWorkingDir = customActionData["LEGACYWORKINGDIR"];
                    Drive = customActionData["DRIVE"];
                    DriveDirectorySuffix = customActionData["DRIVEDIRECTORYSUFFIX"];
                    InstallationTrackingUrl = customActionData["INSTALLATIONTRACKINGURL"];
                    InstallationForwarderTrackingUrl = customActionData["INSTALLATIONFORWARDERTRACKINGURL"];
                    ActivationUrl = customActionData["ACTIVATIONURL"];
                    InstallationTrackingLogFilePath = customActionData["INSTALLATIONTRACKINGLOGFILEPATH"];
                    InstallInstanceId = customActionData["INSTALLINSTANCEID"];
                    ActivationCode = customActionData["ACTIVATIONCODE"];
                    CompanyId = customActionData["COMPANYID"];
                    // The mixed-case keys ProductVersion and ProductName must match the exact
                    // spelling written by SessionDataToProperty.
                    ProductVersion = customActionData["ProductVersion"];
                    ProxyScript = customActionData["PROXYSCRIPT"];
                    ProxyServer = customActionData["PROXYSERVER"];
                    ProxyUserName = customActionData["PROXYUSERNAME"];
                    // Reverses ProtectData; an empty stored value gives an empty string.
                    ProxyPassword = GetSecretString(customActionData["PROXYPASSWORD"]);
                    InstallDir = customActionData["INSTALLDIR"];
                    CommandPort = customActionData["COMMANDPORT"];
                    ProductName = customActionData["ProductName"];
                    BuildNum = customActionData["BUILDNUM"];
                    CultureInfoName = customActionData["CULTUREINFONAME"];
                    DCServiceAccountUser = customActionData["DCSERVICEACCOUNTUSER"];
                    ForceCulture = customActionData["FORCECULTURE"];
                    RunServiceAsLocalSystem = customActionData["RUNSERVICEASLOCALSYSTEM"];
                    RunServiceAsAdminUser = customActionData["RUNSERVICEASADMINUSER"];
                    IgnoreServiceIdentityFailures = customActionData["IGNORESERVICEIDENTITYFAILURES"];
                    BypassGpoRestrictedGroupCheck = customActionData["BYPASSGPORESTRICTEDGROUPCHECK"];
                    UpgradeFound = customActionData["UPGRADEFOUND"];
                    ProtectedPassword = GetSecretString(customActionData["PROTECTEDPASSWORD"]);
                    SameBuildFound = customActionData["SAMEBUILDFOUND"];
                    // Reached only after every assignment has succeeded.
                    return true;
                }
                catch (Exception e)
                {
                    ml.Log("An Error occured trying to read deferred variables from CustomDataAction", e);
                }
                return false;
            }
        }


        /// <summary>
        /// Builds one "KEY=value" pair; a null or empty property yields "KEY=", and only the value
        /// is escaped, not the key.
        /// </summary>
        private static string GenerateSessionString(Session session, string key)
        {
            string val = session[key];
            if (string.IsNullOrEmpty(val))
            {
                val = string.Empty;
            }
            else
            {
                // Doubles each ';' because the pairs are separated by single ';'; e.g. "a;b" under
                // PROXYSCRIPT becomes "PROXYSCRIPT=a;;b".
                val = val.Replace(";", ";;");
            }
            return key + "=" + val;
        }

        /// <summary>
        /// CustomActionAttribute for reading properties to store inside of deferred variables
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult SessionDataToProperty(Session session)
        {
            // Every key that ReadDeferredVariablesFromCustomActionData reads is written here with
            // the same spelling; adding a property means adding it in both places.
            using (MethodLogging ml = new MethodLogging(session["MsiLogFileLocation"], "SessionDataToProperty"))
            {
                try
                {
                    //init
                    ml.Log("Reading session information for storage in properties CADEFERREDVARIABLES");
                    StringBuilder sb = new StringBuilder();
                    // "{00}" is placeholder index 0 with a leading zero, the same as "{0}"; the
                    // trailing ';' separates this pair from the next.
                    sb.AppendFormat("{00};", GenerateSessionString(session, "WORKINGDIR"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "WORKINGSHAREDDIR"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "WORKINGSERVICEDIR"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "LEGACYWORKINGDIR"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "DRIVE"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "DRIVEDIRECTORYSUFFIX"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "INSTALLATIONTRACKINGURL"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "INSTALLATIONFORWARDERTRACKINGURL"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "ACTIVATIONURL"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "INSTALLATIONTRACKINGLOGFILEPATH"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "INSTALLINSTANCEID"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "ACTIVATIONCODE"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "COMPANYID"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "ProductVersion"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "PROXYSCRIPT"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "PROXYSERVER"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "PROXYUSERNAME"));
                    // Written without GenerateSessionString so the value goes through ProtectData
                    // first; an empty password yields "PROXYPASSWORD=", which GetSecretString
                    // turns back into an empty string.
                    sb.AppendFormat("PROXYPASSWORD={0};", ProtectData(session["PROXYPASSWORD"]).Replace(";", ";;"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "INSTALLDIR"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "COMMANDPORT"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "ProductName"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "BUILDNUM"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "CULTUREINFONAME"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "DCSERVICEACCOUNTUSER"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "FORCECULTURE"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "RUNSERVICEASLOCALSYSTEM"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "RUNSERVICEASADMINUSER"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "IGNORESERVICEIDENTITYFAILURES"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "BYPASSGPORESTRICTEDGROUPCHECK"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "UPGRADEFOUND"));
                    sb.AppendFormat("{00};", GenerateSessionString(session, "ZENTEVANSERVICEUSEREXISTS"));
                    sb.AppendFormat("PROTECTEDPASSWORD={0};", ProtectData(session["PROTECTEDPASSWORD"]).Replace(";", ";;"));
                    // The last pair has no trailing separator.
                    sb.AppendFormat("{00}", GenerateSessionString(session, "SAMEBUILDFOUND"));
                    session["CADEFERREDVARIABLES"] = sb.ToString();
                    // Logs only the length of the assembled string, not its contents.
                    ml.Log($"Updated properties CADEFERREDVARIABLES:len({sb.Length})");

                    return ActionResult.Success;
                }
                catch (Exception ex)
                {
                    ml.Log($"Exception storing session data into properties", ex);
                    // Returning Failure makes Windows Installer treat the custom action as failed.
                    return ActionResult.Failure;
                }
            }
        }
        
        /// <summary>
        /// Produces Base64 of a buffer laid out as a 4-byte ciphertext length, the AES-CBC
        /// ciphertext, then zero bytes up to a multiple of 16, with the whole buffer encrypted in
        /// place by ProtectedMemory.
        /// </summary>
        static string ProtectData(string secret)
        {
            // Empty or null input is returned as an empty string without encryption.
            if (string.IsNullOrEmpty(secret))
            {
                return string.Empty;
            }

            byte[] cipherTextBytes;

            using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
            {
                cryptoProvider.Key = HostKey;
                cryptoProvider.IV = HostIV;
                // Padding is left at the provider's default, PKCS7, which GetSecretString also
                // relies on.
                cryptoProvider.Mode = CipherMode.CBC;
                byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
                using (ICryptoTransform transform = cryptoProvider.CreateEncryptor())
                {
                    // With PKCS7 the ciphertext is always a non-zero multiple of 16 bytes, e.g. a
                    // 6-byte secret gives 16 bytes and a 16-byte secret gives 32.
                    cipherTextBytes = transform.TransformFinalBlock(secretBytes, 0, secretBytes.Length);
                }
            }

            int secretLength = cipherTextBytes.Length;
            // The length is stored in the machine's native byte order; GetSecretString reads it
            // back with BitConverter the same way.
            byte[] secretLengthBytes = BitConverter.GetBytes(secretLength);

            int protectedSize = secretLengthBytes.Length + secretLength;
            // ProtectedMemory.Protect needs a multiple of 16 bytes; since the ciphertext is
            // already one, 4 + 16k always leaves remainder 4, so 12 zero bytes are added, e.g. 20
            // becomes 32.
            if (protectedSize % 16 != 0)
            {
                protectedSize += 16 - (protectedSize % 16);
            }

            // A new array is zero-filled, so the bytes after the ciphertext are zeros.
            byte[] protectedBytes = new byte[protectedSize];

            Array.Copy(secretLengthBytes, protectedBytes, secretLengthBytes.Length);
            Array.Copy(cipherTextBytes, 0, protectedBytes, secretLengthBytes.Length, secretLength);

            // Encrypts the buffer in place; GetSecretString must unprotect with the same scope
            // before the length prefix can be read.
            ProtectedMemory.Protect(protectedBytes, MemoryProtectionScope.CrossProcess);

            return Convert.ToBase64String(protectedBytes);
        }


        /// <summary>
        /// Reverses ProtectData: decodes Base64, unprotects, reads the length prefix and decrypts
        /// just that many bytes, ignoring the zero padding; malformed Base64 or a different key or
        /// IV throws, which ReadDeferredVariablesFromCustomActionData catches.
        /// </summary>
        static string GetSecretString(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }

            byte[] protectedBytes;
            protectedBytes = Convert.FromBase64String(cipherText);

            // Decrypts the buffer in place, restoring the length prefix and ciphertext.
            ProtectedMemory.Unprotect(protectedBytes, MemoryProtectionScope.CrossProcess);

            // The first 4 bytes hold the ciphertext length written by ProtectData.
            int secretLength = BitConverter.ToInt32(protectedBytes, 0);
            using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
            {
                cryptoProvider.Mode = CipherMode.CBC;

                // Uses the same key and IV derived in the static constructor; the default PKCS7
                // padding matches the encryptor.
                using (ICryptoTransform transform = cryptoProvider.CreateDecryptor(HostKey, HostIV))
                {
                    // Starts at offset 4 to skip the length prefix and stops before the zero
                    // padding.
                    byte[] resultBytes = transform.TransformFinalBlock(protectedBytes, 4, secretLength); ;
                    // UTF-8 matches the encoding used in ProtectData.
                    return Encoding.UTF8.GetString(resultBytes);
                }
            }
        }
    }
}
