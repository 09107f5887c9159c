/*
 * End-to-end tests copy the built exe and its config into a fresh folder, import shared test
 * certificates into a CurrentUser store private to that folder, and run the exe under mono. Each
 * test rewrites config values through Run, which saves them to the file, so later runs in the same
 * test keep them. Exec starts every child process and fails the test on a timeout or a nonzero
 * exit code. RunWithSmtp starts a local SMTP server that prints each message it gets, and tests
 * check that output, the console and the log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ClientCertChk.Tests
{
    /// <summary>
    /// Runs the built exe as a user would: its own folder, config and CurrentUser store, and
    /// Debian's aiosmtpd as the mail server. The message box needs DISPLAY (Xvfb) and xdotool.
    /// </summary>
    public class RunTests : IClassFixture<RunTests.Certificates>, IDisposable
    {
        /// <summary>
        /// A CA whose name is listed, one that is not, and four certificates: near (5 days) and
        /// far (365 days) from the listed CA with keys, stranger from the other CA with a key, and
        /// nokey from the listed CA without one.
        /// </summary>
        public class Certificates : IDisposable
        {
            /// <summary>
            /// A new GUID per fixture keeps parallel or leftover runs from sharing files.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "certchk-" + Guid.NewGuid().ToString("N"));

            public Certificates()
            {
                Directory.CreateDirectory(Dir);
                // bash -e stops at the first failing command, and Exec then fails the fixture;
                // each certificate's key is bundled with it into a .pfx under the password pw
                // using OpenSSL's legacy algorithms.
                Exec(Dir, null, "bash", "-ec '" +
                    "ca() { openssl req -x509 -newkey rsa:2048 -nodes -keyout $1.key -out $1.crt -days 3650 -subj \"/CN=$2\"; }; " +
                    "cert() { openssl req -newkey rsa:2048 -nodes -keyout $1.key -out $1.csr -subj /CN=$1; " +
                    "openssl x509 -req -in $1.csr -CA $2.crt -CAkey $2.key -CAcreateserial -out $1.crt -days $3; " +
                    "openssl pkcs12 -export -legacy -in $1.crt -inkey $1.key -out $1.pfx -passout pass:pw; }; " +
                    "ca listed \"Corp Issuing CA\"; ca other \"Other CA\"; " +
                    "cert near listed 5; cert far listed 365; cert stranger other 5; cert nokey listed 5'");
            }

            public void Dispose()
            {
                // Recursive delete removes every generated key, certificate and serial file.
                Directory.Delete(Dir, true);
            }
        }

        /// <summary>
        /// xUnit builds a new instance of the class per test, so each test gets its own folder,
        /// log, config and store.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "certchk-run-" + Guid.NewGuid().ToString("N"));

        public RunTests(Certificates certs)
        {
            Directory.CreateDirectory(dir);
            string bin = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            File.Copy(Path.Combine(bin, "ClientCertChk.exe"), Path.Combine(dir, "ClientCertChk.exe"));
            File.Copy(Path.Combine(bin, "ClientCertChk.exe.config"), Path.Combine(dir, "ClientCertChk.exe.config"));
            // certmgr gets the same XDG_CONFIG_HOME that Store later passes to the exe, so both
            // use one store; nokey is added from its .crt alone and so has no private key.
            Exec(certs.Dir, Store(), "bash", "-ec 'for c in near far stranger; do certmgr -add -c -p pw My $c.pfx; done; certmgr -add -c My nokey.crt'");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Dictionary<string, string> Store()
        {
            return new Dictionary<string, string> { { "XDG_CONFIG_HOME", Path.Combine(dir, "store") } };
        }

        private static string Exec(string workDir, Dictionary<string, string> env, string file, string args, Action<Process> whileRunning = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var e in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[e.Key] = e.Value;
            using (Process p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, so a child that fills one
                // pipe cannot stall while the test waits for it to exit.
                var output = p.StandardOutput.ReadToEndAsync();
                var errors = p.StandardError.ReadToEndAsync();
                // The callback runs while the process is still alive, which lets a test answer a
                // message box the exe is waiting on.
                whileRunning?.Invoke(p);
                // A child still running after 60 seconds fails the test instead of hanging it.
                Assert.True(p.WaitForExit(60000), file + " did not end");
                p.WaitForExit();
                // The failure message carries the child's standard error.
                Assert.True(p.ExitCode == 0, file + " failed: " + errors.Result);
                return output.Result;
            }
        }

        /// <summary>Sets appSettings and the SMTP port in the run's config, runs the exe, and returns its console.</summary>
        private string Run(Dictionary<string, string> settings, int smtpPort = 25, Action<Process> whileRunning = null)
        {
            string configPath = Path.Combine(dir, "ClientCertChk.exe.config");
            XDocument config = XDocument.Load(configPath);
            foreach (var s in settings)
                config.Descendants("add").Single(a => (string)a.Attribute("key") == s.Key).SetAttributeValue("value", s.Value);
            // Run always writes the port, so a call without smtpPort resets it to 25.
            config.Descendants("network").Single().SetAttributeValue("port", smtpPort);
            config.Save(configPath);
            return Exec(dir, Store(), "mono", "ClientCertChk.exe", whileRunning);
        }

        private string Log()
        {
            return File.ReadAllText(Path.Combine(dir, "ClientCertChk.log"));
        }

        private static Dictionary<string, string> Days(string user, string admin)
        {
            return new Dictionary<string, string> { { "SettingDaysUser", user }, { "SettingDaysAdmin", admin } };
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs the exe with aiosmtpd listening, and returns what the server printed.</summary>
        private string RunWithSmtp(Dictionary<string, string> settings, out string console)
        {
            int port = FreePort();
            // -u keeps Python's output unbuffered so each printed message reaches the pipe.
            ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l localhost:" + port) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process smtp = Process.Start(psi))
            {
                var received = smtp.StandardOutput.ReadToEndAsync();
                // Polls for up to about ten seconds until the server accepts a connection; if it
                // never does, the run goes ahead anyway.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("localhost", port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                console = Run(settings, port);
                // Killing the server closes its output, which lets the pending read finish.
                smtp.Kill();
                return received.Result;
            }
        }

        [Fact]
        public void CheckRunListsListedCertificatesWithKeyAndLogsEvery()
        {
            // The console lists only certificates from the listed CA that have a private key.
            string console = Run(Days("0", "0"));

            Assert.Contains(". CN=near", console);
            Assert.Contains(". CN=far", console);
            Assert.DoesNotContain("CN=stranger", console);
            Assert.DoesNotContain("CN=nokey", console);
            Assert.EndsWith("ClientCertChk :: End.", console.Trim());
            string log = Log();
            // The log gets a Valid To line for every certificate in the store, including those the
            // console omits.
            foreach (string cn in new[] { "near", "far", "stranger", "nokey" })
                Assert.Contains("CN=" + cn + " Valid To: ", log);
        }

        [Fact]
        public void UserAlertShowsMessageBox()
        {
            bool closed = false;
            // A 30-day user threshold covers the near certificate's 5 days.
            string console = Run(Days("30", "0"), whileRunning: p =>
            {
                // Up to 60 tries 500 ms apart, about 30 seconds, stays inside Exec's 60-second
                // limit.
                for (int i = 0; i < 60 && !closed; i++)
                {
                    // xdotool search exits nonzero when it finds no window, and || true keeps that
                    // from failing Exec.
                    string id = Exec(dir, null, "bash", "-c 'xdotool search --name \"Certificate Expiration Warning\" || true'").Trim();
                    if (id.Length > 0)
                    {
                        // Only the first matching window id is used; Return dismisses the box so
                        // the exe can go on.
                        Exec(dir, null, "xdotool", "windowfocus --sync " + id.Split('\n')[0] + " key Return");
                        closed = true;
                    }
                    else Thread.Sleep(500);
                }
            });

            Assert.True(closed, "no message box");
            Assert.EndsWith("ClientCertChk :: End.", console.Trim());
        }

        [Fact]
        public void AdminAlertMailsEveryListedCertificate()
        {
            string console;
            // The mail names far too, though it is 365 days out, while stranger from the unlisted
            // CA is left out.
            string received = RunWithSmtp(Days("0", "30"), out console);

            Assert.Contains("Subject: ClientCertChk - Expiration Notice !", received);
            Assert.Contains("From: clientcertchk@localhost", received);
            Assert.Contains("To: admin@localhost", received);
            Assert.Contains("\"CN=near\" expires", received);
            Assert.Contains("\"CN=far\" expires", received);
            Assert.DoesNotContain("CN=stranger", received);

            // No server listening: the failure is logged and the run still ends.
            console = Run(Days("0", "30"), FreePort());
            Assert.Contains("ERROR", Log());
            Assert.EndsWith("ClientCertChk :: End.", console.Trim());
        }

        [Fact]
        public void NoListedCertificateIsAllOk()
        {
            var settings = Days("0", "30");
            // The setting is given a CA name that no certificate has, so none counts as listed.
            settings["settingThumbprints"] = "CN=Nobody";
            string console;
            string received = RunWithSmtp(settings, out console);

            Assert.Contains("ClientCertChk :: All Certificates OK !!!!", console);
            Assert.Contains("ClientCertChk :: All Certificates OK !!!!", Log());
            // The server printed no message, so no mail was sent.
            Assert.DoesNotContain("MESSAGE FOLLOWS", received);
        }

        [Fact]
        public void BadDaySettingEndsWithOneError()
        {
            string console;
            // A day setting that is not a number stops the run before any mail is sent.
            string received = RunWithSmtp(Days("soon", "30"), out console);

            Assert.StartsWith("Error :: ", console.Trim());
            // The console holds exactly one line, the error.
            Assert.Single(console.Trim().Split('\n'));
            Assert.Contains(" Error :: ", Log());
            Assert.DoesNotContain("MESSAGE FOLLOWS", received);
        }
    }
}
