/*
 * Talks to an authentication appliance and its optional standby. Ping, user lookup, session start,
 * login and PIN change are written as small XML documents, posted to the agent servlet, and judged
 * by the Result element of the XML reply. Images, pinpad images and text are fetched by GET with a
 * session ID or username in the query. Each call picks primary or standby through UseStandby,
 * which is either pinned by a constructor or the setter, or taken from a MonitorClient. Results
 * travel through instance state: Request is built before sending, and Response holds the raw
 * reply. Error, Warnings and the parsed document stay set after a call for the caller, and for
 * later steps of Login, to read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace com.cydalix.authprovider
{
    public class SwivelAuthClient : IDisposable
    {
        // Variables used when extracting the response
        private XmlDocument responseDoc;

        /// <summary>
        /// Created only when standby may be used; null when the choice is pinned.
        /// </summary>
        private readonly MonitorClient monitor;
        /// <summary>
        /// True when the appliance choice is fixed by useStandby and the monitor is not consulted.
        /// </summary>
        private bool force;
        private bool useStandby;

        // Sessionless
        // Primary appliance
        public SwivelAuthClient()
            : this(SwivelSettings.SettingsFromConfiguration)
        {
        }

        // Sessionless
        // Primary or Standby appliance
        public SwivelAuthClient(SwivelSettings settings)
        {
            this.Settings = settings;
            this.useStandby = false;
            // With no second server configured, primary is pinned and no pipe thread is started.
            if (string.IsNullOrEmpty(settings.Server2))
            {
                this.monitor = null;
                this.force = true;
            }
            else
            {
                this.force = false;
                // useStandby keeps its false default, so requests go to primary until the
                // monitor's first status reply says otherwise.
                this.monitor = new MonitorClient();
            }
        }

        // Session-aware
        // Check monitor or use the specified appliance
        public SwivelAuthClient(SwivelSettings settings, bool allowStandby, bool forceStandby)
        {
            this.Settings = settings;
            // allowStandby starts a monitor even when no second server is configured. Otherwise
            // forceStandby picks the appliance outright.
            if (allowStandby)
            {
                this.force = false;
                this.monitor = new MonitorClient();
            }
            else
            {
                this.monitor = null;
                this.useStandby = forceStandby;
                this.force = true;
            }
        }

        public void Dispose()
        {
            // Stops and closes the monitor's pipe thread when one exists.
            monitor?.Dispose();
        }

        public bool UseStandby
        {
            get
            {
                // The monitor is read on every access, so two reads during one call can name
                // different appliances if a status reply arrives between them.
                return this.force ? this.useStandby : (monitor?.UseStandby ?? this.useStandby);
            }
            set
            {
                // Setting a value pins it: the monitor, if any, keeps running but is no longer
                // consulted.
                this.useStandby = value;
                this.force = true;
            }
        }

        private string Secret
        {
            get
            {
                // The secret is chosen when the request XML is built, while DoRequest reads
                // UseStandby again later to choose the address.
                return this.UseStandby ? this.Settings.Secret2 : this.Settings.Secret;

            }
        }

        public SwivelSettings Settings { get; }

        private bool AcceptSelfSigned
        {
            get
            {
                return this.Settings.AcceptSelfSigned;
            }
        }

        private SecurityProtocolType ClientTlsVersion
        {
            get
            {
                return this.Settings.ClientTlsVersion;
            }
        }

        private bool AllowNonSwivelUsers
        {
            get
            {
                return this.Settings.AllowNonSwivelUsers;
            }
        }

        public string TuringUrl
        {
            get
            {
                // These URL properties pass the current standby choice to settings. The servlet
                // addresses below go through GetServletAddress instead.
                return this.Settings.GetTuringUrl(this.UseStandby);
            }
        }

        public string MessageUrl
        {
            get
            {
                return this.Settings.GetMessageUrl(this.UseStandby);
            }
        }

        public string PushUrl
        {
            get
            {
                return this.Settings.GetPushUrl(this.UseStandby);
            }
        }

        public string PinpadUrl
        {
            get
            {
                return this.Settings.GetPinpadUrl(this.UseStandby);
            }
        }

        private string SCTextUrl
        {
            get
            {
                return this.Settings.GetSCTextUrl(this.UseStandby);
            }
        }

        /// <summary>
        /// Takes the appliance explicitly, so Ping can target either one regardless of the monitor.
        /// </summary>
        public string GetAgentAddress(bool standby)
        {
            return this.GetServletAddress("AgentXML", standby);
        }

        public string ImageAddress
        {
            get
            {
                return this.GetServletAddress("SCImage");
            }
        }

        private string PushAddress
        {
            get
            {
                return this.GetServletAddress("TCImageCall");
            }
        }

        private string PushResponseAddress
        {
            get
            {
                return this.GetServletAddress("GETOtc");
            }
        }

        private string PinpadAddress
        {
            get
            {
                return this.GetServletAddress("SCPinPad");
            }
        }

        private string GetServletAddress(string servlet)
        {
            return this.GetServletAddress(servlet, this.UseStandby);
        }

        private string GetServletAddress(string servlet, bool standby)
        {
            return this.Settings.GetServletAddress(servlet, standby);
        }

        private string MessageAddress
        {
            get
            {
                return this.GetServletAddress("DCMessage");
            }
        }

        /// <summary>
        /// Never cleared by the methods here: it keeps the last message until the caller resets it,
        /// and Login only writes its own summary when it is empty.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Replaced only after a PASS result. After a failure it still holds warnings from an
        /// earlier call, or null.
        /// </summary>
        public string[] Warnings { get; private set; }

        /// <summary>
        /// Request holds the last XML sent and Response the last raw reply text, which is reset to
        /// empty at the start of each send.
        /// </summary>
        public string Request { get; private set; }

        public string Response { get; private set; }

        /// <summary>
        /// Posts a minimal ping document with no version or secret to the appliance named by the
        /// argument, not the one UseStandby picks. Any failure, including a missing or unparsable
        /// reply, gives false.
        /// </summary>
        public async Task<bool> Ping(bool standby)
        {
            try
            {
                // Create XML ping request
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("SASRequest");
                xtw.WriteElementString("action", "ping");
                xtw.WriteEndElement();
                xtw.Close();
                this.Request = sw.ToString();
                return await this.DoRequestAsync(standby);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Result PASS means the user exists. A failed send leaves Response empty, LoadXml then
        /// throws, and the exception text lands in Error.
        /// </summary>
        public bool UserExists(string username)
        {
            try
            {
                // Create XML request to verify existence of user
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("SASRequest");
                xtw.WriteElementString("version", "3.8");
                xtw.WriteElementString("action", "existsbyattribute");
                xtw.WriteElementString("username", this.AdjustUsername(username));
                xtw.WriteElementString("secret", this.Secret);
                xtw.WriteEndElement();
                xtw.Close();
                this.Request = sw.ToString();
                return this.DoRequest();
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the text of the first SessionID element from a PASS reply, otherwise an empty
        /// string, unless returnDummy asks for a random one.
        /// </summary>
        public string StartSession(string username, bool returnDummy = false)
        {
            Logger.DefaultLogger.LogDebug("StartSession for {0}", username);
            string sessionId;
            // Create XML request to start session on appliance
            try
            {
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("SASRequest");
                xtw.WriteElementString("action", "sessionstart");
                xtw.WriteElementString("username", this.AdjustUsername(username));
                xtw.WriteElementString("secret", this.Secret);
                xtw.WriteEndElement();
                xtw.Close();
                this.Request = sw.ToString();
                if (this.DoRequest())
                {
                    // Extract session ID
                    XmlNodeList nList = responseDoc.GetElementsByTagName("SessionID");
                    sessionId = nList.Count > 0 ? nList[0].InnerText : "";
                }
                else
                {
                    sessionId = "";
                }
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
                sessionId = "";
            }

            // With returnDummy the caller never gets an empty ID; the replacement is 32 lowercase
            // hex characters from RandomSessionId.
            if (string.IsNullOrEmpty(sessionId) & returnDummy)
            {
                // Return a session ID that will never be valid
                sessionId = SwivelAuthClient.RandomSessionId();
            }
            return sessionId;
        }

        public static string RandomSessionId()
        {
            // Build a random number as a hex string
            byte[] randomNumber = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomNumber);
            }
            // 16 bytes from the cryptographic generator become 32 hex digits; SoapHexBinary prints
            // upper case, which is then lowered.
            SoapHexBinary hx = new SoapHexBinary(randomNumber);
            return hx.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns true for a successful login, and also, when AllowNonSwivelUsers is on, for a
        /// user the appliance reports as unknown. Returns false on a failed login, on exceptions,
        /// or when the user lookup gets no usable answer.
        /// </summary>
        public bool Login(string username, string password, string otc)
        {
            try
            {
                bool bUserKnown = true;
                if (this.AllowNonSwivelUsers)
                {
                    // Check if user is known to appliance
                    this.responseDoc = null;
                    // responseDoc was nulled just above so that a document left by an earlier call
                    // is not read as this lookup's reply.
                    bUserKnown = this.UserExists(username);
                    // Worked cases: a reply with Result FAIL has one Result element, so the user
                    // is treated as unknown. With no reply, DoRequest has already set a new empty
                    // document before LoadXml throws, so there are zero Result elements and login
                    // fails with the exception text already in Error.
                    if (!bUserKnown && (this.responseDoc == null || this.responseDoc.GetElementsByTagName("Result").Count == 0))
                    {
                        // The appliance gave no answer, so the user cannot be treated as unknown
                        if (string.IsNullOrEmpty(this.Error))
                        {
                            this.Error = "Unable to check whether " + username + " is known to PINsafe";
                        }
                        return false;
                    }
                }

                if (bUserKnown)
                {
                    // Create XML to authenticate username and password
                    StringWriter sw = new StringWriter();
                    XmlTextWriter xtw = new XmlTextWriter(sw);
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement("SASRequest");
                    xtw.WriteElementString("action", "login");
                    xtw.WriteElementString("username", this.AdjustUsername(username));
                    xtw.WriteElementString("password", password);
                    xtw.WriteElementString("otc", otc);
                    xtw.WriteElementString("secret", this.Secret);
                    xtw.WriteEndElement();
                    xtw.Close();
                    this.Request = sw.ToString();
                    bool bResult = this.DoRequest();
                    // Fills Error only when neither an earlier call nor the reply's Error element
                    // has set it.
                    if (string.IsNullOrEmpty(this.Error))
                    {
                        this.Error = bResult ? "PINsafe login successful for " + username : "PINsafe login failed for " + username;
                    }
                    return bResult;
                }
                else
                {
                    this.Error = "User " + username + " not known to PINsafe";
                    // An unknown user passes this step with true; Error carries the reason for the
                    // caller.
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends old and new password and OTC in one changepin request; the result is PASS or
        /// failure as judged by DoRequest.
        /// </summary>
        public bool ChangePin(string username, string password, string newPassword, string otc, string newOTC)
        {
            try
            {
                // Create XML to change PIN/OTC
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("SASRequest");
                xtw.WriteElementString("action", "changepin");
                xtw.WriteElementString("username", this.AdjustUsername(username));
                xtw.WriteElementString("password", password);
                xtw.WriteElementString("newpassword", newPassword);
                xtw.WriteElementString("otc", otc);
                xtw.WriteElementString("newotc", newOTC);
                xtw.WriteElementString("secret", this.Secret);
                xtw.WriteEndElement();
                xtw.Close();
                this.Request = sw.ToString();
                return this.DoRequest();
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
                return false;
            }
        }

        // Send request to appliance, process request and extract response
        private async Task<bool> DoRequestAsync(bool standby = false)
        {
            // Async counterpart of DoRequest, used only by Ping. Unlike the synchronous path, it
            // returns false on an empty reply or a parse failure instead of throwing.
            await this.SendRequestAsync(standby);

            // Check if response is null/empty - otherwise parsing will error
            if (string.IsNullOrWhiteSpace(this.Response))
            {
                return false;
            }

            // Create and populate XML DOM object from response
            this.responseDoc = new XmlDocument();
            // A null resolver stops the parser from fetching external resources referenced by the
            // reply, such as a DTD.
            this.responseDoc.XmlResolver = null;
            try
            {
                this.responseDoc.LoadXml(this.Response);
            }
            catch
            {
                return false;
            }

            // Look for result tag
            bool bResult;
            XmlNodeList nList = responseDoc.GetElementsByTagName("Result");
            // Success needs exactly one Result element whose text is exactly PASS. Two Result
            // elements, or pass in another letter case, count as failure.
            if (nList.Count == 1 && nList[0].InnerText.Equals("PASS"))
            {
                bResult = true;

                // Look for warnings
                XmlNodeList nLst = responseDoc.GetElementsByTagName("Warning");
                this.Warnings = new string[nLst.Count];
                for (int i = 0; i < nLst.Count; i++)
                {
                    this.Warnings[i] = nLst[i].InnerText;
                }
            }
            else
            {
                bResult = false;
                // Only the first Error element is copied, and only if one exists, so a failure
                // without one leaves Error unchanged.
                nList = responseDoc.GetElementsByTagName("Error");
                if (nList.Count > 0)
                {
                    this.Error = nList[0].InnerText;
                }
            }

            // Return the result
            return bResult;
        }

        // Send request to appliance, process request and extract response
        private bool DoRequest()
        {
            // UseStandby is read once for this log line and again for the request, so a monitor
            // update in between can make them differ.
            Logger.DefaultLogger.LogDebug("DoRequest: UseStandby = {0}", this.UseStandby.ToString());
            return this.DoRequest(this.UseStandby);
        }

        private bool DoRequest(bool standby)
        {
            // SendRequest catches its own errors and leaves Response empty. LoadXml below then
            // throws XmlException, which the public callers catch into Error.
            this.SendRequest(standby);

            // Create and populate XML DOM object from response
            this.responseDoc = new XmlDocument();
            this.responseDoc.XmlResolver = null;
            this.responseDoc.LoadXml(this.Response);

            // Look for result tag
            bool bResult;
            XmlNodeList nList = responseDoc.GetElementsByTagName("Result");
            if (nList.Count == 1 && nList[0].InnerText.Equals("PASS"))
            {
                bResult = true;

                // Look for warnings
                XmlNodeList nLst = responseDoc.GetElementsByTagName("Warning");
                this.Warnings = new string[nLst.Count];
                for (int i = 0; i < nLst.Count; i++)
                {
                    this.Warnings[i] = nLst[i].InnerText;
                }
            }
            else
            {
                bResult = false;
                nList = responseDoc.GetElementsByTagName("Error");
                if (nList.Count > 0)
                {
                    this.Error = nList[0].InnerText;
                }
            }

            // Return the result
            return bResult;
        }

        // Send XML request to PINsafe server
        private async Task<string> SendRequestAsync(bool standby)
        {
            // Cleared first so a failed send leaves an empty reply rather than the previous one.
            this.Response = "";

            // Encode url request string
            Byte[] urlRequest = Encoding.UTF8.GetBytes(this.Request);

            string address = "";

            // Send XML request to PINsafe
            try
            {
                // The callback masks out only chain errors: a self-signed certificate with just
                // RemoteCertificateChainErrors passes, while chain errors plus a name mismatch
                // still leave RemoteCertificateNameMismatch set and fail. ServicePointManager
                // settings are process-wide, so they apply to every later request in the process.
                if (this.AcceptSelfSigned)
                {
                    // Create custom callback so that self signed certificates from appliance are accepted
                    ServicePointManager.ServerCertificateValidationCallback = DummyCertificateValidator;
                }
                ServicePointManager.SecurityProtocol = this.ClientTlsVersion;

                address = this.GetAgentAddress(standby);
                WebClient wc = new WebClient();
                // None connects directly, Automatic uses the system default proxy, and any other
                // type uses the address in settings.
                switch (this.Settings.WebProxyType)
                {
                    case SwivelSettings.WebProxyTypes.None:
                        wc.Proxy = null;
                        break;
                    case SwivelSettings.WebProxyTypes.Automatic:
                        wc.Proxy = WebRequest.DefaultWebProxy;
                        break;
                    default:
                        wc.Proxy = new WebProxy(this.Settings.WebProxy);
                        break;
                }

                if (!string.IsNullOrEmpty(this.Settings.UserAgent))
                {
                    wc.Headers.Add("user-agent", this.Settings.UserAgent);
                }
                // The user agent and every extra header from settings go on each request.
                if (this.Settings.WebHeaders.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kvp in this.Settings.WebHeaders)
                    {
                        wc.Headers.Add(kvp.Key, kvp.Value);
                    }

                }

                // UploadData posts the UTF-8 XML body and returns the whole reply, decoded here as
                // UTF-8.
                byte[] responseArray = await wc.UploadDataTaskAsync(address, urlRequest);
                this.Response = Encoding.UTF8.GetString(responseArray);
                return this.Response;
            }
            catch (Exception ex)
            {
                // Log the error
                Logger.DefaultLogger.LogError("Error connecting to Swivel server {0}: {1}.", address, ex.Message + "\n" + ex.StackTrace);
                // Any failure, from address lookup to network or TLS errors, is logged with the
                // address and stack trace and yields an empty string. The address is still empty
                // in the log if its lookup failed.
                return "";
            }
        }

        // Send XML request to PINsafe server
        private void SendRequest(bool standby)
        {
            // Synchronous twin of SendRequestAsync with extra debug lines. It returns nothing and
            // leaves the outcome in Response.
            Logger.DefaultLogger.LogDebug("SendRequest: using {0}", standby ? "standby" : "primary");
            this.Response = "";

            // Encode url request string
            Byte[] urlRequest = Encoding.UTF8.GetBytes(this.Request);

            string address = "";

            // Send XML request to PINsafe
            try
            {
                if (this.AcceptSelfSigned)
                {
                    // Create custom callback so that self signed certificates from appliance are accepted
                    ServicePointManager.ServerCertificateValidationCallback = DummyCertificateValidator;
                }
                ServicePointManager.SecurityProtocol = this.ClientTlsVersion;

                // The address follows the standby argument, not a fresh read of UseStandby.
                address = this.GetAgentAddress(standby);
                Logger.DefaultLogger.LogDebug("SendRequest: using address {0}", address);
                WebClient wc = new WebClient();
                switch (this.Settings.WebProxyType)
                {
                    case SwivelSettings.WebProxyTypes.None:
                        wc.Proxy = null;
                        break;
                    case SwivelSettings.WebProxyTypes.Automatic:
                        wc.Proxy = WebRequest.DefaultWebProxy;
                        break;
                    default:
                        wc.Proxy = new WebProxy(this.Settings.WebProxy);
                        break;
                }
                if (!string.IsNullOrEmpty(this.Settings.UserAgent))
                {
                    wc.Headers.Add("user-agent", this.Settings.UserAgent);
                }
                if (this.Settings.WebHeaders.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kvp in this.Settings.WebHeaders)
                    {
                        wc.Headers.Add(kvp.Key, kvp.Value);
                    }

                }

                byte[] responseArray = wc.UploadData(address, urlRequest);
                this.Response = Encoding.UTF8.GetString(responseArray);
            }
            catch (Exception ex)
            {
                // Log the error
                Logger.DefaultLogger.LogError("Error connecting to Swivel server {0}: {1}.", address, ex.Message + "\n" + ex.StackTrace);
            }
        }

        // Custom callback so that self signed certificates from appliance are accepted
        private bool DummyCertificateValidator(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Accept certificates whose only problem is an untrusted chain, such as self signed ones
            return (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
        }

        // Create Image object with size 1 by 1 pixels
        private static Image BlankImage
        {
            // A new 1 by 1 white bitmap is made on each read, so each caller gets its own object
            // to dispose.
            get
            {
                Bitmap b = new Bitmap(1, 1);
                b.SetPixel(0, 0, Color.White);
                return b;
            }
        }

        // GetImage - used for both standard images and images used with one touch
        private Image GetImage(string sessionId, string username, string baseAddress, out int status)
        {
            // If session is empty, start session
            if (string.IsNullOrEmpty(sessionId))
            {
                // With no session but a username, a session is started first. With neither, a
                // blank image is returned with status 200 without contacting the appliance.
                if (!string.IsNullOrEmpty(username))
                {
                    sessionId = this.StartSession(username);
                }
                else
                {
                    status = (int)HttpStatusCode.OK;
                    return SwivelAuthClient.BlankImage;
                }
            }

            // If session is still empty, create a meaningless session ID to ensure that a bogus image is returned
            if (string.IsNullOrEmpty(sessionId))
            {
                // Uses the literal ID invalid when AllowNonSwivelUsers is on and a random ID
                // otherwise, so the request still goes out with some session ID.
                sessionId = this.Settings.AllowNonSwivelUsers ? "invalid" : SwivelAuthClient.RandomSessionId();
            }

            // Create URL to get image from appliance
            StringBuilder sb = new StringBuilder(baseAddress);

            sb.Append("?sessionid=");
            sb.Append(sessionId);
            // A fresh random number is appended so each request URL differs.
            sb.Append("&random=");
            sb.Append(new Random().Next());

            string contentType;
            HttpStatusCode sc;
            // Request errors, including the WebException GetResponse raises for error statuses,
            // are not caught here and reach the caller.
            Image img = this.GetPinsafeResponse(sb.ToString(), out contentType, out sc);

            status = (int)sc;
            // Only 200 returns the fetched image. Any other non-error code gives a blank one, with
            // status still reporting the real code.
            if (sc == HttpStatusCode.OK)
            {
                return img;
            }
            else
            {
                return SwivelAuthClient.BlankImage;
            }
        }

        /// <summary>
        /// The public image getters differ only in the servlet address passed: standard image,
        /// one-touch image or message image.
        /// </summary>
        public Image GetImage(string sessionId, string username, out int status)
        {
            return this.GetImage(sessionId, username, this.ImageAddress, out status);
        }

        public Image GetOneTouch(string sessionId, string username, out int status)
        {
            return this.GetImage(sessionId, username, this.PushAddress, out status);
        }

        /// <summary>
        /// Fetches the one-touch answer as text, with the HTTP code in status. On any exception,
        /// status is set to 200 and the returned string is the error description instead of an
        /// answer.
        /// </summary>
        public string GetOneTouchResponse(string sessionId, out int status)
        {
            // Create URL to get response from appliance
            string url = this.PushResponseAddress + "?sessionid=" + sessionId + "&random=" + new Random().Next().ToString();

            // Response is cleared here, but the text read below is returned directly and not
            // stored in it.
            this.Response = "";

            try
            {
                if (this.AcceptSelfSigned)
                {
                    // Create custom callback so that self signed certificates from appliance are accepted
                    ServicePointManager.ServerCertificateValidationCallback = DummyCertificateValidator;
                }
                ServicePointManager.SecurityProtocol = this.ClientTlsVersion;

                // Unlike GetPinsafeResponseStream, this request honours the configured proxy type
                // and extra headers.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                switch (this.Settings.WebProxyType)
                {
                    case SwivelSettings.WebProxyTypes.None:
                        req.Proxy = null;
                        break;
                    case SwivelSettings.WebProxyTypes.Automatic:
                        req.Proxy = WebRequest.DefaultWebProxy;
                        break;
                    default:
                        req.Proxy = new WebProxy(this.Settings.WebProxy);
                        break;
                }
                if (!string.IsNullOrEmpty(this.Settings.UserAgent))
                {
                    req.Headers.Add("user-agent", this.Settings.UserAgent);
                }
                if (this.Settings.WebHeaders.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kvp in this.Settings.WebHeaders)
                    {
                        req.Headers.Add(kvp.Key, kvp.Value);
                    }

                }

                using HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                HttpStatusCode sc = resp.StatusCode;
                status = (int)sc;
                if (sc == HttpStatusCode.OK)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        Stream inputStream = resp.GetResponseStream();
                        if (inputStream != null)
                        {
                            byte[] buffer = new byte[1024];
                            int bytesread = inputStream.Read(buffer, 0, buffer.Length);
                            while (bytesread > 0)
                            {
                                ms.Write(buffer, 0, bytesread);
                                bytesread = inputStream.Read(buffer, 0, buffer.Length);
                            }
                        }
                        // GetBuffer may be longer than the data written, so the length limits
                        // decoding to the bytes actually read.
                        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                status = (int)HttpStatusCode.OK;
                return "Error connecting to Swivel server " + this.PushResponseAddress + ": " + ex.Message + " \n " + ex.StackTrace + ".";
            }

            // Reached when the server answers with a non-error code other than 200: the text is
            // empty and status holds that code.
            return "";
        }

        /// <summary>
        /// Public copy of the same 1 by 1 white image, returned when a pinpad request throws.
        /// </summary>
        public static Image BlankPinpadImage
        {
            get
            {
                Bitmap b = new Bitmap(1, 1);
                b.SetPixel(0, 0, Color.White);
                return b;
            }
        }

        /// <summary>
        /// The username and session variants share GetPinpadImage, which puts sessionid in the
        /// query when given and otherwise username.
        /// </summary>
        public Image GetPinpadImageForUsername(string username, string padno, out int status)
        {
            return GetPinpadImage(null, username, padno, out status);
        }

        public Image GetPinpadImageForSessionId(string sessionId, string padno, out int status)
        {
            return GetPinpadImage(sessionId, null, padno, out status);
        }

        private Image GetPinpadImage(string sessionId, string username, string padno, out int status)
        {
            try
            {
                // Create URL to get image from appliance
                StringBuilder sb = new StringBuilder(this.PinpadAddress);
                if (!string.IsNullOrEmpty(sessionId))
                {
                    sb.Append("?sessionid=");
                    sb.Append(sessionId);
                }
                else if (!string.IsNullOrEmpty(username))
                {
                    sb.Append("?username=");
                    // The username goes through AdjustUsername, so domain parts are stripped the
                    // same way as in the XML requests.
                    sb.Append(this.AdjustUsername(username));
                }
                sb.Append("&padno=");
                sb.Append(padno);
                sb.Append("&random=");
                sb.Append(new Random().Next());

                Logger.DefaultLogger.LogDebug("PINpad request address: {0}", sb);
                string contentType;
                HttpStatusCode sc;
                Image response = this.GetPinsafeResponse(sb.ToString(), out contentType, out sc);

                status = (int)sc;
                // A non-200 code yields BlankImage, while an exception yields BlankPinpadImage
                // with status 404.
                return sc != HttpStatusCode.OK ? SwivelAuthClient.BlankImage : response;
            }
            catch (Exception)
            {
                status = (int)HttpStatusCode.NotFound;
                return SwivelAuthClient.BlankPinpadImage;
            }
        }

        /// <summary>
        /// Returns the reply's second line when its first line equals the expected literal, and an
        /// empty string when it doesn't. Returns null, with status 404, on any exception.
        /// </summary>
        public string GetSCText(string sessionId, out int status)
        {
            try
            {
                // Create URL to get text from appliance
                StringBuilder sb = new StringBuilder(this.SCTextUrl);
                sb.Append("?sessionid=");
                sb.Append(sessionId);

                HttpStatusCode sc;
                string response = this.GetPinsafeTextResponse(sb.ToString(), out sc);

                status = (int)sc;
                // A null text response makes StringReader throw ArgumentNullException, so a
                // non-200 code ends in the catch, with 404 replacing the real status.
                using (StringReader sr = new StringReader(response))
                {
                    string s = sr.ReadLine();
                    if (s != null && "1234567890".Equals(s))
                    {
                        // This may itself be null when the reply has only one line.
                        return sr.ReadLine();
                    }
                }
                Logger.DefaultLogger.LogDebug("Invalid response received for SCText: " + response);
                return "";
            }
            catch (Exception)
            {
                status = (int)HttpStatusCode.NotFound;
                return null;
            }
        }

        public Image GetMessage(string sessionId, string username, out int status)
        {
            return this.GetImage(sessionId, username, this.MessageAddress, out status);
        }

        private Image GetPinsafeResponse(string requestUrl, out string contentType, out HttpStatusCode status)
        {
            Stream responseStream = this.GetPinsafeResponseStream(requestUrl, out contentType, out status);
            if (responseStream == null || status != HttpStatusCode.OK)
            {
                return null;
            }

            // The copy left the MemoryStream positioned at its end, so it is rewound before
            // decoding.
            responseStream.Position = 0;
            // The stream is left open, which Image.FromStream needs for the lifetime of the image.
            return Image.FromStream(responseStream);
        }

        /// <summary>
        /// Text counterpart of GetPinsafeResponse. StreamReader decodes as UTF-8 unless a
        /// byte-order mark says otherwise.
        /// </summary>
        private string GetPinsafeTextResponse(string requestUrl, out HttpStatusCode status)
        {
            Stream responseStream = this.GetPinsafeResponseStream(requestUrl, out _, out status);

            if (responseStream == null || status != HttpStatusCode.OK)
            {
                Logger.DefaultLogger.LogDebug("No response from Sentry to {0}: status code is {1}", requestUrl, status);
                // Logs the URL and code before returning null, which callers must handle.
                return null;
            }

            responseStream.Position = 0;
            using (var sr = new StreamReader(responseStream))
            {
                return sr.ReadToEnd();
            }
            
        }

        // Get response - content type should never be unknown for this servlet;
        private Stream GetPinsafeResponseStream(string requestUrl, out string contentType, out HttpStatusCode status)
        {
            // Always goes direct, with no proxy and no extra headers from settings, and closes the
            // connection after one request.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
            if (this.AcceptSelfSigned)
            {
                // Create custom callback so that self signed certificates from appliance are accepted
                ServicePointManager.ServerCertificateValidationCallback = DummyCertificateValidator;
            }
            ServicePointManager.SecurityProtocol = this.ClientTlsVersion;
            request.Proxy = null;
            request.KeepAlive = false;
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // GetResponse throws WebException for error statuses, so only non-error codes reach
            // here, and only 200 gets a body.
            status = response.StatusCode;
            if (status == HttpStatusCode.OK)
            {
                // The body is copied into memory in 1024-byte chunks because the response is
                // disposed when the method returns.
                MemoryStream ms = new MemoryStream();
                Stream inputStream = response.GetResponseStream();
                if (inputStream != null)
                {
                    byte[] buffer = new byte[1024];
                    int bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                        bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                    }
                }

                contentType = response.ContentType;
                return ms;
            }
            else
            {
                contentType = "";
                return null;
            }
        }

        /// <summary>
        /// Strips a domain prefix or suffix according to settings; null stays null. With both
        /// options on, the prefix rule returns first, so DOM\alice@dom becomes alice@dom, not
        /// alice.
        /// </summary>
        public string AdjustUsername(string username)
        {
            if (username == null)
            {
                return null;
            }

            if (this.Settings.IgnoreDomainPrefix)
            {
                // If the username has a domain prefix e.g. x\y then remove it as PINsafe cannot cope wih it
                int charPosition = username.IndexOf("\\", System.StringComparison.Ordinal);
                // A backslash at index 0 doesn't count, so \alice is left unchanged, while
                // DOM\alice becomes alice.
                if (charPosition > 0 && charPosition < username.Length)
                {
                    return username.Substring(charPosition + 1);
                }
            }

            if (this.Settings.IgnoreDomainSuffix)
            {
                // Active Directory sometimes adds a domain suffix e.g. x@y, remove it as it may cause issues with PINsafe
                int charPosition = username.IndexOf('@');
                // Likewise @ must not be the first character: alice@dom becomes alice, while @dom
                // is kept.
                if (charPosition > 0)
                {
                    return username.Substring(0, charPosition);
                }
            }

            return username;
        }
    }
}
