/*
 * Decides whether a vendor module may run on this machine by combining a locally cached, encrypted
 * license record with a check against a license web service. CheckLicense(string...) keeps one
 * LicenseInfo per vendor and module. On the first call for a key, a cache hit returns at once and
 * starts ServerCheckLicense on a pool thread; a miss calls the server synchronously. Each request
 * is sealed with a fresh TripleDES key and IV, which are RSA-encrypted into a length-prefixed
 * session key. The reply is decrypted with that same TripleDES instance, then parsed by
 * ReadLicense and checked by ValidateLicense. HandleLicenseInfo writes the result to the KeyStore
 * and queues the matching dialog on the platform's invoker.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Services;
using NinjaTrader.Indicator;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Final
{
    internal class FinalLicenseClient
    {
        private const bool enableOutputDebugString = false;


        /// <summary>
        /// RSA public key loaded by CreateRSACryptoServiceProvider to encrypt the per-request
        /// TripleDES key and IV that are sent to the server.
        /// </summary>
        private const string clientKey = "<RSAKeyValue><Modulus>moPEZ05nMO1NMsg5i8ompYgJTMLAVfNHK+vr7HIVb+PPpURDlMm9arbI+b+D78w06aA06H+Kj6S6/F332JEWyl5Pf1srlnRFS9R2rI0a8XbIeG9ox+X5dGrugz9DqctJ+IJSj2ouL0cBuV3MV5Gg56DA5qfgZEsCY0bu4Qgi0Xc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Key XML loaded in GetCachedLicense to decrypt a cached entry's session key. It has to
        /// hold the private half matching clientKey2; otherwise decryption throws and every cache
        /// lookup returns false.
        /// </summary>
        private const string serverKey2 = "RSA_PRIVATE_KEY_XML_PLACEHOLDER";

        /// <summary>
        /// Public key used by LicStore_SaveLicense to seal the TripleDES key and IV of each entry
        /// written to the KeyStore.
        /// </summary>
        private const string clientKey2 = "<RSAKeyValue><Modulus>uF/0BNXoPHhpEd2r7hazI/1NlimcB9aM9S1CtwUoUx6q0MStQLD8N7L0XgK/D0Ps2F8iAg+r+C3eNyy3f2Zi0g/q1o+maWo5tAr8xMKQb8Dp5f3WMxf8D8ECI0Nyw69lnwzC1520JBJFRj4xUKiynnjM/YuHFx84ccVagxPaQOc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static FinalLicenseClient finalLicenseClient;

        string saleMessageFile;
        KeyStore keyStore;
        /// <summary>
        /// When true, CheckLicense(LicenseInfo) skips the cache and always asks the server. The
        /// field is static, so it affects every instance.
        /// </summary>
        internal static bool disableCache;

        AuthenticationService service;
        /// <summary>
        /// Created lazily by the first ServerCheckLicense call and reused by later calls.
        /// </summary>
        RSACryptoServiceProvider rsaCryptoServiceProvider;

        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern void OutputDebugString(string lpOutputString);
        /// <summary>
        /// The message goes through string.Format, so literal braces that are not placeholders
        /// throw FormatException.
        /// </summary>
        private void log(string msg, params object[] args)
        {
            logger.LogMessage("INFO", string.Format(msg, args));
        }

        /// <summary>
        /// Overwritten by the constructor argument. ValidateLicense and GetCachedLicense compare it
        /// with the machine IDs returned by the server and stored in the cache.
        /// </summary>
        internal string machineID = "xxx";
        string url1 = "http://license.vendor.example/Services/LicenseAPI.asmx";
        string url1Test = "http://localhost:57629/Services/LicenseAPI.asmx";

        /// <summary>
        /// Win32 INI reader that ShowSaleMessage uses to look up which sale message was already
        /// acknowledged.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(
        string section,
        string key,
        string def,
        System.Text.StringBuilder retVal,
            int size,
            string filePath);

        /// <summary>
        /// Results keyed by the upper-cased, trimmed vendorCode followed by moduleName. Entries are
        /// never removed, so later calls for a module reuse the stored LicenseInfo instead of
        /// starting another check.
        /// </summary>
        Dictionary<string, LicenseInfo> licenseResults = new Dictionary<string, LicenseInfo>();
        Logger logger = new Logger("License", "License", "License");
        public string debugIndo = "";

        internal FinalLicenseClient(string fileName, string machineID)
        {
            // saleMessage.ini is placed in the same directory as the KeyStore file given as
            // fileName.
            saleMessageFile = new FileInfo(fileName).Directory.FullName + @"\saleMessage.ini";
            


            if (machineID == "EZ:19BC797AEA211C1CB1527162106BB7BA")
            {
                log("License: Use Test URL[{0}]", url1);
            }

            keyStore = new KeyStore(fileName);
            this.machineID = machineID;
            service = new AuthenticationService();
            // The service URL is set again before each call in ServerCheckLicense and
            // ServerActivateMachine.
            service.Url = url1;
            service.AllowAutoRedirect = true;
            log("Create FinalLicenseClient: KeyStore: {0} URL:{1} SaleINI {2}", fileName, url1, saleMessageFile);
              
        }

        /// <summary>
        /// Returns whether the module may run. The LicenseInfo is created and registered inside the
        /// dictionary lock before the server is contacted. Concurrent callers for the same key
        /// therefore find the entry and take the reuse branch, which reads the result under its own
        /// lock.
        /// </summary>
        internal bool CheckLicense(string vendorCode, string moduleName, string studyType, string studyName, string emailAddreess, string webAddress, double version, out string errorMessage, out string saleComments, EventHandler chartReload)
        {
            // Example: " ab " and "Mod" give "ABMOD". Without a separator, "A"+"BC" and "AB"+"C"
            // share one entry.
            string key = vendorCode.ToUpper().Trim() + moduleName.ToUpper().Trim();
            bool doServerCheck = false;
            LicenseInfo result;
            lock (licenseResults)
            {
                if (!licenseResults.TryGetValue(key, out result))
                {
                    log("New CheckLicense request {0} {1} {2}", vendorCode, moduleName, studyType);
                    doServerCheck = true;
                    result = new LicenseInfo();
                    result.vendorCode = vendorCode;
                    result.moduleName = moduleName;
                    result.machineID = machineID;
                    result.studyType = studyType;
                    result.studyName = studyName;
                    result.emailAddress = emailAddreess;
                    result.webAddress = webAddress;
                    result.version = version;
                    // Only the handler passed on the first call for a key is attached; handlers
                    // passed on later calls are not used.
                    result.ChartReload += chartReload;
                    licenseResults.Add(key, result);
                }
            }
            if (!doServerCheck)
            {
                lock (result)
                {
                    // A cache-sourced result that is still flagged handled gets handled here.
                    // HandleLicenseInfo clears cached, so later calls skip this step.
                    if (result.cached && result.handled)
                        HandleLicenseInfo(result);

                    // In this branch errorMessage is just result.message, without the
                    // internalError prefix used in the first-call branch.
                    errorMessage = result.message;
                    saleComments = result.saleComments;
                    return CanRun(result);
                }
            }
            else
            {
                log("Call CheckLicense");
                CheckLicense(result);
                // After a cache hit the first call shows nothing; the server reply arrives later
                // on a pool thread.
                if (!result.cached)
                    HandleLicenseInfo(result);

                // Example: internalError null and message "OK" give ": OK", because Format renders
                // a null argument as empty.
                errorMessage = string.Format("{0}: {1}", result.internalError, result.message);
                saleComments = result.saleComments;
                return CanRun(result);
            }

        }
        void HandleLicenseInfo(LicenseInfo info)
        {
            // cached is cleared before the test, so the save always runs and later CanRun calls
            // depend on licenseStatus alone.
            info.cached = false;
            info.handled = true;
            if (!info.cached)
                LicStore_SaveLicense(info);

            // Dialogs are queued on the platform's synchronizing invoker because this method can
            // be reached from a worker thread.
            NinjaTrader.Cbi.Globals.SynchronizeInvoke.AsyncInvoke(new HandleLicenseInfoHandler(ShowNow), new object[] { info });

        }
        private delegate void HandleLicenseInfoHandler(LicenseInfo info);

        /// <summary>
        /// A sale message is shown only for Licensed or Trial with a non-empty message. Then a
        /// Trial with at least four days left shows nothing more. Error and Invalid get the error
        /// dialog, and any other non-Licensed status, Free included, gets the key-entry form.
        /// </summary>
        private void ShowNow(LicenseInfo info)
        {
            if (!string.IsNullOrEmpty(info.message))
            {
                if (info.licenseStatus == LicenseStatus.Licensed || info.licenseStatus == LicenseStatus.Trial)
                    ShowSaleMessage(info);


            }
            if (info.licenseStatus != LicenseStatus.Licensed)
            {
                if (info.licenseStatus == LicenseStatus.Trial)
                {
                    // Example: a trial expiring in 10 days returns here; one expiring in 2 days
                    // falls through to ShowTrialDialog.
                    if (info.expiryDate >= DateTime.Now.AddDays(4))
                        return;
                }
                if (info.licenseStatus == LicenseStatus.Error || info.licenseStatus == LicenseStatus.Invalid)
                    ShowErrorDialog(info);
                else
                    ShowTrialDialog(info);
            }
        }

        /// <summary>
        /// A cache-sourced result may run whatever its status. Otherwise only Licensed, Trial and
        /// Free may run, and Error, Invalid or any other value blocks.
        /// </summary>
        static bool CanRun(LicenseInfo info)
        {

            return (info.cached ||
                    info.licenseStatus == LicenseStatus.Licensed ||
                    info.licenseStatus == LicenseStatus.Trial ||
                    info.licenseStatus == LicenseStatus.Free);
        }

        /// <summary>
        /// Accepts a server certificate only when its public key string equals the embedded hex
        /// value; the chain and policy errors are ignored.
        /// </summary>
        static bool ValidateRemoteCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors policyErrors)
        {
            String pubKey = certificate.GetPublicKeyString();
            if (pubKey == "30818902818100D0EB2D360C3970B84FC95B40BE50891E8EF0A623A2576A81BEE82EA57C131F1A5EF69785F613ED88F8B8947E2A3197A320F671B159D519ABB04DEA6A3F25F1650B947D7FB71217AFAC15DBC8FA03AB115B37851396F3BA9B9AF6A18C72140E1D1D0A0FE9359E33CE4E34906DD1571D3F95021C4837DC0F143A1794B47E6CDF110203010001")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Tries the default key container first and, if that constructor throws, retries with the
        /// machine key store. Only the public key clientKey is loaded, so the provider can encrypt
        /// but not decrypt.
        /// </summary>
        public static RSACryptoServiceProvider CreateRSACryptoServiceProvider()
        {
            RSACryptoServiceProvider rsaCryptoServiceProvider = null;
            try
            {
                rsaCryptoServiceProvider = new RSACryptoServiceProvider(1024);
            }
            catch
            {
            }
            if (rsaCryptoServiceProvider == null)
            {
                CspParameters cspParameters = new CspParameters();
                cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                rsaCryptoServiceProvider = new RSACryptoServiceProvider(1024, cspParameters);
            }
            rsaCryptoServiceProvider.FromXmlString(clientKey);
            return rsaCryptoServiceProvider;
        }

        /// <summary>
        /// Writes a Values root with one child element per non-null entry, named by its key, so
        /// each key must be a valid XML name. Element order follows Hashtable enumeration.
        /// </summary>
        public static byte[] EncryptValues(SymmetricAlgorithm algorithm, Hashtable values)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    using (XmlTextWriter writer = new XmlTextWriter(cryptoStream, Encoding.UTF8))
                    {
                        writer.WriteStartElement("Values");
                        foreach (DictionaryEntry entry in values)
                        {
                            if (entry.Value != null)
                                writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
                        }
                        writer.WriteEndElement();
                    }
                }
                // ToArray runs after the inner using blocks end, because disposing the
                // CryptoStream writes the final padded block. MemoryStream.ToArray still works
                // once the stream is closed.
                return memoryStream.ToArray();
            }
        }
        /// <summary>
        /// Layout is [4-byte length][RSA(key)][4-byte length][RSA(IV)] in BitConverter byte order,
        /// encoded as base64. With 1024-bit RSA each block is 128 bytes: 4+128+4+128 = 264 bytes,
        /// or 352 base64 characters. The false argument selects PKCS#1 v1.5 padding.
        /// </summary>
        public static string EncryptKeys(RSACryptoServiceProvider rsaProvider, SymmetricAlgorithm algorithm)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] key = rsaProvider.Encrypt(algorithm.Key, false);
                byte[] IV = rsaProvider.Encrypt(algorithm.IV, false);
                int keyLength = key.Length;
                memoryStream.Write(BitConverter.GetBytes(keyLength), 0, 4);
                memoryStream.Write(key, 0, key.Length);
                int IVLength = IV.Length;
                memoryStream.Write(BitConverter.GetBytes(IVLength), 0, 4);
                memoryStream.Write(IV, 0, IV.Length);
                memoryStream.Flush();
                return System.Convert.ToBase64String(memoryStream.ToArray());
            }
        }
        /// <summary>
        /// Decrypts the whole buffer in one TransformFinalBlock. A wrong key or corrupt data throws
        /// CryptographicException, which ServerCheckLicense treats as a failed attempt.
        /// </summary>
        public static string DecryptText(SymmetricAlgorithm algorithm, byte[] encryptedData)
        {
            ICryptoTransform transform = algorithm.CreateDecryptor();
            byte[] output = transform.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            return Encoding.UTF8.GetString(output);
        }


        /// <summary>
        /// Chooses the SOAP proxy for .asmx endpoints and a plain GET with query parameters for
        /// anything else.
        /// </summary>
        private bool SOAPMode(string url)
        {
            return url.Contains("LicenseAPI.asmx");
        }
        /// <summary>
        /// Sends the session key and base64 arguments in the query string. Spaces in each response
        /// line become '+' before decoding, and FromBase64String ignores the line breaks added by
        /// AppendLine.
        /// </summary>
        private byte[] GetHTMLResult(string url, string sessionKey, byte[] encryptedArgs)
        {
            string request = string.Format("{0}?key={1}&args={2}", url, sessionKey, System.Convert.ToBase64String(encryptedArgs));

            StringBuilder responseText = new StringBuilder();
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(request);
            WebResponse response = httpRequest.GetResponse();
            Stream stream = response.GetResponseStream();
            StreamReader reader = new StreamReader(stream);
            int count = 0;
            while (reader.Peek() >= 0)
            {
                count++;
                string responseLine = reader.ReadLine();
                responseText.AppendLine(responseLine.Replace(" ", "+"));
            }
            return System.Convert.FromBase64String(responseText.ToString());
        }

        /// <summary>
        /// On a cache hit, info is marked cached and handled, and the server check moves to the
        /// thread pool so the caller returns at once. On a miss, the server is called on this
        /// thread. The cache is not consulted when disableCache is set or the platform reports one
        /// specific name.
        /// </summary>
        internal void CheckLicense(LicenseInfo info)
        {
            bool cached = false;
            if (!disableCache && NinjaTrader.Indicator.Indicator.Platform != "TradeStation")
            {
                cached = (GetCachedLicense(info));
            }
            if (cached)
            {
                info.cached = true;
                info.handled = true;
                // GetCachedLicense does not set message, so a null message becomes just the
                // marker.
                info.message = info.message + ":CACHED:";
                ThreadPool.QueueUserWorkItem(ThreadPoolCallback, info);
            }
            else
            {
                info.cached = false;
                info.handled = false;
                ServerCheckLicense(info);
            }
        }


        private void ThreadPoolCallback(object threadContext)
        {
            LicenseInfo info = (LicenseInfo)threadContext;
            ServerCheckLicense(info);
        }


        /// <summary>
        /// Arguments are encrypted once with a fresh TripleDES key and reused on every retry.
        /// Attempts repeat without delay until one succeeds or tries runs out. On final failure,
        /// info is left with Error status instead of throwing.
        /// </summary>
        internal void ServerCheckLicense(LicenseInfo info)
        {
            if (rsaCryptoServiceProvider == null)
                rsaCryptoServiceProvider = CreateRSACryptoServiceProvider();
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
            tripleDes.GenerateKey();
            tripleDes.GenerateIV();

            Hashtable args = new Hashtable();
            args["vendorCode"] = info.vendorCode;
            args["moduleName"] = info.moduleName;
            args["machineID"] = info.machineID;
            byte[] encryptedArgs = EncryptValues(tripleDes, args);
            string sessionKey = EncryptKeys(rsaCryptoServiceProvider, tripleDes);

            // tries is decremented at the start of each attempt, so at most eight requests are
            // made. After the eighth failure tries is 0 and the loop stops.
            int tries = 8;

            while (true)
            {
                try
                {
                    string url = url1;
                    tries--;
                    // ServicePointManager is static, so this turns off the Expect: 100-continue
                    // handshake for the whole process.
                    ServicePointManager.Expect100Continue = false;
                    byte[] blob = null;

                    if (SOAPMode(url))
                    {
                        service.Url = url;
                        blob = service.CheckLicenseV2(sessionKey, encryptedArgs);
                    }
                    else
                    {
                        blob = GetHTMLResult(url, sessionKey, encryptedArgs);
                    }
                    // The reply is decrypted with the same key and IV that encrypted the request,
                    // so the server must answer with the session key it received.
                    string result = DecryptText(tripleDes, blob);
                    StringReader stringReader = new StringReader(result);
                    XmlTextReader reader = new XmlTextReader(stringReader);

                    // Parsing and validation run under the info lock, so CheckLicense readers,
                    // which lock the same object, never see a half-updated result.
                    lock (info)
                    {
                        ReadLicense(info, reader);
                        log("ServerCheckLicense return: {0} URL: {1}", info, url);
                        ValidateLicense(info);
                        // handled=false marks fresh server data that has not been shown; the reuse
                        // branch of CheckLicense reads this flag.
                        info.handled = false;


                    }

                    break;
                }
                catch (System.Exception ex)
                {
                    log("ServerCheckLicense1 exception {0}", ex.Message);
                    log("ServerCheckLicense2 exception {0}", ex.StackTrace.ToString());
                    if (ex.InnerException != null)
                    {
                        log("ServerCheckLicense1 inner exception {0}", ex.GetType().FullName);
                        log("ServerCheckLicense2 inner exception {0}", ex.InnerException.Message);
                        log("ServerCheckLicense3 exception {0}", ex.InnerException.StackTrace.ToString());
                    }
                    string msg = "";
                    if (ex is WebException)
                    {
                        WebException webEx = ex as WebException;
                        log("ServerCheckLicense1 WebException {0}", webEx.Message);
                        log("ServerCheckLicense2 WebException {0}", webEx.Status);
                        log("ServerCheckLicense3 WebException {0}", webEx.HelpLink);
                        log("ServerCheckLicense4 WebException {0}", webEx.Response==null);
                        log("ServerCheckLicense5 WebException {0}", webEx.Source == null);
                        log("ServerCheckLicense6 WebException {0}", webEx.Data == null);
                        
                        msg = string.Format("Unable to connect to the License Server via the internet to authenticate your license on this computer. Please fix your internet or firewall settings and then try again");

                    }
                    else
                        msg = string.Format("An unexpected error occurred while authenticating your license.\n\nError: {0}", ex.Message);


                    // Failures before the last one are only logged and retried. On the last,
                    // internalError takes the user-facing text and message takes the raw exception
                    // text.
                    if (tries <= 0)
                    {
                        info.internalError = msg;
                        info.licenseStatus = LicenseStatus.Error;
                        info.message = ex.Message;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends licenseKey directly, without the TripleDES envelope. Exceptions from the service
        /// or parser reach the caller. ReadLicense updates and returns the same object.
        /// </summary>
        internal LicenseInfo ServerActivateMachine(LicenseInfo info)
        {
            service.Url = url1;
            log("ServerActivateMachine {0}", url1);
            log("ServerActivateMachine {0}", info);
            string result = service.ActivateMachine(info.vendorCode, info.moduleName, info.machineID, info.licenseKey);
            log("ServerActivateMachine result: {0}", result);
            StringReader stringReader = new StringReader(result);
            XmlTextReader reader = new XmlTextReader(stringReader);
            lock (info)
            {
                info = ReadLicense(info, reader);
                log("ServerActivateMachine result: {0}", info);
                ValidateLicense(info);
            }
            return info;
        }

        internal void ShowTrialDialog(LicenseInfo info)
        {
            // The form is shown non-modally and must be created on the UI thread, which the
            // invoker used by ShowNow provides.
            LicenseKeyForm f = new LicenseKeyForm(this, info);
            Show(f);
        }
        internal void ShowErrorDialog(LicenseInfo info)
        {
            // studyType must be non-null, since ToLower is called on it.
            LicenseMessageDialog f = new LicenseMessageDialog(string.Format("{0} License", info.studyName), string.Format("Failed to get license for {0} {1}.\n{2}", info.studyType.ToLower(), info.studyName, info.message));
            Show(f);
        }
        /// <summary>
        /// ASCII encoding turns each non-ASCII character into '?', so messages that differ only in
        /// such characters encode the same.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.ASCIIEncoding.ASCII.GetBytes(toEncode);
            string returnValue
                  = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Acknowledged messages are stored per vendorCode in the Messages section. The dialog
        /// appears unless the stored value is a non-empty prefix of the current base64 text. A
        /// buffer of 255 returns at most 254 characters, so a 400-character encoding saved as its
        /// first 254 still matches.
        /// </summary>
        internal void ShowSaleMessage(LicenseInfo info)
        {
            string key = info.vendorCode;
            string b64 = EncodeTo64(info.message);
             
            StringBuilder sb = new StringBuilder(255);
            GetPrivateProfileString("Messages", key, "", sb, 255, saleMessageFile);
            if(sb.Length == 0 || !b64.StartsWith(sb.ToString()))
            {
                SaleMessageDialog f = new SaleMessageDialog(string.Format("{0} Notification", info.studyName), string.Format("{0}", info.message), key, b64, saleMessageFile);
                Show(f);
            }
        }
        private void Show(Form form)
        {
            form.Show();
        }

        /// <summary>
        /// Trial or Licensed becomes Error when expiry is more than a day past or the returned
        /// machine ID differs from this client's. Example: an expiry 23 hours ago passes, one two
        /// days ago fails. Other statuses pass unchanged.
        /// </summary>
        private void ValidateLicense(LicenseInfo info)
        {
            if ((info.licenseStatus == LicenseStatus.Trial || info.licenseStatus == LicenseStatus.Licensed) &&
                (info.expiryDate < DateTime.Now.AddDays(-1) || info.machineID != machineID))
            {
                info.licenseStatus = LicenseStatus.Error;
                info.internalError = "Machine ID Does not match";
            }
        }

        /// <summary>
        /// Expects a License root whose children may come in any order. Unknown children are
        /// skipped and missing ones leave fields unchanged. Parse errors are logged and rethrown to
        /// the caller.
        /// </summary>
        private LicenseInfo ReadLicense(LicenseInfo info, XmlTextReader reader)
        {
            try
            {
                // A null resolver keeps the reader from fetching external DTDs or entities.
                reader.XmlResolver = null;
                reader.ReadStartElement("License");
                while (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "vendorCode":
                            info.vendorCode = reader.ReadElementString();
                            break;
                        case "moduleName":
                            info.moduleName = reader.ReadElementString();
                            break;
                        case "machineID":
                            string machineID = reader.ReadElementString();
            
                            // An empty value keeps the request's machine ID, which then matches in
                            // ValidateLicense.
                            if (!string.IsNullOrEmpty(machineID))
                                info.machineID = machineID;
                            break;
                        case "licenseStatus":
                            // The integer is cast without a range check; a value matching no known
                            // status is rejected by CanRun unless the result is cached.
                            info.licenseStatus = (LicenseStatus)reader.ReadElementContentAsInt();
                            break;
                        case "expiryDate":
                            // The value is read as DateTime.ToBinary output, which also carries
                            // the Kind.
                            info.expiryDate = DateTime.FromBinary(reader.ReadElementContentAsLong());
                            break;
                        case "message":
                            info.message = reader.ReadElementString();
                            break;
                        case "version":
                            string versionString = reader.ReadElementString();
                            info.version = 0;
                            // TryParse uses the current culture and leaves 0 when the text cannot
                            // be parsed.
                            double.TryParse(versionString, out info.version);
                            break;
                        case "saleComments":
                            info.saleComments = reader.ReadElementString();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
                reader.ReadEndElement();
            }
            catch (Exception ex)
            {
                Logger.LogException("ReadLicense", "ReadLicense", ex);
                throw;
            }
            return info;
        }

        /// <summary>
        /// Saves a record sealed with clientKey2 under vendorCode_moduleName. licenseStatus is not
        /// stored, so a later cache hit is judged only by expiry, save date and machine ID.
        /// </summary>
        private void LicStore_SaveLicense(LicenseInfo info)
        {
            CspParameters cspParameters = new CspParameters();
            cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(1024, cspParameters);
            rsaCryptoServiceProvider.FromXmlString(clientKey2);

            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
            tripleDes.GenerateKey();
            tripleDes.GenerateIV();

            Hashtable results = new Hashtable();
            results["vendorCode"] = info.vendorCode;
            results["moduleName"] = info.moduleName;
            results["machineID"] = info.machineID;
            // Stored as ticks and rebuilt with new DateTime(ticks), which drops the Kind.
            results["expiryDate"] = info.expiryDate.Ticks;
            results["saleComments"] = info.saleComments;
            // The save date, at day precision, is the basis of the 23-day limit in
            // GetCachedLicense.
            results["saveDate"] = DateTime.Now.ToString("yyyyMMdd");

            byte[] encryptedArgs = EncryptValues(tripleDes, results);
            string sessionKey = EncryptKeys(rsaCryptoServiceProvider, tripleDes);

            string encryptedArgsString = Convert.ToBase64String(encryptedArgs);

            // The store key keeps the original case and an underscore separator, unlike the
            // in-memory dictionary key.
            keyStore.Add(info.vendorCode + "_" + info.moduleName, sessionKey, encryptedArgsString);
        }
        /// <summary>
        /// Reads back the EncryptKeys layout: length, key block, length, IV block. The
        /// RSA-decrypted values replace the algorithm's own Key and IV.
        /// </summary>
        public static void DecryptKeys(RSACryptoServiceProvider rsaProvider, SymmetricAlgorithm algorithm, string encryptedKeys)
        {
            byte[] encryptedBuf = Convert.FromBase64String(encryptedKeys);
            MemoryStream memoryStream = new MemoryStream(encryptedBuf);
            byte[] keyLengthBuffer = new byte[4];
            memoryStream.Read(keyLengthBuffer, 0, 4);
            int keyLength = BitConverter.ToInt32(keyLengthBuffer, 0);
            byte[] keyBuffer = new byte[keyLength];
            memoryStream.Read(keyBuffer, 0, keyLength);
            memoryStream.Read(keyLengthBuffer, 0, 4);
            int ivLength = BitConverter.ToInt32(keyLengthBuffer, 0);
            byte[] ivBuffer = new byte[ivLength];
            memoryStream.Read(ivBuffer, 0, ivBuffer.Length);
            algorithm.Key = rsaProvider.Decrypt(keyBuffer, false);
            algorithm.IV = rsaProvider.Decrypt(ivBuffer, false);
        }

        /// <summary>
        /// Any failure in key or value decryption is rethrown as ArgumentException, which
        /// GetCachedLicense catches and treats as a miss.
        /// </summary>
        private Hashtable DecryptArgs(RSACryptoServiceProvider rsaCryptoServiceProvider, TripleDESCryptoServiceProvider tripleDes, string sessionKey, byte[] encryptedArgs)
        {
            Hashtable args = null;
            try
            {
                DecryptKeys(rsaCryptoServiceProvider, tripleDes, sessionKey);
                args = DecryptValues(tripleDes, encryptedArgs);
            }
            catch
            {
                throw new ArgumentException("Decryption Error - check your license parameters are up-to-date");
            }
            return args;
        }

        /// <summary>
        /// Rebuilds a Hashtable from the Values XML. Every value comes back as a string, so callers
        /// convert numbers such as expiryDate themselves.
        /// </summary>
        public static Hashtable DecryptValues(SymmetricAlgorithm algorithm, byte[] encryptedValues)
        {
            Hashtable args = new Hashtable();
            using (MemoryStream memoryStream = new MemoryStream(encryptedValues))
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    // XmlNodeType.Element parses the decrypted stream as an element fragment.
                    using (XmlTextReader reader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
                    {
                        reader.XmlResolver = null;
                        reader.ReadStartElement("Values");
                        while (reader.IsStartElement())
                        {
                            args[reader.Name] = reader.ReadElementString();
                        }
                        reader.ReadEndElement();
                    }
                }
            }
            return args;
        }

        /// <summary>
        /// A cache entry counts only if its stored expiry has not passed, it was saved within the
        /// last 23 days and its machine ID matches. Example: saved 20 days ago with expiry next
        /// month passes; saved 25 days ago fails and forces a synchronous server check. Any
        /// exception yields false.
        /// </summary>
        internal bool GetCachedLicense(LicenseInfo info)
        {
            try
            {


                string key = info.vendorCode + "_" + info.moduleName;
                string encryptedKeys;
                string argsString;
                if (keyStore.Get(key, out encryptedKeys, out argsString))
                {
                    TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
                    CspParameters cspParameters = new CspParameters();
                    cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
                    RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(1024, cspParameters);
                    rsaCryptoServiceProvider.FromXmlString(serverKey2);
                    Hashtable results = DecryptArgs(rsaCryptoServiceProvider, tripleDes, encryptedKeys, Convert.FromBase64String(argsString));
                    // A missing expiryDate gives Convert.ToInt64(null) = 0, a year-one date that
                    // fails the expiry test.
                    long ticks = Convert.ToInt64(results["expiryDate"]);
                    if (results.ContainsKey("saleComments"))
                    {
                        // saleComments is copied onto info even when the entry is then rejected.
                        info.saleComments = (string)results["saleComments"];
                    }
                    // Without a saveDate entry, MinValue always fails the age test.
                    DateTime saveDate = DateTime.MinValue;
                    if (results.ContainsKey("saveDate"))
                    {
                        saveDate=DateTime.ParseExact((string)results["saveDate"], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                      
                    }
                    DateTime cacheExpiryDate = new DateTime(ticks);
                    // saveDate is midnight of the save day. Example: at noon on day 30 the limit
                    // is noon on day 7, so a save on day 8 passes and one on day 7 fails.
                    return (cacheExpiryDate >= DateTime.Now && saveDate > DateTime.Now.AddDays(-23)) && info.machineID == (string)results["machineID"];

                }
            }
            catch (Exception)
            {

            }
            return false;
        }
    }


}
