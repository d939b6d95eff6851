using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace com.cydalix.authprovider.tests
{
    public class ClientTests : IClassFixture<ApplianceFixture>
    {
        private readonly ApplianceFixture appliances;

        public ClientTests(ApplianceFixture appliances)
        {
            this.appliances = appliances;
        }

        // The one-time code of a PIN: for each digit d, the character at place d of the session's security string.
        internal static string Otc(SwivelAuthClient client, string sessionId, string pin)
        {
            int status;
            string security = client.GetSCText(sessionId, out status);
            // Place d means index IndexOf(d), so '1' is index 0 and '0' is index 9; with security
            // string 7305194826 and PIN 1234 the code is 7305.
            return new string(pin.Select(d => security["1234567890".IndexOf(d)]).ToArray());
        }

        [Fact]
        public async Task PingPassesForAnApplianceUpAndFailsForAClosedPort()
        {
            SwivelSettings settings = this.appliances.Settings();
            Assert.True(await new SwivelAuthClient(settings).Ping(false));
            // Nothing listens on a FreeAddress port, so the second client's ping is expected to
            // fail on the connection.
            settings.Server = ApplianceFixture.FreeAddress();
            Assert.False(await new SwivelAuthClient(settings).Ping(false));
        }

        [Fact]
        public void UserExistsForAKnownUserWithTheRightSecret()
        {
            SwivelSettings settings = this.appliances.Settings();
            SwivelAuthClient client = new SwivelAuthClient(settings);
            Assert.True(client.UserExists("alice"));
            Assert.False(client.UserExists("nobody"));
            // The test expects the client to pick up the changed Secret on its next call, since it
            // was built with this same settings object.
            settings.Secret = "wrong";
            Assert.False(client.UserExists("alice"));
            Assert.Equal("Invalid agent secret", client.Error);
        }

        [Fact]
        public void StartSessionGivesAnIdOrADummyForAnUnknownUser()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            Assert.Matches("^[0-9a-f]{32}$", client.StartSession("alice"));
            // An unknown user is expected to get an empty id, but with true as the second argument
            // still a 32-hex-digit one.
            Assert.Equal("", client.StartSession("nobody"));
            Assert.Matches("^[0-9a-f]{32}$", client.StartSession("nobody", true));
        }

        [Fact]
        public void LoginPassesWithTheOneTimeCodeAndFailsWithAWrongOne()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            string sessionId = client.StartSession("alice");
            Assert.False(client.Login("alice", "alicepass", "0000"));
            Assert.Equal("Authentication failed for alice", client.Error);
            Assert.True(client.Login("alice", "alicepass", Otc(client, sessionId, "1234")));
        }

        [Fact]
        public void LoginLetsUnknownUsersThroughOnlyWhenTheApplianceAnswers()
        {
            SwivelSettings settings = this.appliances.Settings();
            settings.AllowNonSwivelUsers = true;
            // With AllowNonSwivelUsers an unknown user passes while the appliance answers, but the
            // test expects a failure when nothing is reachable at Server.
            Assert.True(new SwivelAuthClient(settings).Login("nobody", "x", "y"));
            settings.Server = ApplianceFixture.FreeAddress();
            Assert.False(new SwivelAuthClient(settings).Login("nobody", "x", "y"));
        }

        [Fact]
        public void ChangePinThenLoginWithTheNewPin()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            string sessionId = client.StartSession("bob");
            Assert.True(client.ChangePin("bob", "bobpass", "newpass", Otc(client, sessionId, "5678"), Otc(client, sessionId, "4321")));
            // A new session gets a new shuffled security string, so the code for 4321 must be
            // worked out again from it.
            sessionId = client.StartSession("bob");
            Assert.True(client.Login("bob", "newpass", Otc(client, sessionId, "4321")));
        }

        [Fact]
        public void GetImageDrawsTheSessionOrABlankWithNoSessionOrUser()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            int status;
            Image image = client.GetImage(client.StartSession("alice"), null, out status);
            Assert.Equal(200, status);
            // The session's image has two lines; the bogus one for an unknown session has one.
            Assert.True(image.Height > client.GetImage("unknown", null, out status).Height);
            Assert.Equal(1, client.GetImage(null, null, out status).Width);
        }

        [Fact]
        public void GetMessageDrawsAnImage()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            int status;
            // A width above 1 tells a drawn image from the 1-pixel blank.
            Assert.True(client.GetMessage(null, "alice", out status).Width > 1);
            Assert.Equal(200, status);
        }

        [Fact]
        public void GetOneTouchResponseGivesTheCodeOncePushed()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            int status;
            string sessionId = client.StartSession("carol");
            Assert.Equal("", client.GetOneTouchResponse(sessionId, out status));
            Assert.True(client.GetOneTouch(sessionId, "carol", out status).Width > 1);
            // The expected code is the one for PIN 9090, so this relies on 9090 being carol's PIN
            // in users.txt.
            Assert.Equal(Otc(client, sessionId, "9090"), client.GetOneTouchResponse(sessionId, out status));
        }

        [Fact]
        public void GetPinpadImageForUsernameAndForSessionId()
        {
            SwivelAuthClient client = new SwivelAuthClient(this.appliances.Settings());
            int status;
            string sessionId = client.StartSession("alice");
            Assert.True(client.GetPinpadImageForUsername("alice", "1", out status).Width > 1);
            Assert.Equal(200, status);
            Assert.True(client.GetPinpadImageForSessionId(sessionId, "2", out status).Width > 1);
            Assert.Equal(200, status);
        }

        [Fact]
        public void ForcedStandbyReachesTheStandbyWithSecret2()
        {
            SwivelSettings settings = this.appliances.Settings();
            settings.Server = ApplianceFixture.FreeAddress();
            settings.Server2 = this.appliances.Standby;
            // The test expects the third constructor argument to force the standby, so the call
            // goes to Server2 with Secret2 while Server is a closed port.
            Assert.True(new SwivelAuthClient(settings, false, true).UserExists("alice"));
        }
    }
}
