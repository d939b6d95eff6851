/*
 * Runs a command-line sign-in for the one user named as the argument. It reads the password,
 * starts a session and saves that session's security-string image as a PNG in the temp folder. It
 * then reads the one-time code the user works out from the image and logs in. The exit code is 2
 * for wrong usage, 0 when signed in and 1 otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace com.cydalix.authprovider.example
{
    /// <summary>
    /// Signs a user in with a password and the one-time code read from the security-string image.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: example.exe USERNAME");
                return 2;
            }
            string username = args[0];
            using (SwivelAuthClient client = new SwivelAuthClient())
            {
                Console.Write("Password: ");
                string password = Console.ReadLine();
                // The session must exist before the image is fetched, since GetImage is asked for
                // this session id.
                string sessionId = client.StartSession(username);
                int status;
                string file = Path.Combine(Path.GetTempPath(), "security-string.png");
                using (Image image = client.GetImage(sessionId, username, out status))
                {
                    image.Save(file, ImageFormat.Png);
                }
                Console.WriteLine("The security string is in {0}", file);
                Console.Write("One-time code: ");
                string otc = Console.ReadLine();
                bool signedIn = client.Login(username, password, otc);
                Console.WriteLine(signedIn ? "Signed in" : "Not signed in");
                Console.WriteLine(client.Error);
                return signedIn ? 0 : 1;
            }
        }
    }
}
