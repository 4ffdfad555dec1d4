/*
 * Installs the product with stubs/install.sh and gives the tests what they need: the repository
 * folder, found from the test binaries, the fixed install and log folders, the state folder's XML
 * files, and a runner for child programs. Install must run before State or Run, because it sets
 * the state folder that both of them use. All tests share the fixed folders under Root, which is
 * why the assembly turns off test parallelization.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TicketManager.Tests
{
    // Lays out the installed product with stubs/install.sh on a state folder of the test's own and
    // runs the built programs the way their users do.
    public static class Installed
    {
        public const string Root = "/Program Files/";
        public const string Logs = Root + "BRIREVEX/Logs/";

        public static readonly string Repo = FindRepo();

        public static string StubsData { get; private set; }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs up from the test binaries until a folder holds TicketManager.slnx. Trimming
            // the trailing slash first makes GetDirectoryName drop a whole folder, so
            // "/r/tests/bin/" becomes "/r/tests".
            while (!File.Exists(Path.Combine(dir, "TicketManager.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static void Install()
        {
            // Removes the previous install so that each test starts from what install.sh lays out.
            if (Directory.Exists(Root + "BRIREVEX"))
                Directory.Delete(Root + "BRIREVEX", true);
            StubsData = Path.Combine(Path.GetTempPath(), "ticketm-tests");
            // Set in this process, and also passed to each child by Run, so both see the same
            // state folder.
            Environment.SetEnvironmentVariable("STUBS_DATA", StubsData);
            Assert.Equal(0, Run("bash", "stubs/install.sh", "", out string output));
        }

        public static XmlDocument State(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(StubsData, file));
            return doc;
        }

        public static string Log()
        {
            return string.Join("", Array.ConvertAll(Directory.GetFiles(Logs), File.ReadAllText));
        }

        public static int Run(string program, string arguments, string input, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Repo,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["STUBS_DATA"] = StubsData;
            using (Process process = Process.Start(start))
            {
                // Closing input lets the child see the end of its input. Output is all of standard
                // output followed by all of standard error, not interleaved.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
