// Stand-in for the authentication appliance, not the real server: it answers only what
// SwivelAuthClient sends and reads, for the users of a small file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace com.cydalix.authprovider.stubs
{
    /// <summary>
    /// Serves one appliance's agent and image servlets on an HttpListener prefix.
    /// </summary>
    public class ApplianceStub : IDisposable
    {
        private const string Digits = "1234567890";

        /// <summary>
        /// A session started for a user, with its security string.
        /// </summary>
        private class Session
        {
            public string Username { get; set; }
            public string Security { get; set; }
            public bool Pushed { get; set; }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;
        // username -> { password, PIN }
        private readonly Dictionary<string, string[]> users = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Session> latestSessions = new Dictionary<string, Session>();
        private readonly Random random = new Random();

        /// <summary>
        /// Initializes a new instance of the ApplianceStub class.
        /// </summary>
        /// <param name="prefix">The listener prefix, e.g. http://127.0.0.1:8181/agent/.</param>
        /// <param name="secret">This appliance's agent secret.</param>
        /// <param name="usersFile">A file with a line a user: username, password, PIN digits.</param>
        public ApplianceStub(string prefix, string secret, string usersFile)
        {
            this.secret = secret;
            foreach (string line in File.ReadAllLines(usersFile))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && !line.StartsWith("#"))
                {
                    this.users[fields[0]] = new[] { fields[1], fields[2] };
                }
            }
            this.listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (this.sessions)
                    {
                        this.Handle(context);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string servlet = context.Request.Url.Segments.Last();
            if (servlet == "AgentXML")
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Write(context, "text/xml", Encoding.UTF8.GetBytes(this.Agent(body).ToString()));
                return;
            }

            NameValueCollection query = context.Request.QueryString;
            Session session;
            if (!this.sessions.TryGetValue(query["sessionid"] ?? "", out session))
            {
                this.latestSessions.TryGetValue(query["username"] ?? "", out session);
            }
            string security = session != null ? session.Security : this.NewSecurityString();
            switch (servlet)
            {
                case "SCText":
                    Write(context, "text/plain", Encoding.UTF8.GetBytes(Digits + "\n" + security + "\n"));
                    break;
                case "GETOtc":
                    string otc = session != null && session.Pushed ? Otc(security, this.users[session.Username][1]) : "";
                    Write(context, "text/plain", Encoding.UTF8.GetBytes(otc));
                    break;
                case "SCImage":
                    this.WriteImage(context, session == null, Digits, security);
                    break;
                case "DCMessage":
                    this.WriteImage(context, session == null, "A message went to " + session?.Username);
                    break;
                case "TCImageCall":
                    if (session != null)
                    {
                        session.Pushed = true;
                    }
                    this.WriteImage(context, session == null, "A push went to " + session?.Username);
                    break;
                case "SCPinPad":
                    // The key at each place of 1234567890 shows the PIN digit whose one-time code is that place.
                    char[] keys = Digits.Select(place => Digits[security.IndexOf(place)]).ToArray();
                    string pad = new string(keys);
                    this.WriteImage(context, session == null, "Pad " + query["padno"], pad.Substring(0, 3), pad.Substring(3, 3), pad.Substring(6, 3), " " + pad[9]);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }

        private XElement Agent(string body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            string action = Field(request, "action");
            string username = Field(request, "username") ?? "";
            string[] user;
            this.users.TryGetValue(username, out user);
            Session session;
            this.latestSessions.TryGetValue(username, out session);

            if (action == "ping")
            {
                return Result(null);
            }
            if (Field(request, "secret") != this.secret)
            {
                return Result("Invalid agent secret");
            }
            if (user == null)
            {
                return Result("User " + username + " not found");
            }
            switch (action)
            {
                case "existsbyattribute":
                    return Result(null);
                case "sessionstart":
                    session = new Session { Username = username, Security = this.NewSecurityString() };
                    string id = Guid.NewGuid().ToString("N");
                    this.sessions[id] = session;
                    this.latestSessions[username] = session;
                    XElement started = Result(null);
                    started.Add(new XElement("SessionID", id));
                    return started;
                case "login":
                case "changepin":
                    if (session == null || Field(request, "password") != user[0] || Field(request, "otc") != Otc(session.Security, user[1]))
                    {
                        return Result("Authentication failed for " + username);
                    }
                    if (action == "changepin")
                    {
                        user[0] = Field(request, "newpassword");
                        user[1] = new string(Field(request, "newotc").Select(c => Digits[session.Security.IndexOf(c)]).ToArray());
                    }
                    return Result(null);
                default:
                    return Result("Unknown action " + action);
            }
        }

        private static XElement Result(string error)
        {
            XElement response = new XElement("SASResponse", new XElement("Result", error == null ? "PASS" : "FAIL"));
            if (error != null)
            {
                response.Add(new XElement("Error", error));
            }
            return response;
        }

        private static string Field(XmlDocument request, string name)
        {
            XmlNodeList nodes = request.GetElementsByTagName(name);
            return nodes.Count > 0 ? nodes[0].InnerText : null;
        }

        // For each PIN digit d, the character at place d of the security string (0 is place 10).
        private static string Otc(string security, string pin)
        {
            return new string(pin.Select(d => security[Digits.IndexOf(d)]).ToArray());
        }

        private string NewSecurityString()
        {
            return new string(Digits.OrderBy(d => this.random.Next()).ToArray());
        }

        private void WriteImage(HttpListenerContext context, bool bogus, params string[] lines)
        {
            if (bogus)
            {
                lines = new[] { this.NewSecurityString() };
            }
            using (Bitmap bitmap = new Bitmap(20 + 14 * lines.Max(line => line.Length), 10 + 26 * lines.Length))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericMonospace, 14))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++)
                {
                    graphics.DrawString(lines[i], font, Brushes.Black, 10, 5 + 26 * i);
                }
                bitmap.Save(png, ImageFormat.Png);
                Write(context, "image/png", png.ToArray());
            }
        }

        private static void Write(HttpListenerContext context, string contentType, byte[] content)
        {
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
