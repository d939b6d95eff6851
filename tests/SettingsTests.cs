/*
 * Tests the settings type in two ways. One test reads the application configuration inside a
 * separate AppDomain through a MarshalByRefObject helper and asserts each parsed value. The other
 * flips the domain-stripping flags on a settings object already handed to an auth client and
 * checks the adjusted usernames.
 */
using System;
using System.Net;
using Xunit;

namespace com.cydalix.authprovider.tests
{
    public class SettingsTests
    {
        // Once System.Web's HttpUtility has run in the test domain, Mono reads the testhost's
        // configuration in place of this App.config: read it in a domain of its own.
        [Fact]
        public void SettingsFromConfigurationReadsAppConfig()
        {
            // Passing the current setup information gives the new domain the same base directory
            // and configuration file.
            AppDomain domain = AppDomain.CreateDomain("settings", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                ((ConfigurationCheck)domain.CreateInstanceAndUnwrap(typeof(ConfigurationCheck).Assembly.FullName, typeof(ConfigurationCheck).FullName)).Run();
            }
            finally
            {
                // Unloading in finally releases the domain even when an assertion inside it fails.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes CreateInstanceAndUnwrap return a proxy, so Run
        /// executes and reads configuration inside the new domain.
        /// </summary>
        private class ConfigurationCheck : MarshalByRefObject
        {
            public void Run()
            {
                SwivelSettings settings = SwivelSettings.SettingsFromConfiguration;

                Assert.True(SwivelSettings.Configured);
                Assert.Equal("tests-{0}.log", SwivelSettings.LogFile);
                Assert.Equal("primary-secret", settings.Secret);
                Assert.Equal("", settings.Secret2);
                Assert.Equal(LoggingLevel.Info, settings.LogLevel);
                Assert.True(settings.IgnoreDomainSuffix);
                Assert.False(settings.IgnoreDomainPrefix);
                Assert.Equal(SwivelSettings.WebProxyTypes.Manual, settings.WebProxyType);
                Assert.Equal(SecurityProtocolType.Tls12, settings.ClientTlsVersion);
                Assert.Equal("north", settings.WebHeaders["X-Tenant"]);
                // The boolean argument selects between the two configured endpoints: false expects
                // port 8181 and true expects 8182.
                Assert.Equal("http://127.0.0.1:8181/agent/SCImage", settings.GetTuringUrl(false));
                Assert.Equal("http://127.0.0.1:8182/agent/SCImage", settings.GetTuringUrl(true));
                Assert.Equal("http://127.0.0.1:8181/agent/DCMessage", settings.GetMessageUrl(false));
                Assert.Equal("http://127.0.0.1:8182/agent/TCImageCall", settings.GetPushUrl(true));
                Assert.Equal("http://127.0.0.1:8182/agent/SCPinPad", settings.GetPinpadUrl(true));
                Assert.Equal("http://127.0.0.1:8181/agent/SCText", settings.GetSCTextUrl(false));
            }
        }

        [Fact]
        public void AdjustUsernameDropsDomainPrefixAndSuffixWhenAsked()
        {
            SwivelSettings settings = new SwivelSettings();
            // The client keeps this same settings object, so flag changes made afterwards alter
            // its results.
            SwivelAuthClient client = new SwivelAuthClient(settings, false, false);
            Assert.Equal("CORP\\alice", client.AdjustUsername("CORP\\alice"));
            Assert.Equal("alice@corp.example", client.AdjustUsername("alice@corp.example"));

            settings.IgnoreDomainPrefix = true;
            settings.IgnoreDomainSuffix = true;
            Assert.Equal("alice", client.AdjustUsername("CORP\\alice"));
            Assert.Equal("alice", client.AdjustUsername("alice@corp.example"));
            // A backslash with nothing before it is not treated as a domain prefix, so the name
            // comes back unchanged.
            Assert.Equal("\\alice", client.AdjustUsername("\\alice"));
        }
    }
}
