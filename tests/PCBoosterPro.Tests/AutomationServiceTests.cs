using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class AutomationServiceTests : IDisposable
    {
        /// <summary>
        /// Registry subkeys these tests write. Each test starts and ends with none of them, so no
        /// settings, profiles or activity carry over.
        /// </summary>
        private static readonly string[] Keys = { "EmailReports", "AutomationProfiles", "Activity" };

        public AutomationServiceTests()
        {
            // xUnit makes a new instance per test, so this clears what an earlier run left behind
            // if it stopped before Dispose.
            Dispose();
        }

        public void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw when the key is absent.
            foreach (string key in Keys) Registry.CurrentUser.DeleteSubKeyTree(AppInfo.RegistryRoot + "\\" + key, false);
        }

        /// <summary>
        /// A one-message SMTP server on 127.0.0.1; the task gives back the whole conversation the
        /// client sent.
        /// </summary>
        private static Task<string> StartSmtpServer(out int port)
        {
            // Port 0 lets the system pick a free port, which is read back before any client
            // connects.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is already started, so the client can connect at once; only one client
            // is accepted.
            return Task.Run(delegate
            {
                StringBuilder received = new StringBuilder();
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    // An SMTP client waits for the 220 greeting before it sends EHLO.
                    writer.WriteLine("220 localhost ESMTP test");
                    bool data = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.AppendLine(line);
                        // Inside DATA, lines are only recorded until the lone "." that ends the
                        // message; then one 250 reply is sent.
                        if (data) { if (line == ".") { data = false; writer.WriteLine("250 Queued"); } continue; }
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        // "250-" marks a continued reply and "250 " the last line; only 8BITMIME
                        // is offered, with no STARTTLS or AUTH.
                        if (verb == "EHLO") { writer.WriteLine("250-localhost"); writer.WriteLine("250 8BITMIME"); }
                        else if (verb == "DATA") { data = true; writer.WriteLine("354 End with ."); }
                        else if (verb == "QUIT") { writer.WriteLine("221 Bye"); break; }
                        else writer.WriteLine("250 OK");
                    }
                }
                // Reached after QUIT or when the client closes the connection.
                listener.Stop();
                return received.ToString();
            });
        }

        private static EmailReportSettings LocalSettings(int port)
        {
            // No SSL and empty credentials, since the loopback server offers neither.
            return new EmailReportSettings { Enabled = true, Host = "127.0.0.1", Port = port, UseSsl = false, Username = String.Empty, Password = String.Empty, From = "booster@example.test", To = "admin@example.test" };
        }

        private static string PrepareScheduler()
        {
            string scratch = Stubs.NewScratch();
            File.Copy(Path.Combine(Stubs.Folder, "schtasks.exe"), Path.Combine(scratch, "schtasks.exe"));
            Environment.CurrentDirectory = scratch;
            // The tests read this file back as the registered tasks, one tab-separated line per
            // task.
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_STATE", Path.Combine(scratch, "tasks.state"));
            return scratch;
        }

        private static AutomationProfile StorageProfileOfTwoFolders(string scratch)
        {
            Directory.CreateDirectory(Path.Combine(scratch, "Photos", "2025"));
            Directory.CreateDirectory(Path.Combine(scratch, "Music"));
            // Photos holds 1000 + 2000 bytes, with the subfolder counted, and Music holds 500, so
            // the run finds 3500 bytes in 3 files.
            File.WriteAllBytes(Path.Combine(scratch, "Photos", "a.jpg"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(scratch, "Photos", "2025", "b.jpg"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(scratch, "Music", "c.mp3"), new byte[500]);
            return new AutomationProfile
            {
                Name = "Folder sizes", Mode = AutomationMode.Storage, Frequency = AutomationFrequency.Weekly, StartTime = new TimeSpan(6, 0, 0),
                Targets = Path.Combine(scratch, "Photos") + ";" + Path.Combine(scratch, "Music")
            };
        }

        [Fact]
        public void EmailSettingsReadBackTheSameWithThePasswordProtected()
        {
            EmailReportSettings saved = new EmailReportSettings { Enabled = true, FailuresOnly = true, Host = "smtp.example.test", Port = 2525, UseSsl = false, Username = "reports", Password = "s3cret pässword", From = "pc@example.test", To = "me@example.test" };
            AutomationService.SaveEmailSettings(saved);

            EmailReportSettings loaded = AutomationService.LoadEmailSettings();
            // The non-ASCII letter in the password checks that it survives the round trip
            // unchanged.
            Assert.Equal(new object[] { true, true, "smtp.example.test", 2525, false, "reports", "s3cret pässword", "pc@example.test", "me@example.test" },
                new object[] { loaded.Enabled, loaded.FailuresOnly, loaded.Host, loaded.Port, loaded.UseSsl, loaded.Username, loaded.Password, loaded.From, loaded.To });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppInfo.RegistryRoot + "\\EmailReports"))
            {
                byte[] stored = (byte[])key.GetValue("Password");
                // Both UTF-8 and UTF-16 decodings of the stored bytes are checked, so the plain
                // password is in neither.
                Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(stored));
                Assert.DoesNotContain("s3cret", Encoding.Unicode.GetString(stored));
            }
        }

        [Fact]
        public async Task TestEmailArrivesAtTheSmtpServer()
        {
            int port;
            Task<string> server = StartSmtpServer(out port);
            AutomationOperationResult result = AutomationService.SendTestEmail(LocalSettings(port));
            Assert.True(result.Success, result.Message);
            // Awaited after the send, and the server's task ends only after QUIT or a closed
            // connection, so the whole conversation is in.
            string received = await server;
            Assert.Contains("RCPT TO:<admin@example.test>", received);
            Assert.Contains("This is a test email from raldaLia PC Booster Pro", received);
        }

        [Fact]
        public void TestEmailToAClosedPortIsAFailedResult()
        {
            // Binding and then stopping gives a port with nothing listening, so the connection is
            // refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            AutomationOperationResult result = AutomationService.SendTestEmail(LocalSettings(port));
            Assert.False(result.Success);
            Assert.StartsWith("The test email could not be sent.", result.Message);
            // The message must carry more than a few characters beyond the fixed prefix, which
            // means a reason is appended.
            Assert.True(result.Message.Length > "The test email could not be sent.".Length + 5, result.Message);
        }

        [Fact]
        public void ActivityIsListedNewestFirstSearchedAndExported()
        {
            DateTime now = DateTime.UtcNow;
            // Saved first but listed second, so the list is ordered by start time, newest first,
            // and not by save order.
            AutomationService.SaveActivity(new ActivityRecord { Id = "old", ProfileName = "Registry fix", Mode = "Registry", StartedUtc = now.AddHours(-2), CompletedUtc = now.AddHours(-2), Success = true, Status = "Completed", Files = 3, Detail = "3 entries fixed" });
            AutomationService.SaveActivity(new ActivityRecord { Id = "new", ProfileName = "Manual Storage Map", Mode = "Storage", Targets = "D:\\", StartedUtc = now.AddMinutes(-1), CompletedUtc = now, Success = true, Status = "Scan completed", ScannedBytes = 5000000000, Detail = "12 folders, \"quoted\", reviewed" });

            Assert.Equal(new[] { "new", "old" }, AutomationService.LoadActivity().Select(record => record.Id));
            // 5000000000 is larger than int.MaxValue, so this checks that the byte count keeps all
            // 64 bits.
            Assert.Equal(5000000000, AutomationService.LoadActivity()[0].ScannedBytes);
            // An upper-case query still finds "Registry", so the search ignores case.
            Assert.Equal(new[] { "old" }, AutomationService.SearchActivity("REGISTRY").Select(record => record.Id));

            string csv = Path.Combine(Stubs.NewScratch(), "activity.csv");
            AutomationService.ExportActivity(csv, AutomationService.LoadActivity());
            string[] lines = File.ReadAllLines(csv);
            // The header line plus one line per record.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Started (UTC),Completed (UTC),Profile,Mode,Targets,Status,Success,Scanned bytes", lines[0]);
            // Text fields are quoted with inner quotes doubled, Yes and the numbers are not, and
            // "D:\" keeps its backslash.
            Assert.EndsWith("\"Manual Storage Map\",\"Storage\",\"D:\\\",\"Scan completed\",Yes,5000000000,0,0,0,0,\"12 folders, \"\"quoted\"\", reviewed\"", lines[1]);
        }

        [Fact]
        public void EnabledProfileIsScheduledAndDeletingItRemovesTheTask()
        {
            string scratch = PrepareScheduler();
            AutomationProfile profile = new AutomationProfile { Name = "Morning clean", Mode = AutomationMode.Normal, Frequency = AutomationFrequency.Daily, StartTime = new TimeSpan(7, 30, 0), Enabled = true, AutoClean = true };

            AutomationOperationResult saved = AutomationService.SaveProfile(profile);
            Assert.True(saved.Success, saved.Message);
            AutomationProfile listed = Assert.Single(AutomationService.LoadProfiles());
            Assert.Equal(new object[] { profile.Id, "Morning clean", AutomationMode.Normal, new TimeSpan(7, 30, 0), true, true }, new object[] { listed.Id, listed.Name, listed.Mode, listed.StartTime, listed.Enabled, listed.AutoClean });
            string task = Assert.Single(File.ReadAllLines(Path.Combine(scratch, "tasks.state")));
            string[] fields = task.Split('\t');
            // The task name is the product folder plus the profile Id, and 7:30 becomes "07:30".
            Assert.Equal(new[] { "raldaLia PC Booster Pro\\" + profile.Id, "DAILY", "-", "07:30" }, fields.Take(4));
            // The task runs the quoted assembly path with --run-automation and the profile Id.
            Assert.Equal("\"" + typeof(AutomationService).Assembly.Location + "\" --run-automation " + profile.Id, fields[4]);

            AutomationOperationResult deleted = AutomationService.DeleteProfile(listed);
            Assert.True(deleted.Success, deleted.Message);
            // After deletion the state file is left empty; it is not removed.
            Assert.Empty(File.ReadAllLines(Path.Combine(scratch, "tasks.state")));
            Assert.Empty(AutomationService.LoadProfiles());
        }

        [Fact]
        public async Task StorageProfileRunRecordsTheScannedBytesAndMailsTheReport()
        {
            AutomationProfile profile = StorageProfileOfTwoFolders(Stubs.NewScratch());
            profile.Id = "storage-now";
            int port;
            Task<string> server = StartSmtpServer(out port);
            AutomationService.SaveEmailSettings(LocalSettings(port));

            AutomationOperationResult result = AutomationService.RunProfile(profile, System.Threading.CancellationToken.None, null);
            Assert.True(result.Success, result.Message);
            ActivityRecord record = Assert.Single(AutomationService.LoadActivity());
            // The mode is stored as text, and 3500 bytes in 3 files come from the two folders.
            Assert.Equal(new object[] { "storage-now", "Storage", 3500L, 3, "Scan completed" }, new object[] { record.ProfileId, record.Mode, record.ScannedBytes, record.Files, record.Status });
            string received = await server;
            Assert.Contains("Profile: Folder sizes", received);
            Assert.Contains("Status: Scan completed", received);
        }

        [Fact]
        public void FailuresOnlySendsNoReportForASuccessfulRun()
        {
            AutomationProfile profile = StorageProfileOfTwoFolders(Stubs.NewScratch());
            // No SMTP server is started here. A result that never mentions email shows that no
            // report was tried for the successful run.
            EmailReportSettings settings = LocalSettings(1);
            settings.FailuresOnly = true;
            AutomationService.SaveEmailSettings(settings);

            AutomationOperationResult result = AutomationService.RunProfile(profile, System.Threading.CancellationToken.None, null);
            Assert.True(result.Success, result.Message);
            Assert.DoesNotContain("email", result.Message);
        }

        [Fact]
        public void DeepProfileWithoutAutoCleanAddsTheComponentAnalysisAndRemovesNothing()
        {
            string scratch = Stubs.NewScratch();
            Directory.CreateDirectory(Path.Combine(scratch, "store"));
            // 3000 + 5000 = 8000 bytes of packages, hence CandidateBytes of at least 8000 below.
            File.WriteAllBytes(Path.Combine(scratch, "store", "one.cab"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(scratch, "store", "two.cab"), new byte[5000]);
            File.Copy(Path.Combine(Stubs.Folder, "dism.exe"), Path.Combine(scratch, "dism.exe"));
            Environment.CurrentDirectory = scratch;
            Environment.SetEnvironmentVariable("DISM_STUB_STORE", Path.Combine(scratch, "store"));
            AutomationProfile profile = new AutomationProfile { Id = "deep", Name = "Deep check", Mode = AutomationMode.Deep, AutoClean = false };

            AutomationOperationResult result = AutomationService.RunProfile(profile, System.Threading.CancellationToken.None, null);
            Assert.True(result.Success, result.Message);
            ActivityRecord record = Assert.Single(AutomationService.LoadActivity());
            Assert.Equal("Deep", record.Mode);
            Assert.True(record.CandidateBytes >= 8000, record.CandidateBytes.ToString());
            Assert.Equal(0, record.CleanedBytes);
            Assert.Contains("Junk scan:", record.Detail);
            // Without AutoClean both packages must still be there.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(scratch, "store")).Length);
        }

        [Fact]
        public void RunArgumentRunsTheSavedProfile()
        {
            string scratch = PrepareScheduler();
            AutomationProfile profile = StorageProfileOfTwoFolders(scratch);
            profile.Enabled = true;
            Assert.True(AutomationService.SaveProfile(profile).Success);
            string command = File.ReadAllText(Path.Combine(scratch, "tasks.state")).Split('\t')[4].Trim();

            // Started as the task's command line names it: the program, then the run argument.
            string exe = command.Substring(1, command.IndexOf('"', 1) - 1);
            using (Process run = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = command.Substring(exe.Length + 3), UseShellExecute = false }))
            {
                // A child that hangs fails the test after 60 seconds instead of blocking the run.
                Assert.True(run.WaitForExit(60000));
                Assert.Equal(0, run.ExitCode);
            }
            // The child process records its activity in the same registry, which is read here.
            ActivityRecord record = Assert.Single(AutomationService.LoadActivity());
            Assert.Equal(profile.Id, record.ProfileId);
            Assert.Equal(3500L, record.ScannedBytes);
        }
    }
}
