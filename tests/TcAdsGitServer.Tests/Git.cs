using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace TcAdsGitServer.Tests
{
    // Debian's git, for making histories and checking what the server wrote
    internal static class Git
    {
        // The host's single-byte code page, as the server's processes use it
        public static readonly Encoding CodePage = Encoding.Default;

        public static string Run(string folder, string arguments, string input = "")
        {
            var startInfo = new ProcessStartInfo("git", arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = CodePage
            };
            using (var process = Process.Start(startInfo))
            {
                byte[] inputBytes = CodePage.GetBytes(input);
                process.StandardInput.BaseStream.Write(inputBytes, 0, inputBytes.Length);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "git " + arguments + ": " + error.Result);
                return output;
            }
        }

        // A new work tree with one commit on master; the file holds a UTF-8 BOM and the given text
        public static string NewHistory(string fileText)
        {
            string folder = RunningServer.NewFolder();
            Run(folder, "-c init.defaultBranch=master init -q");
            Commit(folder, fileText);
            return folder;
        }

        public static void Commit(string folder, string fileText)
        {
            File.WriteAllText(Path.Combine(folder, "readme.txt"), fileText, new UTF8Encoding(true));
            Run(folder, "add readme.txt");
            Run(folder, "-c user.name=Tester -c user.email=tester@example.com commit -q -m \"" + fileText + "\"");
        }

        public static string Head(string folder)
        {
            return Run(folder, "rev-parse master").Trim();
        }
    }
}
