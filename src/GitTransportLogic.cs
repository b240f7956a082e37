/*
 * Runs git as a child process, either as a long-lived process with redirected standard streams or
 * as a one-shot call whose output and error text are returned whole. A GitTransportLogic instance
 * starts its process in the constructor. Callers then write with SetInput, pull stdout with
 * GetOutput, collect stderr with ReadError or the two-argument SetInput, and finish with Close.
 * The static Git_Get*CommandArgs helpers build bare git subcommand strings for the constructor.
 * The constructor adds the "/c git" prefix itself when it runs through cmd.exe. Git_Base and its
 * wrappers instead need arguments that already carry that prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TcAdsGitServer
{
    internal class GitTransportLogic
    {
        private Process _process;
        /// <summary>
        /// Guards every Start call site so the process is started at most once per instance. The
        /// constructor already sets it, so the later checks normally find it true.
        /// </summary>
        bool _started = false;
        /// <summary>
        /// These three encodings are static, so they are shared by all instances. Each constructor
        /// overwrites them with the values of the process it just started, which means the last
        /// instance built wins.
        /// </summary>
        public static Encoding ENCODING_TO_USE_ERROR;
        public static Encoding ENCODING_TO_USE_OUTPUT;
        public static Encoding ENCODING_TO_USE_INPUT;
        public Process Process
        {
            get { return _process; }
            set { _process = value; }
        }
        string _gitExePath = string.Empty;
        /// <summary>
        /// An empty or null gitExePath falls back to running git through cmd.exe on the PATH.
        /// Otherwise the given executable is run directly with the arguments unchanged. All three
        /// standard streams are redirected so the caller can pipe data in and out.
        /// </summary>
        public GitTransportLogic(string workingDirectory, string arguments, string gitExePath)
        {
            _gitExePath = gitExePath;
            _process = new Process();
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.RedirectStandardInput = true;
            _process.StartInfo.RedirectStandardError = true;
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            _process.StartInfo.WorkingDirectory = workingDirectory;
            if (string.IsNullOrEmpty(_gitExePath))
            {
                _process.StartInfo.FileName = "cmd.exe";
                // cmd.exe parses the command line itself. Metacharacters outside quotes are
                // therefore caret-escaped, so they reach git as literal text rather than as pipes
                // or redirections.
                _process.StartInfo.Arguments = "/c git " + EscapeCmdMetaCharacters(arguments);
            }
            else
            {
                _process.StartInfo.FileName = gitExePath;
                _process.StartInfo.Arguments = arguments;
            }
            // start the process immediately to check if encoding settings remain or change later
            this.Start();
            // These reads need the started process, because the redirected stream objects exist
            // only after Start.
            ENCODING_TO_USE_OUTPUT =  _process.StandardOutput.CurrentEncoding;
            ENCODING_TO_USE_ERROR = _process.StandardError.CurrentEncoding;
            ENCODING_TO_USE_INPUT = _process.StandardInput.Encoding;
            Console.Error.WriteLine("process created with:: " + arguments + " \n");
        }

        /// <summary>
        /// Logs only on the first call, and a second call does nothing. Calling Process.Start twice
        /// on the same instance is thereby avoided.
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                _started = true;
                _process.Start();
                Console.Error.WriteLine("process started:: \n");
            }
        }

        public void SetInput(String inputString)
        {
            if (!_started)
            {
                _started = true;
                _process.Start();
                // A fixed half-second pause after a late start, before the streams are used.
                Thread.Sleep(500);
            }
            // Diagnostic dump of console and child-stream encodings, shown only when the debug
            // flag on TcAdsGitServer is set.
            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Error.WriteLine("## Console:: " + Console.InputEncoding.EncodingName + ", " + Console.InputEncoding.CodePage.ToString() + "," + Console.InputEncoding.WebName);
                Console.Error.WriteLine("## Process.StandardInput.Encoding:: " + _process.StandardInput.Encoding.EncodingName + ", " +
                    _process.StandardInput.Encoding.CodePage.ToString() + "," + _process.StandardInput.Encoding.WebName);
                Console.Error.WriteLine("______");
                Console.Error.WriteLine("## Console:: " + Console.OutputEncoding.EncodingName + ", " + Console.OutputEncoding.CodePage.ToString() + "," + Console.OutputEncoding.WebName);
                Console.Error.WriteLine("## Process.StandardOutput.CurrentEncoding:: " + _process.StandardOutput.CurrentEncoding.EncodingName + ", " +
                    _process.StandardOutput.CurrentEncoding.CodePage.ToString() + "," + _process.StandardOutput.CurrentEncoding.WebName);
                Console.ResetColor();
            }
            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.Error.WriteLine("\n## SetInput::\n " + inputString + "\n");
            }
            // A separate writer over the base stream sends the text with the child's input
            // encoding. It is flushed but not closed, so stdin stays open and further SetInput
            // calls can add more data.
            StreamWriter writer = new StreamWriter(_process.StandardInput.BaseStream, _process.StandardInput.Encoding);
            writer.Write(inputString);
            writer.Flush();
        }

        /// <summary>
        /// Unlike the one-argument overload, this one closes stdin after writing, which gives git
        /// end-of-input. It then blocks while it collects stderr into error.
        /// </summary>
        public void SetInput(String inputString, ref string error)
        {
            if (!_started)
            {
                _started = true;
                _process.Start();
                Thread.Sleep(500);
            }

            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Error.WriteLine("## Console:: " + Console.InputEncoding.EncodingName + ", " + Console.InputEncoding.CodePage.ToString() + "," + Console.InputEncoding.WebName);
                Console.Error.WriteLine("## Process.StandardInput.Encoding:: " + _process.StandardInput.Encoding.EncodingName + ", " +
                    _process.StandardInput.Encoding.CodePage.ToString() + "," + _process.StandardInput.Encoding.WebName);
                Console.Error.WriteLine("______");
                Console.Error.WriteLine("## Console:: " + Console.OutputEncoding.EncodingName + ", " + Console.OutputEncoding.CodePage.ToString() + "," + Console.OutputEncoding.WebName);
                Console.Error.WriteLine("## Process.StandardOutput.CurrentEncoding:: " + _process.StandardOutput.CurrentEncoding.EncodingName + ", " +
                    _process.StandardOutput.CurrentEncoding.CodePage.ToString() + "," + _process.StandardOutput.CurrentEncoding.WebName);
                Console.ResetColor();
            }
            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.Error.WriteLine("\n## SetInput:: " + inputString + "\n");
            }
            StreamWriter writer = new StreamWriter(_process.StandardInput.BaseStream, _process.StandardInput.Encoding);
            writer.Write(inputString);
            // Closing this writer also closes the underlying stdin stream. No further input can be
            // written to this process after this.
            writer.Close();

            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Error.WriteLine("## INput string___:: \n" + inputString);
                Console.ResetColor();
            }
            // Lines are joined with "\n" until the first empty line or end of stream. For example,
            // stderr "a", "b", then EOF gives "a\nb". If the first line is empty, error stays ""
            // and nothing is logged. Anything after a blank line is left unread.
            error = _process.StandardError.ReadLine();
            string readLine = error;
            while (!string.IsNullOrEmpty(readLine))
            {
                readLine = _process.StandardError.ReadLine();
                if (readLine != null)
                {
                    error += "\n" + readLine;
                }
            }
            if (!String.IsNullOrEmpty(error))
            {
                Console.Error.WriteLine("## Error:: " + error);
            }
        }

        /// <summary>
        /// Collects stderr with the same rule as the two-argument SetInput, but writes nothing. It
        /// blocks until stderr yields an empty line or reaches end of stream.
        /// </summary>
        public void ReadError(ref string error)
        {
            
            Console.ForegroundColor = ConsoleColor.Green;
            Console.ResetColor();
            error = _process.StandardError.ReadLine();
            string readLine = error;
            while (!string.IsNullOrEmpty(readLine))
            {
                readLine = _process.StandardError.ReadLine();
                if (readLine != null)
                {
                    error += "\n" + readLine;
                }
            }
            if (!String.IsNullOrEmpty(error))
            {
                Console.Error.WriteLine("## Error:: " + error);
            }
        }


        /// <summary>
        /// Fills outputBuffer from index 0 with up to length chars of git's stdout. It returns the
        /// count actually read, which may be less than length. It returns 0 once stdout is
        /// exhausted, so callers loop until 0.
        /// </summary>
        public int GetOutput(ref char[] outputBuffer, int length)
        {
            if (!_started)
            {
                _started = true;
                _process.Start();
                Thread.Sleep(500);
            }

            return _process.StandardOutput.Read(outputBuffer, 0, length);
        }

        /// <summary>
        /// WaitForExit blocks until git ends. It is therefore called after input is finished and
        /// output has been drained.
        /// </summary>
        public void Close()
        {
            _process.WaitForExit();
            _process.Close();
        }

        /// <summary>
        /// Runs one command to completion and returns all of its stdout and stderr. With no
        /// gitExePath, arguments must already start with "/c git", because only FileName changes
        /// here.
        /// </summary>
        public static void Git_Base(out string output, out string error, string workingDirectory, string arguments, string gitExePath)
        {
            // A missing directory starts no process. The warning goes into error and output is
            // empty.
            if (!Directory.Exists(workingDirectory))
            {
                string warning = @"## Warning:: Directory '" + workingDirectory + "' not foundcall arguments: " + arguments;
                Console.Error.WriteLine(warning);
                output = String.Empty;
                error = warning;
                return;
            }
            var proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            if (string.IsNullOrEmpty(gitExePath))
            {
                proc.StartInfo.FileName = "cmd.exe";
            }
            else
            {
                proc.StartInfo.FileName = gitExePath;
            }
            proc.StartInfo.WorkingDirectory = workingDirectory;
            proc.StartInfo.Arguments = string.IsNullOrEmpty(gitExePath) ? EscapeCmdMetaCharacters(arguments) : arguments;
            proc.Start();
            // Stderr is drained in the background while stdout is read to the end. A child that
            // fills the stderr pipe therefore cannot stall while this thread waits on stdout.
            var errorTask = proc.StandardError.ReadToEndAsync();
            output = proc.StandardOutput.ReadToEnd();
            if (TcAdsGitServer._OUTPUT_DEBUGSTRING)
            {
                Console.Error.WriteLine("## LOG:: " + arguments + " :: Output: " + output);
            }
            error = errorTask.Result;
            proc.WaitForExit();
            proc.Close();
        }
        /// <summary>
        /// git symbolic-ref HEAD prints the full ref HEAD points to, such as
        /// refs/heads/&lt;branch&gt;. It reports an error instead when HEAD is detached.
        /// </summary>
        public static void Git_RunSymbolicRef(out string output, out string error, string workingDirectory, string gitExePath)
        {
            if (string.IsNullOrEmpty(gitExePath))
            {
                string arguments = @"/c git symbolic-ref HEAD";
                Git_Base(out output, out error, workingDirectory, arguments, gitExePath);
            }
            else
            {
                string arguments = @"symbolic-ref HEAD";
                Git_Base(out output, out error, workingDirectory, arguments, gitExePath);
            }
        }
        /// <summary>
        /// Produces one line per local branch as "&lt;object id&gt; &lt;ref name&gt;". In the
        /// cmd.exe form, the parentheses sit inside the double quotes, so the caret escaping leaves
        /// them unchanged.
        /// </summary>
        public static void Git_RunListRefs(out string output, out string error, string workingDirectory, string gitExePath)
        {
            if (string.IsNullOrEmpty(gitExePath))
            {
                string arguments = @"/c git for-each-ref ""--format=%(objectname) %(refname)"" refs/heads/";
                Git_Base(out output, out error, workingDirectory, arguments, gitExePath);
            }
            else
            {
                string arguments = @"for-each-ref ""--format=%(objectname) %(refname)"" refs/heads/";
                Git_Base(out output, out error, workingDirectory, arguments, gitExePath);
            }
        }

        /// <summary>
        /// An orphan checkout starts a branch with no parent history. An empty or null name yields
        /// just "checkout --orphan".
        /// </summary>
        public static string Git_GetCreateBranchCommandArgs(string branchname)
        {
            string arguments = "checkout --orphan";
            if (!String.IsNullOrEmpty(branchname))
            {
                arguments += " " + branchname;
            }
            return arguments;
        }

        public static string Git_GetCommitEmptyCommandArgs(string commitMessage)
        {
            // Double quotes become single quotes so the message cannot end the quoted -m value
            // early. For example, say "hi" becomes say 'hi'. A null message becomes an empty one,
            // which is allowed together with --allow-empty.
            string safeMessage = (commitMessage ?? string.Empty).Replace("\"", "'");
            string arguments = "commit -m \"" + safeMessage + "\" --allow-empty --author=\"Privalix<Privalix@local.example>\"";
            return arguments;
        }

        /// <summary>
        /// Builds a bare-repository init, with any extra arguments appended after a space.
        /// </summary>
        public static string Git_GetInitCommandArgs(string arguments)
        {
            string initArgument = "init --bare";
            if (!string.IsNullOrEmpty(arguments))
            {
                initArgument += " " + arguments;
            }
            return initArgument;
        }
        /// <summary>
        /// Fixed identity strings passed to git config for the working directory's repository.
        /// </summary>
        public static String Git_GetConfigUserCommandArgs()
        {
            return "config user.name \"Privalix\"";
        }
        public static String Git_GetConfigUserEmailCommandArgs()
        {
            return "config user.email \"Privalix@local.example\"";
        }

        /// <summary>
        /// The fast-export and fast-import builders both append optional extra arguments after the
        /// subcommand, for example "fast-export --all".
        /// </summary>
        public static String Git_GetFastExportCommandArgs(string arguments)
        {
            string exportArgument = "fast-export";
            if (!string.IsNullOrEmpty(arguments))
            {
                exportArgument += " " + arguments;
            }
            return exportArgument;
        }



        public static String Git_GetFastImportCommandArgs(string arguments)
        {
            string exportArgument = "fast-import";
            if (!string.IsNullOrEmpty(arguments))
            {
                exportArgument += " " + arguments;
            }
            return exportArgument;
        }

        /// <summary>
        /// Only a missing file is created, and it starts empty. LocalSystem is then granted full
        /// control. An existing file keeps its current content and ACL. Where ACLs are unsupported,
        /// the file is still created.
        /// </summary>
        internal static void EnsureGitMarkFiles(string gitMarksPath)
        {
            if (!File.Exists(gitMarksPath))
            {
                using (File.Create(gitMarksPath)) { }
                var fileInfo = new FileInfo(gitMarksPath);
                try
                {
                    var fileSecurity = fileInfo.GetAccessControl();
                    fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System
                        .Security.Principal.WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                    fileInfo.SetAccessControl(fileSecurity);
                }
                catch (PlatformNotSupportedException)
                {
                    // no ACLs on this platform
                }
            }
        }

        /// <summary>
        /// Toggles a quoted flag at each double quote and prefixes ^ to &amp; | &lt; &gt; ^ ( )
        /// only outside quotes. For example, a&amp;b "c&amp;d" becomes a^&amp;b "c&amp;d". Null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string EscapeCmdMetaCharacters(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
            {
                return commandLine;
            }
            var builder = new StringBuilder(commandLine.Length);
            bool quoted = false;
            foreach (char c in commandLine)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && "&|<>^()".IndexOf(c) >= 0)
                {
                    builder.Append('^');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The marks file name gets a ".marks" suffix in workingDir. For example, ("repo",
        /// "export") gives repo\export.marks on Windows.
        /// </summary>
        internal static void EnsureGitMarkFiles(string workingDir, string gitmarksName)
        {
            EnsureGitMarkFiles(Path.Combine(workingDir, gitmarksName + ".marks"));
        }
    }
}
