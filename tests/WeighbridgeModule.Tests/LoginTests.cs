/*
 * Tests logging in through LoginViewModel against a StandInServer. It covers a successful login
 * and what it stores locally, the refusal message for each bad input or setting, and offline
 * authentication once the server is stopped. Each test starts its own server and disposes of it at
 * the end. TestEnvironment.LoginAsync performs the full online login.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GenLib.Utils;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using WastedgeServer;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J1, J2: the seed user logs in against the stand-in server; refusals; offline authentication.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// Runs one login with a fresh view model; offlineFirst sets OfflineAuthenticateFirst. Only
        /// the LoginResult is returned, so callers check its Succ, ErrorMessage or Session.
        /// </summary>
        static async Task<LoginResult> Login(string user, string password, bool offlineFirst = false)
        {
            var vm = new LoginViewModel { OfflineAuthenticateFirst = offlineFirst };
            return (await vm.LoginAsync(user, password)).Result;
        }

        [Fact]
        public async Task LoginAsync_SeedUser_LoadsBranchesInvoiceSettingAndTicketNumber()
        {
            using (var server = new StandInServer())
            {
                server.Start(0);
                MainViewModel main = await TestEnvironment.LoginAsync(server);

                // After login, the branch, invoice setting and ticket number are saved locally.
                // The asserts read them back through Program and SessionRepository.
                Assert.Equal("2", Program.InstallationSettings.MyBranches.Single().Id);
                Assert.Equal("GST", SessionRepository.GetInvoiceSetting().TaxCode);
                Assert.Equal(0.10M, main.Session.InvoiceSetting.TaxRate);
                Assert.Equal(1001, SessionRepository.GetCurrentTicketNumber().UniqueSeqNum);
                Assert.False(main.Session.Token.User.OfflineAuthenticatedOnly);
                // A new LoginViewModel restores the last user name, yet LastUser.xml must not
                // contain the password text.
                Assert.Equal("operator", new LoginViewModel().User.UserName);
                Assert.DoesNotContain("weigh123", File.ReadAllText(Path.Combine(Program.AppDataPath, "LastUser.xml")));

                // after the last local number the server gives a new unique sequence number
                XmlFileHelper.SaveToXmlEncrypted(Path.Combine(Program.AppDataPath, "TicketNum.dat"), new TicketNumber { UniqueSeqNum = 1001, LocalSeqNum = 9999 });
                // With LocalSeqNum at 9999 the local range is used up. The next ticket takes a new
                // unique number from the server, 1002, and the local part restarts at 0001, which
                // gives 10020001.
                Assert.Equal("10020001", main.Session.CreateNewTicket("T101").TicketNumber);
                main.LogOff();
            }
        }

        [Fact]
        public async Task LoginAsync_Refusals_GiveTheirMessages()
        {
            using (var server = new StandInServer())
            {
                server.Start(0);
                TestEnvironment.Reset(server.Url);

                // Each case sets one bad input or setting and asserts the exact message it
                // produces.
                Assert.Equal("User name and password cannot be empty.", (await Login("operator", "")).ErrorMessage);
                Assert.Equal("Unauthorized. Please check your user name and password.", (await Login("operator", "wrong")).ErrorMessage);

                Program.InstallationSettings.BranchTitles = "North,Nowhere";
                Assert.Equal("Couldn't find the ID that matches Branch Title(s): Nowhere.", (await Login("operator", "weigh123")).ErrorMessage);

                // BranchTitles is still bad here, yet the tip site message is expected, so the tip
                // site number is checked before branch titles are matched.
                Program.InstallationSettings.TipSiteNumber = "abc";
                Assert.StartsWith("Invalid Tip Site Number.", (await Login("operator", "weigh123")).ErrorMessage);

                TestEnvironment.Reset("not a url");
                Assert.Equal("Server URL is invalid.", (await Login("operator", "weigh123")).ErrorMessage);

                TestEnvironment.Reset(server.Url);
                Program.InstallationSettings.Company = "";
                Assert.Equal("Company name cannot be empty.", (await Login("operator", "weigh123")).ErrorMessage);
            }
        }

        [Fact]
        public async Task LoginAsync_ServerDown_LastUserAuthenticatedOffline()
        {
            using (var server = new StandInServer())
            {
                server.Start(0);
                (await TestEnvironment.LoginAsync(server)).LogOff();
                // The online login and LogOff before this point leave the user stored locally, and
                // the offline logins below rely on that once the server is down.
                server.Stop();

                LoginResult offline = await Login("operator", "weigh123");
                Assert.True(offline.Succ, offline.ErrorMessage);
                Assert.True(offline.Session.Token.User.OfflineAuthenticatedOnly);

                // With OfflineAuthenticateFirst, the cached session still carries the 0.10 tax
                // rate from the earlier online login.
                LoginResult first = await Login("operator", "weigh123", true);
                Assert.True(first.Succ, first.ErrorMessage);
                Assert.Equal(0.10M, first.Session.InvoiceSetting.TaxRate);

                // A wrong password fails both online and offline, and the message reports both
                // failures.
                string error = (await Login("operator", "wrong")).ErrorMessage;
                Assert.StartsWith("Failed to login to server:", error);
                Assert.EndsWith("(Offline authentication failed as well)", error);
            }
        }
    }
}
