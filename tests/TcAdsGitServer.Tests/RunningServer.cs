/*
 * Runs the service in-process for one test: the constructor points the ProgramData and
 * ProgramFiles environment variables at test folders and then calls Program's non-public OnStart
 * through reflection, and Dispose calls OnStop. Root is where the tests expect the service to keep
 * repositories under the new ProgramData. Clients from NewClient belong to no instance and reach
 * whichever server is running on the shared port.
 */
using System;
using System.IO;
using System.Reflection;
using TwinCAT.Ads;
using Xunit;

// All tests share the one ADS port, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TcAdsGitServer.Tests
{
    // Starts the service as its host does, with ProgramData at a new folder and ProgramFiles at stubs/
    internal sealed class RunningServer : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public readonly string Root;
        private readonly Program _program = new Program();

        public RunningServer(string programFiles = null)
        {
            string programData = NewFolder();
            // These variables are process-wide, so each test overwrites them, and they are set
            // before OnStart runs.
            Environment.SetEnvironmentVariable("ProgramData", programData);
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles ?? Stubs);
            Root = Path.Combine(programData, "TcAdsGitServer", "Repositories");
            Call("OnStart", new object[] { new string[0] });
        }

        public static TcAdsClient NewClient()
        {
            var client = new TcAdsClient();
            // Connect only records the target; the TCP connection opens on the client's first
            // ReadWrite.
            client.Connect(new AmsAddress((AmsPort)19600));
            return client;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Dispose()
        {
            Call("OnStop", new object[0]);
        }

        private void Call(string name, object[] args)
        {
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_program, args);
        }

        private static string FindStubs()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of such a path returns
                // the same folder, so the trim is what makes each pass climb one level.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(folder, "stubs");
        }
    }
}
