/*
 * Drives index group 3 of the running service through one TcAdsClient per test, checking both the
 * answers and the repositories the service leaves under its root. The index offset picks the job:
 * 0x0A creates, 0x0B lists, 0 pushes a fast-import stream, 1 fetches one, 2 and 3 report branches
 * and HEAD, 0x0C deletes a marks file and 0x0D a repository. Most tests first create repository P
 * and push a local history into it with CreateAndPush, then act on P. Requests are sent as
 * code-page text and answers are decoded the same way, except that a push body goes as UTF-8.
 */
using System.IO;
using System.Linq;
using System.Text;
using TwinCAT.Ads;
using Xunit;

namespace TcAdsGitServer.Tests
{
    // Jobs of index group 3, as a client runs them
    public class RepositoryJobTests
    {
        /// <summary>
        /// Bytes asked for in each answer; Fetch takes an answer of exactly this length to mean
        /// more of the export remains, which works because the single-byte code page gives one char
        /// per byte.
        /// </summary>
        private const int ReadLength = 65536;

        private static string Parameters(string repo, string marks)
        {
            // The two parameters go back to back with no space between them, e.g. repo P and marks
            // push give --multiuser-repo-name="P"--multiuser-gitmarks-name="push".
            return "--multiuser-repo-name=\"" + repo + "\"--multiuser-gitmarks-name=\"" + marks + "\"";
        }

        private static AdsErrorCode Request(TcAdsClient client, uint offset, string text, out string answer)
        {
            // The answer is decoded with the same code page the request was encoded with.
            AdsErrorCode result = client.ReadWrite(3, offset, ReadLength, Git.CodePage.GetBytes(text), out byte[] data);
            answer = Git.CodePage.GetString(data);
            return result;
        }

        // 3/0 takes the code-page text of the fast-import stream, encoded as UTF-8
        private static AdsErrorCode Push(TcAdsClient client, string history, string parameters, out string answer)
        {
            // --use-done-feature ends the stream with a done command; the parameters are then
            // glued straight in front of the stream text.
            string stream = Git.Run(history, "fast-export --all --use-done-feature");
            AdsErrorCode result = client.ReadWrite(3, 0, ReadLength, Encoding.UTF8.GetBytes(parameters + stream), out byte[] data);
            answer = Git.CodePage.GetString(data);
            return result;
        }

        /// <summary>
        /// Asks offset 1 again and again and joins the chunks until one comes back shorter than
        /// ReadLength: an export of 70000 bytes arrives as 65536 then 4464, and one of exactly
        /// 65536 needs a third, empty chunk to stop. The marks name picks which marks file in the
        /// repository is used.
        /// </summary>
        private static string Fetch(TcAdsClient client, string marks)
        {
            var stream = new StringBuilder();
            string chunk;
            do
            {
                Assert.Equal(AdsErrorCode.NoError, Request(client, 1, Parameters("P", marks) + " refs/heads/master", out chunk));
                stream.Append(chunk);
            }
            while (chunk.Length == ReadLength);
            return stream.ToString();
        }

        // Creates repository P and pushes the history into it, from the one client
        private static string CreateAndPush(TcAdsClient client, string history)
        {
            // The push uses the marks name push, so it does not touch the fetch marks that later
            // tests rely on.
            Assert.Equal(AdsErrorCode.NoError, Request(client, 0x0A, "--multiuser-repo-name=\"P\"", out string created));
            Assert.Equal(AdsErrorCode.NoError, Push(client, history, Parameters("P", "push"), out string pushed));
            return created;
        }

        [Fact]
        public void CreateRepositoryMakesABareRepositoryWithTheUserAndListsIt()
        {
            using (var server = new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                Assert.Equal(AdsErrorCode.NoError, Request(client, 0x0A, "--multiuser-repo-name=\"P\"", out string answer));
                // The answer carries git's own output from creating the repository.
                Assert.Contains("Initialized empty Git repository", answer);
                string repo = Path.Combine(server.Root, "P");
                // The service sets this user in the new repository's local config.
                Assert.Equal("Privalix", Git.Run(repo, "config --local user.name").Trim());
                Assert.Equal("Privalix@local.example", Git.Run(repo, "config --local user.email").Trim());
                Assert.Equal("true", Git.Run(repo, "rev-parse --is-bare-repository").Trim());

                Assert.Equal(AdsErrorCode.NoError, Request(client, 0x0B, "", out string list));
                // The list ends every name with a semicolon, so one repository gives P;.
                Assert.Equal("P;", list);
            }
        }

        [Fact]
        public void PushFromTheCreatingClientSetsMasterAndHead()
        {
            // Non-ASCII text puts bytes outside ASCII into the file, the commit message and the
            // exported stream.
            string history = Git.NewHistory("Grüße");
            using (var server = new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                CreateAndPush(client, history);

                Assert.Equal(AdsErrorCode.NoError, Request(client, 2, "--multiuser-repo-name=\"P\"", out string branches));
                // Offset 2 answers one line per branch, commit id then ref name.
                Assert.Equal(Git.Head(history) + " refs/heads/master", branches.Trim());
                Assert.Equal(AdsErrorCode.NoError, Request(client, 3, "--multiuser-repo-name=\"P\"", out string head));
                Assert.Equal("refs/heads/master", head.Trim());

                // more branches than fit in 8 KiB
                string master = Git.Head(history);
                // Creates refs/heads/b0 to b199 at master directly in the server's bare
                // repository; with master the 201 lines come to about 11,300 bytes, over 8192 yet
                // within ReadLength, so all must arrive in one answer.
                Git.Run(Path.Combine(server.Root, "P"), "update-ref --stdin", string.Concat(Enumerable.Range(0, 200).Select(i => "create refs/heads/b" + i + " " + master + "\n")));
                Assert.Equal(AdsErrorCode.NoError, Request(client, 2, "--multiuser-repo-name=\"P\"", out branches));
                Assert.Equal(201, branches.Trim().Split('\n').Length);
            }
        }

        [Fact]
        public void FetchExportsTheHistoryThenOnlyTheBranch()
        {
            string history = Git.NewHistory("Grüße");
            using (new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                CreateAndPush(client, history);

                string clone = RunningServer.NewFolder();
                Git.Run(clone, "init -q --bare");
                // The first fetch with an unused marks name exports the whole history, which
                // fast-import into an empty bare repository must rebuild to the same head commit.
                Git.Run(clone, "fast-import --quiet", Fetch(client, "fetch"));
                Assert.Equal(Git.Head(history), Git.Head(clone));

                // The same marks name now records what was already exported, so the second export
                // only resets master and holds no commit.
                string again = Fetch(client, "fetch");
                Assert.StartsWith("reset refs/heads/master", again);
                Assert.DoesNotContain("commit", again);
            }
        }

        [Fact]
        public void NonFastForwardPushIsRefusedUnlessForced()
        {
            string other = Git.NewHistory("other");
            using (new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                CreateAndPush(client, Git.NewHistory("Grüße"));

                // The unrelated history does not descend from P's master, so the push is refused
                // with ClientError and git's warning in the answer.
                Assert.Equal(AdsErrorCode.ClientError, Push(client, other, Parameters("P", "push"), out string refused));
                Assert.Contains("warning", refused);
                // The force parameter is appended straight after the others, again with no space.
                Assert.Equal(AdsErrorCode.NoError, Push(client, other, Parameters("P", "push") + "--multiuser-force=\"true\"", out string forced));
                Assert.Equal(AdsErrorCode.NoError, Request(client, 2, "--multiuser-repo-name=\"P\"", out string branches));
                Assert.Equal(Git.Head(other) + " refs/heads/master", branches.Trim());
            }
        }

        [Fact]
        public void DeleteMarksMakesTheNextFetchExportEveryBlob()
        {
            using (var server = new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                CreateAndPush(client, Git.NewHistory("Grüße"));
                Fetch(client, "fetch");
                // The marks name fetch becomes fetch.marks inside the repository folder.
                string marks = Path.Combine(server.Root, "P", "fetch.marks");
                Assert.True(File.Exists(marks));

                Assert.Equal(AdsErrorCode.NoError, Request(client, 0x0C, Parameters("P", "fetch"), out string answer));
                Assert.False(File.Exists(marks));
                // With the marks gone nothing counts as exported, so the blob of readme.txt is
                // exported again.
                Assert.Contains("blob", Fetch(client, "fetch"));
            }
        }

        [Fact]
        public void DeleteRepositoryRemovesIt()
        {
            using (var server = new RunningServer())
            {
                TcAdsClient client = RunningServer.NewClient();
                CreateAndPush(client, Git.NewHistory("Grüße"));

                Assert.Equal(AdsErrorCode.NoError, Request(client, 0x0D, "--multiuser-repo-name=\"P\"", out string answer));
                Assert.False(Directory.Exists(Path.Combine(server.Root, "P")));
            }
        }

        [Fact]
        public void InvalidRequestsAreRefused()
        {
            using (var server = new RunningServer())
            {
                // A folder beside Repositories, which "../x" would reach from the root; refused
                // jobs must leave it in place.
                string outside = Path.Combine(Path.GetDirectoryName(server.Root), "x");
                Directory.CreateDirectory(outside);
                TcAdsClient client = RunningServer.NewClient();
                Assert.Equal(AdsErrorCode.ClientInvalidParameter, Request(client, 0x0D, "--multiuser-repo-name=\"../x\"", out string answer));
                Assert.True(Directory.Exists(outside));
                Assert.Equal(AdsErrorCode.ClientInvalidParameter, Request(client, 0x0C, Parameters("../x", "m"), out answer));
                // Offset 0x20 with no parameters at all is refused with this exact text.
                Assert.Equal(AdsErrorCode.ClientInvalidParameter, Request(client, 0x20, "", out answer));
                Assert.Equal("parameter: --multiuser-repo-name missing.", answer);
                // Index group 7 gets DeviceServiceNotSupported.
                Assert.Equal(AdsErrorCode.DeviceServiceNotSupported, client.ReadWrite(7, 0, ReadLength, new byte[0], out byte[] data));
            }
            // The first server is stopped by now, so this one can take the shared port; its
            // ProgramFiles is an empty new folder instead of stubs, and creating a repository then
            // fails with InternalError.
            using (new RunningServer(RunningServer.NewFolder()))
            {
                Assert.Equal(AdsErrorCode.InternalError, Request(RunningServer.NewClient(), 0x0A, "--multiuser-repo-name=\"P\"", out string answer));
                Assert.Contains("Git configuration not valid", answer);
            }
        }
    }
}
