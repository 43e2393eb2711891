/*
 * Sets environment variables that point the agent at a per-test TEMP folder, a fake registry, the
 * AccountManagement assembly and a post URL, then checks its exit code and the log it leaves in
 * TEMP. Tests that need a live API first start the ReportServer on a free loopback port. They wait
 * for its ready line, run the agent against it, read what it recorded and then kill it. Where
 * nothing listens, the post must fail without changing the agent's exit code of 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZalneVan.Tests
{
    // Runs the built ZalneVan.exe under Mono as a logon script would, with the stand-ins of stubs/.
    public class AgentTests
    {
        /// <summary>
        /// 32 letters and digits, which the tests expect the agent to accept and the server to
        /// match exactly.
        /// </summary>
        const string Token = "0123456789abcdefghijABCDEFGHIJ12";
        const string Usage = "{ logon | logoff | startup | shutdown } { token }";

        // <root>/tests/bin/<configuration>/net48/ -> <root>, and the same output folder of the other projects
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the output folder, for example /r/tests/bin/Debug/net48/ gives /r.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", ".."));
        /// <summary>
        /// With that example, /r/tests is cut off and the slashes trimmed, giving bin/Debug/net48,
        /// which is reused under src and stubs.
        /// </summary>
        static readonly string BinDir = Output.Substring(Path.Combine(Root, "tests").Length).Trim('/');

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own TEMP, registry and
        /// log.
        /// </summary>
        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        // http://127.0.0.1:<a port where nothing listens now>/
        static string FreeLoopbackPrefix()
        {
            // Port 0 lets the system pick a free port, which is released again so the server can
            // bind it or it stays unused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        static Process Mono(string exe, string arguments, Action<ProcessStartInfo> setUp = null)
        {
            // The exe path is quoted so spaces in it survive.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            setUp?.Invoke(start);
            return Process.Start(start);
        }

        // Runs the agent; returns its exit code, and its log through the out parameter
        int RunAgent(string arguments, string postUrl, out string log)
        {
            // Folder-per-key registry with values.xml, read by Mono from MONO_REGISTRY_PATH,
            // giving the agent Test OS as ProductName.
            string registry = Path.Combine(temp, "registry");
            string currentVersion = Path.Combine(registry, "LocalMachine", "software", "microsoft", "windows nt", "currentversion");
            Directory.CreateDirectory(currentVersion);
            File.WriteAllText(Path.Combine(currentVersion, "values.xml"),
                "<values><value name=\"ProductName\" type=\"string\">Test OS</value></values>");

            Process agent = Mono(Path.Combine(Root, "src", BinDir, "ZalneVan.exe"), arguments, start =>
            {
                // The agent writes ZalneVan_log.txt here, and it is read back below.
                start.EnvironmentVariables["TEMP"] = temp;
                // Mono then ignores case and backslashes when resolving file paths.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                start.EnvironmentVariables["COMPUTERNAME"] = "TESTPC";
                start.EnvironmentVariables["USERNAME"] = "tester";
                start.EnvironmentVariables["ZALNEVAN_POST_URL"] = postUrl;
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                start.EnvironmentVariables["MONO_PATH"] = Path.Combine(Root, "stubs", "AccountManagement", BinDir);
                start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin");
            });
            // Draining standard output before waiting keeps the agent from blocking on a full
            // pipe.
            agent.StandardOutput.ReadToEnd();
            // Fails the test if the agent has not exited within two minutes.
            Assert.True(agent.WaitForExit(120000));
            log = File.ReadAllText(Path.Combine(temp, "ZalneVan_log.txt"));
            return agent.ExitCode;
        }

        // Runs the agent against the report API stand-in; returns the agent's exit code
        int RunWithReportServer(string agentToken, out string log, out string recorded)
        {
            string prefix = FreeLoopbackPrefix();
            string file = Path.Combine(temp, "reports.txt");
            Process server = Mono(Path.Combine(Root, "stubs", "ReportServer", BinDir, "ReportServer.exe"),
                prefix + " " + Token + " \"" + file + "\"");
            try
            {
                // The server prints this only after it starts listening, so the agent cannot post
                // too early.
                Assert.StartsWith("Ouvindo em", server.StandardOutput.ReadLine());
                // The post URL ends in ad under the server's prefix, so the server receives the
                // request.
                int exitCode = RunAgent("logon " + agentToken, prefix + "ad", out log);
                // The file exists only once the server has accepted a report.
                recorded = File.Exists(file) ? File.ReadAllText(file) : "";
                return exitCode;
            }
            finally
            {
                // The server loops forever, so it is killed here even when an assertion fails.
                server.Kill();
            }
        }

        [Theory]
        [InlineData("", "Erro: nao foram informados 2 parametros.")]
        [InlineData("reboot " + Token, "Erro: primeiro parametro nao e uma operacao valida: 'reboot'")]
        [InlineData("LOGON 0123456789abcdef-0123456789abcde", "Erro: segundo parametro nao e um token valido")]
        public void BadArgumentsLogErrorAndUsage(string arguments, string error)
        {
            Assert.Equal(1, RunAgent(arguments, FreeLoopbackPrefix() + "ad", out string log));
            Assert.Contains(error, log);
            Assert.Contains(Usage, log);
        }

        [Fact]
        public void ValidCallLogsMaskedReportAndRefusedPost()
        {
            // Skips the header and takes the interface of the default route (destination
            // 00000000), which the agent must report as NetIfName.
            string route = File.ReadAllLines("/proc/net/route").Skip(1)
                .Select(line => line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .First(fields => fields[1] == "00000000")[0];
            Process id = Process.Start(new ProcessStartInfo("id", "-gn") { UseShellExecute = false, RedirectStandardOutput = true });
            string primaryGroup = id.StandardOutput.ReadToEnd().Trim();

            // Nothing listens on the fresh port, so the post fails while the exit code stays 0.
            Assert.Equal(0, RunAgent("Startup " + Token, FreeLoopbackPrefix() + "ad", out string log));

            Assert.Contains("\"Operation\":\"startup\",\"Computername\":\"TESTPC\",\"NetIfName\":\"" + route + "\"", log);
            Assert.Matches("\"TotalPhysicalMemory\":[1-9][0-9]*,\"OperatingSystem\":\"Test OS\"", log);
            Assert.Contains("\"Username\":\"tester\"", log);
            Assert.Matches("\"Groups\":\\[[^\\]]*\"" + primaryGroup + "\"", log);
            // The logged report shows the token as eight asterisks and never in clear.
            Assert.Contains("\"Token\":\"********\"", log);
            Assert.DoesNotContain(Token, log);
            Assert.Contains("Exception caught: System.Net.WebException", log);
        }

        [Fact]
        public void ReportIsDeliveredToTheApi()
        {
            Assert.Equal(0, RunWithReportServer(Token, out string log, out string recorded));

            // One run posts exactly one report, so one line is recorded.
            Assert.Single(recorded.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("\"Operation\":\"logon\",\"Computername\":\"TESTPC\"", recorded);
            Assert.Contains("\"Username\":\"tester\"", recorded);
            // Unlike the log, the posted body carries the token unmasked.
            Assert.Contains("\"Token\":\"" + Token + "\"", recorded);
            Assert.Contains("HTTP Response Status: OK", log);
            Assert.Contains("HTTP Response Content: Registrado: logon de tester em TESTPC", log);
        }

        [Fact]
        public void RefusedTokenIsLoggedAndNothingRecorded()
        {
            // A different 32-character token passes the agent's checks but gets a 401 from the
            // server, which surfaces as a logged WebException.
            Assert.Equal(0, RunWithReportServer("ABCDEFGHIJ0123456789abcdefghij12", out string log, out string recorded));

            Assert.Contains("Exception caught: System.Net.WebException", log);
            Assert.Contains("401", log);
            Assert.Equal("", recorded);
        }
    }
}
