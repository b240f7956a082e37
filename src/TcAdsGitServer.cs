/*
 * Serves git operations to ADS clients: each read-write request is dispatched by index group and
 * offset to start or feed a git child process, and the handler returns that process's output.
 * Sessions are keyed by the client's AMS port and kept in a list with their creation time. Every
 * request first kills and removes sessions older than two minutes, then looks up the caller's
 * session. Streaming commands take several calls: the first read or write creates the session,
 * later calls reuse it, and a closing condition removes it. The repository root and git locations
 * come from two config files read at construction, and client-supplied repository and marks names
 * are confined below their base by a path check. Other index groups, and group 1 offsets other
 * than 0, 1 and 3, go to the base server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TcAdsGitServer
{
    class TcAdsGitServer : TcAdsServer
    {
        /// <summary>
        /// When true, payload traces and resolved git paths are written to standard error. The
        /// banner at the start of each read-write call is written regardless of this flag.
        /// </summary>
        internal static bool _OUTPUT_DEBUGSTRING = false;

        private string _GitRepoRootDirectory = null;
        private static readonly object cmdBusyLock = new object();
        /// <summary>
        /// Payloads with named options must begin with this prefix. The name, gitmarks and force
        /// options below are only looked for in such payloads, each written as --option="value".
        /// </summary>
        private const string MULTIUSER_PARAMETER = "--multiuser";
        private const string MULTIUSER_PARAMETER_REPO_NAME = "--multiuser-repo-name";
        private const string MULTIUSER_PARAMETER_GITMARKS_NAME = "--multiuser-gitmarks-name";
        private const string MULTIUSER_PARAMETER_FORCE = "--multiuser-force";

        // Encoding
        private Encoding ENCODING_INPUT_DEFAULT;
        private Encoding ENCODING_OUTPUT_DEFAULT;

        /// <summary>
        /// Set to the caller's port whenever a session is created, and reset to zero on several of
        /// the paths that end a session.
        /// </summary>
        private int _currentSessionPortForLibgit2SharpTransport = 0;

        /// <summary>
        /// Active git sessions, each stored with the owning client's port and its creation time.
        /// Entries are added only when the caller had no session.
        /// </summary>
        private List<GitTransportLogicStruct> gitTransportLogicList = new List<GitTransportLogicStruct>();
        /// <summary>
        /// Init replaces this with the console input encoding. Group 3 payloads other than
        /// fast-import input, error texts and list output are converted with it.
        /// </summary>
        private Encoding ENCODING_TO_USE = GitTransportLogic.ENCODING_TO_USE_INPUT;

        /// <summary>
        /// Filled by Init from gitpath.config. An empty value means no suitable git installation
        /// was found, which GitValid reports.
        /// </summary>
        private string _gitExePath = string.Empty;
        private string _gitReceivePackExePath = string.Empty;
        private string _gitUploadPackExePath = string.Empty;

        /// <summary>
        /// Repository name per client port. Group 1 offset 0 sets it, and it is read when that
        /// client's upload-pack or receive-pack session is first created. A later call from the
        /// same port replaces the name.
        /// </summary>
        private Dictionary<int, string> _repoNameForLibgit2SharpTransport = new Dictionary<int, string>();

        /// <summary>
        /// Each constructor runs Init after the base server is set up, so configuration errors
        /// surface as exceptions from construction.
        /// </summary>
        public TcAdsGitServer(ushort port, string portName)
            : base(port, portName)
        {
            Init();
        }

        public TcAdsGitServer(string portName)
            : base(portName)
        {
            Init();
        }

        public TcAdsGitServer(ushort port, string portName, bool useSingleNotificationHandler)
            : base(port, portName, useSingleNotificationHandler)
        {
            Init();
        }

        /// <summary>
        /// All three executables must have been found. Init can set the git path alone when the
        /// pack executables beside it are missing, so checking git.exe alone would not be enough.
        /// </summary>
        private bool GitValid()
        {
            if (   (!string.IsNullOrEmpty(_gitExePath))
                && (!string.IsNullOrEmpty(_gitReceivePackExePath))
                && (!string.IsNullOrEmpty(_gitUploadPackExePath)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replies with InternalError and a payload of one leading byte 1 followed by the encoded
        /// message. With ASCII text taking one byte per character, the 41-character message gives a
        /// 42-byte reply.
        /// </summary>
        private void SendGitInvalidReadWriteRes(AmsAddress rAddr, uint invokeId, uint cbReadLength)
        {
            string invalidData = "Git configuration not valid. FileNotFound";
            var invalidData_bytes = ENCODING_TO_USE.GetBytes(invalidData);
            var rawData = new byte[invalidData_bytes.Length + 1];
            rawData[0] = 1;
            invalidData_bytes.CopyTo(rawData, 1);
            AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.InternalError, (uint)rawData.Length, rawData);
        }

        /// <summary>
        /// Unlike the invalid-git reply, this payload has no leading marker byte. It is sent when a
        /// repository or marks path is missing or fails the containment check.
        /// </summary>
        private void SendInvalidRepoNameRes(AmsAddress rAddr, uint invokeId)
        {
            var invalidData_bytes = ENCODING_TO_USE.GetBytes("parameter: --multiuser-repo-name or --multiuser-gitmarks-name not valid.");
            AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.ClientInvalidParameter, (uint)invalidData_bytes.Length, invalidData_bytes);
        }

        // Combines basePath and name; returns null if the result does not lie below basePath
        private static string GetPathInside(string basePath, string name)
        {
            if (name == null)
            {
                return null;
            }

            // Example with base C:\repos: the name proj combines to C:\repos\proj, whose full form
            // starts with C:\repos\, and the combined, not full, path is returned. The name ..\x
            // resolves to C:\x and gives null. An empty name resolves to the base itself, which
            // lacks the trailing separator, so it is rejected too.
            string path = Path.Combine(basePath ?? string.Empty, name);
            // The base is normalised to end in exactly one separator so that a sibling such as
            // C:\repos2 cannot pass the prefix test. The comparison ignores case.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return path;
        }

        /// <summary>
        /// Reads the repository root and git locations from two files beside the executable. It
        /// must complete before requests arrive, since the handlers rely on the fields it sets.
        /// </summary>
        private void Init()
        {
            Console.Error.WriteLine("Init...");

            ENCODING_INPUT_DEFAULT  = Console.InputEncoding;
            ENCODING_OUTPUT_DEFAULT = Console.OutputEncoding;

            ENCODING_TO_USE = Console.InputEncoding;

            // Parse path config files
            string configFileDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directorypath.config");
            if (File.Exists(configFileDir))
            {
                string[] strLines = File.ReadAllLines(configFileDir);
                if (strLines != null)
                {
                    if ((strLines.Length > 0) && (strLines[0] != null))
                    {
                        // Only the first line is used, with %VAR% environment references expanded.
                        _GitRepoRootDirectory = Environment.ExpandEnvironmentVariables(strLines[0]);
                    }
                }

                // An existing file with an empty first line stops construction here. Without the
                // file, the root stays null and Directory.Exists(null) is false. CreateDirectory
                // then throws, so construction fails in the block below instead.
                if (string.IsNullOrEmpty(_GitRepoRootDirectory))
                {
                    throw new DirectoryNotFoundException("Directory not set or not valid: " + _GitRepoRootDirectory);
                }
            }

            // Ensure RootRepoDirectory Exist and have Permission
            if (!Directory.Exists(_GitRepoRootDirectory))
            {
                // Creation failures are rethrown as DirectoryNotFoundException carrying the
                // original message.
                try
                {
                    Directory.CreateDirectory(_GitRepoRootDirectory);
                }
                catch (Exception ex)
                {
                    throw new DirectoryNotFoundException("Directory not created: " + _GitRepoRootDirectory + "\n" + ex.Message);
                }

                // Double check
                if (!Directory.Exists(_GitRepoRootDirectory))
                {
                    throw new DirectoryNotFoundException("Directory not created: " + _GitRepoRootDirectory);
                }

                // Change Permissions
                var directoryInfo = new DirectoryInfo(_GitRepoRootDirectory);
                // Permissions are changed only when the root was just created; an existing root
                // keeps its ACL. The added rule grants the local system account full control
                // alongside the entries already present.
                try
                {
                    var directorySecurity = directoryInfo.GetAccessControl();

                    var directoryAccessRule = new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null /*Set machine as owner*/),
                            FileSystemRights.FullControl,
                            AccessControlType.Allow);

                    directorySecurity.AddAccessRule(directoryAccessRule);
                    directoryInfo.SetAccessControl(directorySecurity);
                }
                catch (PlatformNotSupportedException)
                {
                    // no ACLs on this platform
                }
            }

            // Read and check git path
            string configFileGit = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gitpath.config");
            if (File.Exists(configFileGit))
            {
                string[] strLines = File.ReadAllLines(configFileGit);
                // The scan stops at the first line whose expanded text ends in git.exe, exists,
                // and has both pack executables in the same folder. A git.exe without them still
                // sets _gitExePath, and a later matching line overwrites it. If no line matches
                // fully, the pack paths stay empty and GitValid fails.
                foreach(var l in strLines)
                {
                    string expandedEnvVarLine = Environment.ExpandEnvironmentVariables(l);

                    if(_OUTPUT_DEBUGSTRING)
                    {
                        Console.Error.WriteLine("Git expandedEnvVarLine: " + expandedEnvVarLine);
                    }

                    // The suffix test is case-sensitive, so a line ending in Git.EXE is skipped.
                    if (   (expandedEnvVarLine.EndsWith("git.exe"))
                        && (File.Exists(expandedEnvVarLine)))
                    {
                        _gitExePath = expandedEnvVarLine;

                        if (_OUTPUT_DEBUGSTRING)
                        {
                            Console.Error.WriteLine("Git Path set: " + _gitExePath);
                        }

                        var gitCmdDir = Directory.GetParent(_gitExePath);
                        string expect_gitReceivePackPath = Path.Combine(gitCmdDir.FullName, "git-receive-pack.exe");
                        string expect_gitUploadPackPath  = Path.Combine(gitCmdDir.FullName, "git-upload-pack.exe");
                        if (   (File.Exists(expect_gitReceivePackPath))
                            && (File.Exists(expect_gitUploadPackPath)))
                        {
                            _gitReceivePackExePath = expect_gitReceivePackPath;
                            _gitUploadPackExePath  = expect_gitUploadPackPath;

                            if (_OUTPUT_DEBUGSTRING)
                            {
                                Console.Error.WriteLine("ReceiveCmd Path set: " + _gitReceivePackExePath);
                                Console.Error.WriteLine("UploadCmd Path set: " + _gitUploadPackExePath);
                            }

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call first expires stale sessions, then finds the caller's session by AMS port,
        /// then dispatches. Group 1 handles repository selection and the upload-pack and
        /// receive-pack streams. Group 3 handles fast-import, fast-export, ref listing and
        /// repository management. In the streaming offsets, a zero write length means the client is
        /// reading output, and a non-zero length carries input for the process.
        /// </summary>
        public override void AdsReadWriteInd(AmsAddress rAddr, uint invokeId, uint indexGroup, uint indexOffset, uint cbReadLength, uint cbWriteLength, byte[] data)
        {
            System.Console.ForegroundColor = ConsoleColor.DarkMagenta;
            System.Console.Error.WriteLine("\n## AdsServer_READ_WRITE_IND:: IdxGroup:" + indexGroup + " IdxOffset:" + indexOffset + " cbReadLength:" + cbReadLength + " cbWriteLength:" + cbWriteLength);
            System.Console.ResetColor();
            
            // current git processes running
            var transportLogic = default(GitTransportLogic);

            // Cleanup on timeout
            for(int i = 0; i < gitTransportLogicList.Count; i++)
            {
                // Age counts from creation, not from last use, so a session is ended after two
                // minutes even in mid-transfer. For example, one created at minute 0 is killed on
                // the first request after minute 2. The index is stepped back after RemoveAt so
                // the element shifted into slot i is not skipped.
                var e = gitTransportLogicList[i];
                if ((e.TransportLogic == null) || ((e.Time + TimeSpan.FromMinutes(2.0)) < DateTime.UtcNow))
                {
                    // Free element
                    if ((e.TransportLogic != null) && (!e.TransportLogic.Process.HasExited))
                    {
                        e.TransportLogic.Process.Kill();
                    }
                    e.TransportLogic?.Close();
                    gitTransportLogicList.RemoveAt(i);
                    i--;
                }
            }

            // check if the process already exist
            foreach(var e in gitTransportLogicList)
            {
                // No break is used, so if a port has several entries the last one wins.
                if(e.Address == rAddr.Port)
                {
                    transportLogic = e.TransportLogic;
                }
            }

            // Offset 0 selects the repository, and offsets 1 and 3 stream upload-pack and
            // receive-pack. Other offsets in this group fall through to the base handler.
            if (indexGroup == 0x00000001)
            {
                // handle libgit2sharp
                if (indexOffset == 0x00000000)
                {
                    // input:  repository name
                    // output: none
                    string repoName = new UTF8Encoding().GetString(data, 0, (int)cbWriteLength);
                    // The name is decoded as UTF-8 from the whole written block, whatever the
                    // configured encoding, and is stored unchecked. The path check only happens
                    // when a session is created.
                    _repoNameForLibgit2SharpTransport[rAddr.Port] = repoName;
                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);
                    return;
                }

                // Handle upload-pack multi-user
                if (indexOffset == 0x00000001)
                {
                    // A zero write length marks a read. The first read creates the upload-pack
                    // process, and each read returns the output available, up to the requested
                    // length or 65536 characters, whichever is smaller.
                    if (cbWriteLength == 0x0)
                    {
                        // >> Check on data to read to return

                        if (!GitValid())
                        {
                            SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                            return;
                        }
                        
                        // Handle Response from reading by ADSClient --> we send it to the went application
                        char[] outputChars = new char[Math.Min(cbReadLength, 65536)];
                        if (transportLogic == null)
                        {
                            // build full path
                            string repoPath = GetPathInside(_GitRepoRootDirectory, _repoNameForLibgit2SharpTransport.TryGetValue(rAddr.Port, out string repoName) ? repoName : null);

                            // Without a stored name, the lookup yields null and GetPathInside
                            // returns null, so a client that skipped offset 0 gets the invalid-git
                            // reply. The repository directory must also already exist.
                            if ((repoPath == null) || (!Directory.Exists(repoPath)))
                            {
                                SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                                return;
                            }

                            // The repository folder is passed as both the working directory and
                            // the git directory.
                            string gitDir = repoPath;
                            transportLogic = new GitTransportLogic(repoPath, gitDir, _gitUploadPackExePath);
                            gitTransportLogicList.Add(new GitTransportLogicStruct(rAddr.Port, transportLogic, DateTime.UtcNow));
                            _currentSessionPortForLibgit2SharpTransport = rAddr.Port;
                        }
                        
                        // Each upload-pack read first pauses 100 ms, giving the process time to
                        // write output before it is collected; receive-pack reads do not pause.
                        System.Threading.Thread.Sleep(100);
                        int readChars = transportLogic.GetOutput(ref outputChars, outputChars.Length);
                        // Characters are encoded back to bytes with the output encoding. In a
                        // multibyte encoding, the reply can hold more bytes than characters read.
                        var outputChars_bytes = GitTransportLogic.ENCODING_TO_USE_OUTPUT.GetBytes(outputChars, 0, readChars);
                        // The decoded string is used only for the debug trace.
                        string outputString = GitTransportLogic.ENCODING_TO_USE_OUTPUT.GetString(outputChars_bytes, 0, outputChars_bytes.Length);
                        if (_OUTPUT_DEBUGSTRING)
                        {
                            Console.Error.WriteLine("## GetOutput::  \n" + outputString);
                        }

                        AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_bytes.Length, outputChars_bytes);
                        return;
                    }

                    // A write before any read has no session. The exception propagates out of this
                    // method instead of producing an ADS reply.
                    if (transportLogic == null)
                    {
                        throw new Exception("Error, uploadpacklist not called before");
                    }

                    // >> Write input for git
                    
                    string inputMessage = GitTransportLogic.ENCODING_TO_USE_INPUT.GetString(data, 0, (int)cbWriteLength);

                    string errorMsg = string.Empty;
                    // When git has already exited, the input is dropped, an empty success is
                    // replied, and the session is closed and removed. The next read from this port
                    // then starts a fresh process.
                    if (transportLogic.Process.HasExited)
                    {
                        if (_OUTPUT_DEBUGSTRING)
                        {
                            Console.Error.WriteLine("\n## input but process exited! :: " + inputMessage + "\n");
                        }

                        AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);
                        transportLogic.Close();
                        transportLogic = null;
                        gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);
                        return;
                    }

                    // Input is decoded with the input encoding before being handed to the running
                    // process.
                    transportLogic.SetInput(inputMessage);

                    if (errorMsg != null)
                    {
                        if (   (errorMsg.Contains("fatal"))
                            || (errorMsg.Contains("warning")))
                        {
                            var invalidData = GitTransportLogic.ENCODING_TO_USE_OUTPUT.GetBytes(errorMsg);
                            AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.ClientError, (uint)invalidData.Length, invalidData);
                            transportLogic.Close();
                            transportLogic = null;
                            gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);
                            _currentSessionPortForLibgit2SharpTransport = 0;
                            return;
                        }
                    }

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);

                    return;
                }

                // Handle receive-pack multi-user
                if (indexOffset == 0x00000003)
                {
                    // Same read/write protocol as upload-pack, but reads do not pause. Session
                    // creation needs only a contained path here; whether the directory exists is
                    // not checked before receive-pack starts.
                    if (cbWriteLength == 0x0)
                    {
                        // >> Check on data to read to return

                        if (!GitValid())
                        {
                            SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                            return;
                        }

                        // Handle Response from reading by ADSClient --> we send it to the client application
                        char[] outputChars = new char[Math.Min(cbReadLength, 65536)];
                        if (transportLogic == null)
                        {
                            // build full path
                            string repoPath = GetPathInside(_GitRepoRootDirectory, _repoNameForLibgit2SharpTransport.TryGetValue(rAddr.Port, out string repoName) ? repoName : null);
                            if (repoPath == null)
                            {
                                SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                                return;
                            }

                            string gitDir = repoPath;
                            transportLogic = new GitTransportLogic(repoPath, gitDir, _gitReceivePackExePath);
                            gitTransportLogicList.Add(new GitTransportLogicStruct(rAddr.Port, transportLogic, DateTime.UtcNow));
                            _currentSessionPortForLibgit2SharpTransport = rAddr.Port;
                        }

                        int readChars = transportLogic.GetOutput(ref outputChars, outputChars.Length);
                        var outputChars_bytes = GitTransportLogic.ENCODING_TO_USE_OUTPUT.GetBytes(outputChars, 0, readChars);
                        string outputString = GitTransportLogic.ENCODING_TO_USE_OUTPUT.GetString(outputChars_bytes, 0, readChars);
                        if (_OUTPUT_DEBUGSTRING)
                        {
                            Console.Error.WriteLine(outputString);
                        }

                        AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_bytes.Length, outputChars_bytes);
                        return;
                    }

                    // >> Write input for git
                    if (transportLogic == null)
                    {
                        // As with upload-pack, input sent before any read has no session and
                        // throws out of the handler.
                        throw new Exception("Error, uploadpacklist not called before");
                    }

                    string inputMessage = GitTransportLogic.ENCODING_TO_USE_INPUT.GetString(data, 0, (int)cbWriteLength);

                    transportLogic.SetInput(inputMessage);

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);
                    return;
                }
            }


            if (indexGroup == 0x00000003)
            {

                // git fast-import
                if (indexOffset == 0x00000000)
                {
                    if (!GitValid())
                    {
                        SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                        return;
                    }

                    // >> Check on data to read to return

                    bool forceFastImport = false;
                    // Fast-import payloads are decoded as UTF-8 and may carry --multiuser options.
                    // The options are parsed on every chunk, but only the first chunk of a session
                    // uses them to start the process.
                    string inputMessage = new UTF8Encoding().GetString(data, 0, (int)cbWriteLength);
                    string repoName = GetParameterRepoName(inputMessage);
                    string gitMarksFilename = GetParameterGitMarksName(inputMessage);

                    // Force is enabled only by the exact value "true"; any other value, or a
                    // missing option, leaves it off.
                    if (GetParameterForce(inputMessage) == "true")
                    {
                        forceFastImport = true;
                    }

                    // Option text is cut out before the payload is passed to git.
                    inputMessage = RemoveMultiuserParameter(inputMessage);

                    // new get data from fast-import
                    if (transportLogic == null)
                    {
                        // build full path
                        string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
                        // The marks file lies inside the repository as <gitmarks>.marks; with no
                        // gitmarks option, the null name concatenates to just .marks. The same
                        // file is given for import and export marks, so mark numbers persist
                        // between runs.
                        string marksPath = (repoPath != null) ? GetPathInside(repoPath, gitMarksFilename + ".marks") : null;
                        if (marksPath == null)
                        {
                            SendInvalidRepoNameRes(rAddr, invokeId);
                            return;
                        }
                        GitTransportLogic.EnsureGitMarkFiles(marksPath);
                        string eventualForceFastImport = string.Empty;
                        if (forceFastImport)
                        {
                            eventualForceFastImport = " --force";
                        }
                        // For a marks path R\m.marks with force set, this builds
                        // --import-marks="R\m.marks" --export-marks="R\m.marks" --force.
                        string arguments = " --import-marks=\"" + marksPath + "\" --export-marks=\"" + marksPath + "\"" + eventualForceFastImport;
                        transportLogic = new GitTransportLogic(repoPath, GitTransportLogic.Git_GetFastImportCommandArgs(arguments), _gitExePath);
                        gitTransportLogicList.Add(new GitTransportLogicStruct(rAddr.Port, transportLogic, DateTime.UtcNow));
                        _currentSessionPortForLibgit2SharpTransport = rAddr.Port;
                    }

                    string out_fatal = string.Empty;

                    if (_OUTPUT_DEBUGSTRING)
                    {
                        Console.Error.WriteLine("## LOG:: INUT DATA:" + inputMessage);
                    }
                    // >> Write input for git
                    transportLogic.SetInput(inputMessage, ref out_fatal);
                    // Output containing fatal or warning ends the session and is returned with
                    // ClientError, encoded with the configured encoding rather than the output
                    // encoding.
                    if (out_fatal != null)
                    {
                        if (   (out_fatal.Contains("fatal"))
                            || (out_fatal.Contains("warning")))
                        {
                            var invalidData = ENCODING_TO_USE.GetBytes(out_fatal);
                            AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.ClientError, (uint)invalidData.Length, invalidData);
                            transportLogic.Close();
                            transportLogic = null;
                            gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);
                            _currentSessionPortForLibgit2SharpTransport = 0;
                            return;
                        }
                    }

                    // A chunk whose trimmed text ends in done closes the session, matching the
                    // fast-import done command that ends a stream. The next chunk then starts a
                    // new process.
                    if (inputMessage.Trim().EndsWith("done"))
                    {
                        transportLogic.Close();
                        transportLogic = null;
                        gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);
                        _currentSessionPortForLibgit2SharpTransport = 0;
                    }

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);
                    return;
                }

                // git fast-export
                if (indexOffset == 0x00000001)
                {
                    if (!GitValid())
                    {
                        SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                        return;
                    }

                    // >> Check on data to read to return
                    string inputMessage = ENCODING_TO_USE.GetString(data, 0, (int)cbWriteLength);
                    string repoName = GetParameterRepoName(inputMessage);
                    string gitMarksFilename = GetParameterGitMarksName(inputMessage);
                    inputMessage = RemoveMultiuserParameter(inputMessage);

                    // Handle Response from reading by ADSClient --> we send it to the went application
                    char[] outputChars = new char[Math.Min(cbReadLength, 65536)];
                    if (transportLogic == null)
                    {
                        // build full path
                        string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
                        string marksPath = (repoPath != null) ? GetPathInside(repoPath, gitMarksFilename + ".marks") : null;
                        if (marksPath == null)
                        {
                            SendInvalidRepoNameRes(rAddr, invokeId);
                            return;
                        }
                        GitTransportLogic.EnsureGitMarkFiles(marksPath);
                        // Client text, after option removal, becomes extra fast-export arguments
                        // placed after --end-of-options, so git does not treat it as options. The
                        // marks options come first and point at the same file for import and
                        // export.
                        inputMessage = "--import-marks \"" + marksPath + "\" --export-marks \"" + marksPath + "\" --end-of-options " + inputMessage;
                        transportLogic = new GitTransportLogic(repoPath, GitTransportLogic.Git_GetFastExportCommandArgs(inputMessage), _gitExePath);
                        gitTransportLogicList.Add(new GitTransportLogicStruct(rAddr.Port, transportLogic, DateTime.UtcNow));
                        _currentSessionPortForLibgit2SharpTransport = rAddr.Port;
                    }

                    int readChars = transportLogic.GetOutput(ref outputChars, outputChars.Length);
                    var outputChars_bytes = ENCODING_TO_USE.GetBytes(outputChars, 0, readChars);
                    if (_OUTPUT_DEBUGSTRING)
                        Console.Error.WriteLine("## LOG:: 3-1 output bytes" + outputChars_bytes.Length);

                    string outputChars_string = ENCODING_TO_USE.GetString(outputChars_bytes);

                    if (_OUTPUT_DEBUGSTRING)
                    {
                        Console.Error.WriteLine("## LOG:: OUTPUT DATA:" + outputChars_string);
                    }

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_bytes.Length, outputChars_bytes);
                    // A read shorter than the buffer is taken as the end of the export and closes
                    // the session after replying. For example, with a 65536-character buffer,
                    // 65536 characters keep it open and 1200 close it. A requested length of zero
                    // gives an empty buffer, so the session closes at once.
                    if (readChars == 0 || readChars < outputChars.Length)
                    {
                        transportLogic.Close();
                        transportLogic = null;
                        gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);
                        _currentSessionPortForLibgit2SharpTransport = 0;
                    }
                    return;
                }

                // Handle list and list-for-push
                if (   (indexOffset == 0x00000002)
                    || (indexOffset == 0x00000003))
                {
                    // Offset 2 lists refs and offset 3 resolves the symbolic ref. Both run as
                    // one-shot commands without a session.
                    HandleListCommand(rAddr, invokeId, indexGroup, indexOffset, cbReadLength, cbWriteLength, data);
                    return;
                }

                // Handle create new repo
                if (indexOffset == 0x0000000A)
                {
                    // Creation runs git init in a new or existing folder under the root, then two
                    // config commands. The reply holds the init output followed by the second
                    // config command's output. Without a repo-name option nothing is replied here,
                    // and the request falls through to the base handler.
                    if (!GitValid())
                    {
                        SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                        return;
                    }

                    string inputMessage = ENCODING_TO_USE.GetString(data, 0, (int)cbWriteLength);
                    string repoName = GetParameterRepoName(inputMessage);

                    if (repoName != null)
                    {
                        // build full path
                        string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
                        if (repoPath == null)
                        {
                            SendInvalidRepoNameRes(rAddr, invokeId);
                            return;
                        }

                        if (transportLogic == null)
                        {
                            if (!Directory.Exists(repoPath))
                            {
                                try
                                {
                                    Directory.CreateDirectory(repoPath);
                                }
                                catch (Exception ex)
                                {
                                    throw new DirectoryNotFoundException("Directory not created: " + _GitRepoRootDirectory + "\n" + ex.Message);
                                }
                            }

                            transportLogic = new GitTransportLogic(repoPath, GitTransportLogic.Git_GetInitCommandArgs(string.Empty), _gitExePath);
                            gitTransportLogicList.Add(new GitTransportLogicStruct(rAddr.Port, transportLogic, DateTime.UtcNow));
                            _currentSessionPortForLibgit2SharpTransport = rAddr.Port;
                        }

                        // Handle Response from reading by ADSClient --> we send it to the went application
                        char[] outputChars_arg = new char[Math.Min(cbReadLength, 65536)];
                        // The init output is read once, then that session is closed and removed
                        // rather than kept for later calls.
                        int readChars = transportLogic.GetOutput(ref outputChars_arg, outputChars_arg.Length);
                        var outputChars_bytes_arg = ENCODING_TO_USE.GetBytes(outputChars_arg, 0, readChars);

                        transportLogic.Close();
                        transportLogic = null;
                        gitTransportLogicList.RemoveAll(e => e.Address == rAddr.Port);

                        // Pauses of 100 ms separate the git invocations.
                        System.Threading.Thread.Sleep(100);
                        if (transportLogic == null)
                        {
                            // The first config process is started and closed without reading its
                            // output; only the second one's output goes into the reply.
                            transportLogic = new GitTransportLogic(repoPath, GitTransportLogic.Git_GetConfigUserCommandArgs(), _gitExePath);
                            transportLogic.Start();
                            transportLogic.Close();

                            System.Threading.Thread.Sleep(100);
                            transportLogic = new GitTransportLogic(repoPath, GitTransportLogic.Git_GetConfigUserEmailCommandArgs(), _gitExePath);
                            transportLogic.Start();
                            string outputMsg = string.Empty;
                            transportLogic.ReadError(ref outputMsg);
                        }

                        char[] outputChars_con = new char[Math.Min(cbReadLength, 65536)];
                        readChars = transportLogic.GetOutput(ref outputChars_con, outputChars_con.Length);
                        var outputChars_bytes_con = ENCODING_TO_USE.GetBytes(outputChars_con, 0, readChars);

                        // Concatenation, first send all the data
                        byte[] outputChars_bytes = new byte[outputChars_bytes_arg.Length + outputChars_bytes_con.Length];
                        // The init bytes come first and the config bytes follow; for example, 20
                        // bytes of init output and 0 bytes of config output give a 20-byte reply.
                        Buffer.BlockCopy(outputChars_bytes_arg, 0, outputChars_bytes, 0, outputChars_bytes_arg.Length);
                        Buffer.BlockCopy(outputChars_bytes_con, 0, outputChars_bytes, outputChars_bytes_arg.Length, outputChars_bytes_con.Length);

                        AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_bytes.Length, outputChars_bytes);
                        // The config processes were never added to the session list, so only Close
                        // is needed here.
                        transportLogic.Close();
                        transportLogic = null;
                        _currentSessionPortForLibgit2SharpTransport = 0;

                        return;
                    }
                }
                // git-link
                else if (indexOffset == 0x0000000B) // BE CAREFUL THAT THIS WILL NOT CRASH WITH REPOS BECAUSE OF SIZE!!!
                {
                    // Lists every subfolder of the root as name; pairs in enumeration order; for
                    // example, folders alpha and beta give alpha;beta;. The whole list goes in one
                    // reply whatever the requested length, and no request payload is read.
                    string outputString = string.Empty;

                    DirectoryInfo parentDirInfo = new DirectoryInfo(_GitRepoRootDirectory);
                    foreach (DirectoryInfo directory in parentDirInfo.EnumerateDirectories())
                    {
                        if (Directory.Exists(directory.FullName))
                        {
                            outputString = outputString + directory.Name + ";";
                        }
                    }
                    var outputChars_bytes = ENCODING_TO_USE.GetBytes(outputString);

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_bytes.Length, outputChars_bytes);
                    return;
                }
                else if (indexOffset == 0x0000000C)
                {
                    // Deletes the named marks file. A name that escapes its base gets the
                    // invalid-name reply. A missing file in an existing repository folder still
                    // succeeds, because File.Delete ignores absent files.
                    string inputMessage = ENCODING_TO_USE.GetString(data, 0, (int)cbWriteLength);
                    string repoName = GetParameterRepoName(inputMessage);
                    if (!DeleteGitMarkFiles(repoName, GetParameterGitMarksName(inputMessage)))
                    {
                        SendInvalidRepoNameRes(rAddr, invokeId);
                        return;
                    }

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);

                    return;

                }
                else if (indexOffset == 0x0000000D)
                {
                    // Deletes a repository folder. Read-only flags are cleared first because a
                    // recursive Directory.Delete fails on read-only files, which git object files
                    // often are. A missing repo-name option or a missing folder still gets a
                    // success reply.
                    string inputMessage = ENCODING_TO_USE.GetString(data, 0, (int)cbWriteLength);
                    string repoName = GetParameterRepoName(inputMessage);
                    if (repoName != null)
                    {
                        string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
                        if (repoPath == null)
                        {
                            SendInvalidRepoNameRes(rAddr, invokeId);
                            return;
                        }
                        if (Directory.Exists(repoPath))
                        {
                            foreach (string file in Directory.GetFiles(repoPath, "*", System.IO.SearchOption.AllDirectories))
                            {
                                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                            }
                            Directory.Delete(repoPath, true);
                        }
                    }

                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, 0, null);
                    return;
                }
                else
                {
                    // Any other group 3 offset gets ClientInvalidParameter with this fixed message
                    // and is not passed to the base handler.
                    string invalidData = "parameter: --multiuser-repo-name missing.";
                    var invalidData_bytes = ENCODING_TO_USE.GetBytes(invalidData);
                    AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.ClientInvalidParameter, (uint)invalidData_bytes.Length, invalidData_bytes);
                    return;
                }

            }

            // call append implementation
            base.AdsReadWriteInd(rAddr, invokeId, indexGroup, indexOffset, cbReadLength, cbWriteLength, data);
        }

        /// <summary>
        /// Runs a one-shot list command for the named repository and replies with its output,
        /// encoded in the configured encoding. It is only reached for group 3, offsets 2 and 3.
        /// </summary>
        private void HandleListCommand(AmsAddress rAddr, uint invokeId, uint indexGroup, uint indexOffset, uint cbReadLength, uint cbWriteLength, byte[] data)
        {
            // >> Check on data to read to return

            if (!GitValid())
            {
                SendGitInvalidReadWriteRes(rAddr, invokeId, cbReadLength);
                return;
            }

            string inputMessage = ENCODING_TO_USE.GetString(data, 0, (int)cbWriteLength);
            string repoName = GetParameterRepoName(inputMessage);
            // Without a repo-name option, the reply is ClientInvalidParameter with a missing-name
            // message.
            if (repoName != null)
            {
                inputMessage = RemoveMultiuserParameter(inputMessage);
                string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
                if (repoPath == null)
                {
                    SendInvalidRepoNameRes(rAddr, invokeId);
                    return;
                }
                string outs = null;
                string out_fatal = null;

                // Handle Response from reading by ADSClient --> we send it to the went application
                if (indexOffset == 0x00000002)
                {
                    GitTransportLogic.Git_RunListRefs(out outs, out out_fatal, repoPath, _gitExePath);
                }
                else if (indexOffset == 0x00000003)
                {
                    GitTransportLogic.Git_RunSymbolicRef(out outs, out out_fatal, repoPath, _gitExePath);
                }

                byte[] outputChars_temp = ENCODING_TO_USE.GetBytes(outs);
                AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.NoError, (uint)outputChars_temp.Length, outputChars_temp);

            }
            else
            {
                string invalidData = "parameter: --multiuser-repo-name missing.";
                var invalidData_bytes = ENCODING_TO_USE.GetBytes(invalidData);
                AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.ClientInvalidParameter, (uint)invalidData_bytes.Length, invalidData_bytes);
            }
        }

        private void HandleExportCommand(AmsAddress rAddr, uint invokeId, uint indexGroup, uint indexOffset, uint cbReadLength, uint cbWriteLength, byte[] data)
        {
        }

        private void HandleImportCommand(AmsAddress rAddr, uint invokeId, uint indexGroup, uint indexOffset, uint cbReadLength, uint cbWriteLength, byte[] data)
        {
        }

        /// <summary>
        /// Returns false when the repository name is missing or the repository or marks path
        /// escapes its base. Otherwise it deletes &lt;gitmarks&gt;.marks inside the repository and
        /// returns true. File.Delete throws if the repository folder itself does not exist.
        /// </summary>
        private bool DeleteGitMarkFiles(string repoName, string gitMarksFilename)
        {
            string repoPath = GetPathInside(_GitRepoRootDirectory, repoName);
            string marksPath = (repoPath != null) ? GetPathInside(repoPath, gitMarksFilename + ".marks") : null;
            if (marksPath == null)
            {
                return false;
            }
            File.Delete(marksPath);
            return true;
        }

        private string GetParameterRepoName(string input)
        {
            // The position arguments are required by the shared parser but discarded by these
            // three wrappers.
            int startPos = 0;
            int endPos = 0;
            return GetMultiuserParameter(input, MULTIUSER_PARAMETER_REPO_NAME, ref startPos, ref endPos);
        }

        private string GetParameterGitMarksName(string input)
        {
            int startPos = 0;
            int endPos = 0;
            return GetMultiuserParameter(input, MULTIUSER_PARAMETER_GITMARKS_NAME, ref startPos, ref endPos);
        }

        private string GetParameterForce(string input)
        {
            int startPos = 0;
            int endPos = 0;
            return GetMultiuserParameter(input, MULTIUSER_PARAMETER_FORCE, ref startPos, ref endPos);
        }

        /// <summary>
        /// Reads the value of --name="value" from text starting with --multiuser, and reports where
        /// the option begins and where its closing quote is. Example: in --multiuser
        /// --multiuser-repo-name="proj" the option starts at 12. Skipping its 22-character
        /// name-and-equals plus the opening quote gives 35. The closing quote is at 39, so the
        /// method returns proj with firstIndex 12 and lastIndex 39. It returns null when the prefix
        /// or option is absent.
        /// </summary>
        private string GetMultiuserParameter(string input, string parameter, ref int firstIndex, ref int lastIndex)
        {
            if (input.StartsWith(MULTIUSER_PARAMETER) && input.Contains(parameter))
            {
                // The value must be quoted: a missing closing quote makes IndexOf return -1, and
                // Substring then throws.
                int startPos_parameter = input.IndexOf(parameter + "=") + (parameter + "=").Length + 1; // 1 -> " -char
                int endPos_parameter = input.IndexOf("\"", startPos_parameter);
                firstIndex = input.IndexOf(parameter + "=");
                lastIndex = endPos_parameter;
                return input.Substring(startPos_parameter, endPos_parameter - startPos_parameter);
            }
            return null;
        }

        /// <summary>
        /// Cuts each option out in turn, from its name through its closing quote. With the example
        /// above, Remove(12, 28) leaves --multiuser followed by a space. Each lookup runs on the
        /// already shortened text, so its indices refer to the current string. Text before and
        /// between options, such as separating spaces, is kept.
        /// </summary>
        private string RemoveMultiuserParameter(string input)
        {
            int startPos_parameter = 0;
            int endPos_parameter = 0;
            if (GetMultiuserParameter(input, MULTIUSER_PARAMETER_REPO_NAME, ref startPos_parameter, ref endPos_parameter) != null)
            {
                input = input.Remove(startPos_parameter, (endPos_parameter - startPos_parameter) + 1); // 1 -> " char
            }

            if (GetMultiuserParameter(input, MULTIUSER_PARAMETER_GITMARKS_NAME, ref startPos_parameter, ref endPos_parameter) != null)
            {
                input = input.Remove(startPos_parameter, (endPos_parameter - startPos_parameter) + 1); // 1 -> " char
            }

            if (GetMultiuserParameter(input, MULTIUSER_PARAMETER_FORCE, ref startPos_parameter, ref endPos_parameter) != null)
            {
                input = input.Remove(startPos_parameter, (endPos_parameter - startPos_parameter) + 1); // 1 -> " char
            }

            return input;
        }
    }
}
