/*
 * Speaks git's smart protocol to index group 1 of the service as a git client would. A client is
 * first bound to a repository by a write of its name to offset 0; after that offset 3 carries a
 * push and offset 1 a fetch, each read returning what git printed and each write feeding git.
 * Pkt-lines are built by hand, and binary packs travel through the host's single-byte code page,
 * which maps each byte to one char and back.
 */
using System.IO;
using System.Text;
using TwinCAT.Ads;
using Xunit;

namespace TcAdsGitServer.Tests
{
    // Jobs of index group 1: git's smart transport, a read answering what git printed and a write feeding it
    public class SmartTransportTests
    {
        private const int ReadLength = 65536;
        private const string Flush = "0000";

        private static TcAdsClient NewClientFor(string repo)
        {
            TcAdsClient client = RunningServer.NewClient();
            // Binding asks for no read data and succeeds even for a repository that does not
            // exist; the error shows only on the first read.
            Assert.Equal(AdsErrorCode.NoError, client.ReadWrite(1, 0, 0, Encoding.UTF8.GetBytes(repo), out byte[] answer));
            return client;
        }

        private static void CreateRepository(string repo)
        {
            Assert.Equal(AdsErrorCode.NoError, RunningServer.NewClient().ReadWrite(3, 0x0A, ReadLength, Git.CodePage.GetBytes("--multiuser-repo-name=\"" + repo + "\""), out byte[] answer));
        }

        private static string Read(TcAdsClient client, uint offset)
        {
            Assert.Equal(AdsErrorCode.NoError, client.ReadWrite(1, offset, ReadLength, new byte[0], out byte[] answer));
            return Git.CodePage.GetString(answer);
        }

        // Reads only while git has more to say: up to its flush-pkt
        private static string ReadToFlush(TcAdsClient client, uint offset)
        {
            string text = string.Empty;
            // One read may hold only part of the advertisement or report, so reads are joined
            // until the text ends in a flush-pkt.
            while (!text.EndsWith(Flush))
            {
                text += Read(client, offset);
            }
            return text;
        }

        private static void Write(TcAdsClient client, uint offset, string text)
        {
            Assert.Equal(AdsErrorCode.NoError, client.ReadWrite(1, offset, 0, Git.CodePage.GetBytes(text), out byte[] answer));
        }

        private static string PktLine(string line)
        {
            // The four hex digits count themselves too: "done\n" is 5 chars, so it becomes
            // 0009done\n.
            return (line.Length + 4).ToString("x4") + line;
        }

        private static string NewHistoryOfTwoCommits()
        {
            string history = Git.NewHistory("first");
            Git.Commit(history, "second");
            return history;
        }

        [Fact]
        public void PushSetsMasterInTheServersRepository()
        {
            string history = NewHistoryOfTwoCommits();
            string head = Git.Head(history);
            using (var server = new RunningServer())
            {
                CreateRepository("P");
                TcAdsClient client = NewClientFor("P");
                // The advertisement on offset 3 lists report-status among its capabilities, as
                // git's receive-pack does.
                Assert.Contains("report-status", ReadToFlush(client, 3));

                string pack = Git.Run(history, "pack-objects --stdout --revs", "master\n");
                // The command creates master (old id all zeros) and names report-status after a
                // NUL; the flush-pkt and the pack follow in the same write.
                Write(client, 3, PktLine(new string('0', 40) + " " + head + " refs/heads/master\0report-status\n") + Flush + pack);
                string report = ReadToFlush(client, 3);
                Assert.Contains("unpack ok", report);
                Assert.Contains("ok refs/heads/master", report);
                Assert.Equal(head, Git.Head(Path.Combine(server.Root, "P")));
            }
        }

        [Fact]
        public void CloneGetsAPackHoldingTheHead()
        {
            string history = NewHistoryOfTwoCommits();
            string head = Git.Head(history);
            using (var server = new RunningServer())
            {
                CreateRepository("P");
                // Pushes with git straight into the server's repository, so the fetch over ADS has
                // something to serve.
                Git.Run(history, "push -q \"" + Path.Combine(server.Root, "P") + "\" master");
                TcAdsClient client = NewClientFor("P");
                // A second client bound to a missing repository must not disturb the first.
                NewClientFor("missing");
                Assert.Contains(head + " refs/heads/master", ReadToFlush(client, 1));

                Write(client, 1, PktLine("want " + head + "\n") + Flush + PktLine("done\n"));
                var answer = new StringBuilder();
                string chunk;
                // Reads until an empty answer, taken as git having finished sending the pack.
                while ((chunk = Read(client, 1)).Length > 0)
                {
                    answer.Append(chunk);
                }
                // 0008NAK\n is the pkt-line of NAK\n, 4 header chars plus 4; with no side-band
                // asked for, the raw pack follows it, so Substring(8) leaves only the pack for
                // index-pack.
                Assert.StartsWith("0008NAK\n", answer.ToString());

                string clone = RunningServer.NewFolder();
                Git.Run(clone, "init -q --bare");
                Git.Run(clone, "index-pack --stdin", answer.ToString().Substring(8));
                Assert.Equal("commit", Git.Run(clone, "cat-file -t " + head).Trim());
            }
        }

        [Fact]
        public void ReadingARepositoryThatDoesNotExistIsAnInternalError()
        {
            using (new RunningServer())
            {
                Assert.Equal(AdsErrorCode.InternalError, NewClientFor("missing").ReadWrite(1, 1, ReadLength, new byte[0], out byte[] answer));
            }
        }
    }
}
