using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;

namespace com.cydalix.authprovider
{
    /// <summary>
    /// The settings of the primary and standby appliances, read from the host program's configuration.
    /// </summary>
    public class SwivelSettings
    {
        private const string WebHeaderPrefix = "WebHeader:";

        /// <summary>
        /// The ways in which requests reach the appliance through a proxy.
        /// </summary>
        public enum WebProxyTypes
        {
            None,
            Automatic,
            Manual
        }

        /// <summary>
        /// Gets a value indicating whether the configuration names a primary server.
        /// </summary>
        public static bool Configured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Server"]);
            }
        }

        /// <summary>
        /// Gets the path of the log file, with {0} where the date goes.
        /// </summary>
        public static string LogFile
        {
            get
            {
                return ConfigurationManager.AppSettings["LogFile"] ?? Path.Combine(Path.GetTempPath(), "AuthProvider-{0}.log");
            }
        }

        /// <summary>
        /// Gets new settings read from the configuration's appSettings, one key per property;
        /// a missing key keeps the default.
        /// </summary>
        public static SwivelSettings SettingsFromConfiguration
        {
            get
            {
                SwivelSettings settings = new SwivelSettings();
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                foreach (PropertyInfo property in typeof(SwivelSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    string value = appSettings[property.Name];
                    if (value == null)
                    {
                        continue;
                    }
                    if (property.PropertyType == typeof(string))
                    {
                        property.SetValue(settings, value);
                    }
                    else if (property.PropertyType == typeof(bool))
                    {
                        property.SetValue(settings, bool.Parse(value));
                    }
                    else if (property.PropertyType.IsEnum)
                    {
                        property.SetValue(settings, Enum.Parse(property.PropertyType, value, true));
                    }
                }
                foreach (string key in appSettings.AllKeys)
                {
                    if (key.StartsWith(WebHeaderPrefix, StringComparison.Ordinal))
                    {
                        settings.WebHeaders[key.Substring(WebHeaderPrefix.Length)] = appSettings[key];
                    }
                }
                return settings;
            }
        }

        /// <summary>
        /// Gets or sets the base address of the primary appliance, e.g. http://127.0.0.1:8181/agent.
        /// </summary>
        public string Server { get; set; } = "";

        /// <summary>
        /// Gets or sets the base address of the standby appliance; empty when there is none.
        /// </summary>
        public string Server2 { get; set; } = "";

        public string Secret { get; set; } = "";

        public string Secret2 { get; set; } = "";

        public LoggingLevel LogLevel { get; set; } = LoggingLevel.Error;

        public bool AcceptSelfSigned { get; set; }

        public SecurityProtocolType ClientTlsVersion { get; set; } = SecurityProtocolType.Tls12;

        public bool AllowNonSwivelUsers { get; set; }

        public WebProxyTypes WebProxyType { get; set; }

        public string WebProxy { get; set; }

        public string UserAgent { get; set; }

        public Dictionary<string, string> WebHeaders { get; set; } = new Dictionary<string, string>();

        public bool IgnoreDomainPrefix { get; set; }

        public bool IgnoreDomainSuffix { get; set; }

        /// <summary>
        /// Gets the address of a servlet on the primary or the standby appliance.
        /// </summary>
        /// <param name="servlet">The name of the servlet.</param>
        /// <param name="standby">If true, the standby appliance; else the primary one.</param>
        /// <returns>The servlet's address.</returns>
        public string GetServletAddress(string servlet, bool standby)
        {
            return (standby ? this.Server2 : this.Server).TrimEnd('/') + "/" + servlet;
        }

        public string GetTuringUrl(bool standby)
        {
            return this.GetServletAddress("SCImage", standby);
        }

        public string GetMessageUrl(bool standby)
        {
            return this.GetServletAddress("DCMessage", standby);
        }

        public string GetPushUrl(bool standby)
        {
            return this.GetServletAddress("TCImageCall", standby);
        }

        public string GetPinpadUrl(bool standby)
        {
            return this.GetServletAddress("SCPinPad", standby);
        }

        public string GetSCTextUrl(bool standby)
        {
            return this.GetServletAddress("SCText", standby);
        }
    }
}
