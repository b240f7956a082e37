/*
 * Checks the service's lifetime: OnStart creates the repository root, index group 3 offset 0x0B
 * lists the folders found there, and after OnStop the same request fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TwinCAT.Ads;
using Xunit;

namespace TcAdsGitServer.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartCreatesTheRootAndListsRepositoriesUntilStop()
        {
            using (var server = new RunningServer())
            {
                Assert.True(Directory.Exists(server.Root));
                Directory.CreateDirectory(Path.Combine(server.Root, "alpha"));
                Directory.CreateDirectory(Path.Combine(server.Root, "beta"));

                Assert.Equal(AdsErrorCode.NoError, RunningServer.NewClient().ReadWrite(3, 0x0B, 1024, new byte[0], out byte[] answer));
                // Names are split on semicolons, emptied entries dropped and the rest sorted, so
                // the listing order does not matter.
                Assert.Equal(new[] { "alpha", "beta" }, Encoding.Default.GetString(answer).Split(';').Where(name => name.Length > 0).OrderBy(name => name));
            }
            // Dispose has run OnStop by here, so a new client's request throws.
            Assert.ThrowsAny<Exception>(() => RunningServer.NewClient().ReadWrite(3, 0x0B, 1024, new byte[0], out byte[] answer));
        }
    }
}
