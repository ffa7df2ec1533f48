/*
 * Starts host and client instances on a free port and checks how page turns travel between them: a
 * late client catches up, turns go both ways, a host can refuse client turns, a client clamps
 * pages it lacks, sync can be turned off, and a client with no host plays alone.
 */
using System.Threading;
using Xunit;

namespace TutorialClipboardPages.Tests
{
    public class NetworkTests
    {
        private static readonly string[] SixPages = { "page1.png", "page2.png", "page3.png", "page4.png", "page5.png", "page6.png" };

        /// <summary>
        /// Three activates reach page 4 and two more reach page 6, which stays on raw slot 4 since
        /// pages past four reuse that slot.
        /// </summary>
        private static Example HostOnPageSix(string port)
        {
            Example host = new Example(Game.Create(SixPages), "--host", port);
            host.Send("activate", "activate", "activate", "wait 0.3", "activate", "activate");
            Assert.True(host.ShowsPage("page 6 (raw 4)"));
            return host;
        }

        [Fact]
        public void HostAndClientTurnsReachEachOtherAndALateClientCatchesUp()
        {
            string port = Example.FreePort().ToString();
            using Example host = HostOnPageSix(port);

            using Example client = new Example(Game.Create(SixPages), "--client", port);
            // The client joins after the host has turned its pages, yet it shows page 6 straight
            // away.
            Assert.True(client.ShowsPage("page 6 (raw 4)"));

            client.Send("left");
            Assert.True(host.ShowsPage("page 5 (raw 4)"));
            Assert.True(client.ShowsPage("page 5 (raw 4)"));

            host.Send("left");
            Assert.True(client.ShowsPage("page 4 (raw 4)"));
        }

        [Fact]
        public void AHostThatRefusesClientTurnsKeepsItsPageAndSoDoesTheClient()
        {
            string port = Example.FreePort().ToString();
            string hostGame = Game.Create(SixPages);
            Game.Configure(hostGame, "Network", "Accept page turns from clients = false");
            using Example host = new Example(hostGame, "--host", port);
            Assert.True(host.ShowsPage("page 1 (raw 1)"));
            using Example client = new Example(Game.Create(SixPages), "--client", port);
            Assert.True(client.ShowsPage("page 1 (raw 1)"));

            // The wait gives any turn message time to travel; the client's own turn does not stick
            // either when the host refuses it.
            client.Send("activate", "wait 1.5");

            Assert.True(client.ShowsPage("page 1 (raw 1)"));
            Assert.True(host.ShowsPage("page 1 (raw 1)"));
        }

        [Fact]
        public void AClientClampsTheHostsPageToItsOwnPages()
        {
            string port = Example.FreePort().ToString();
            using Example host = HostOnPageSix(port);

            using Example client = new Example(Game.Create("page1.png", "page2.png", "page3.png", "page4.png", "page5.png"), "--client", port);

            // The host's page 6 is beyond this client's five files, so the client shows its last
            // page, 5, still on raw slot 4.
            Assert.True(client.ShowsPage("page 5 (raw 4)"));
        }

        [Fact]
        public void WithSyncOffEachSideTurnsOnItsOwn()
        {
            string port = Example.FreePort().ToString();
            string hostGame = Game.Create(SixPages);
            string clientGame = Game.Create(SixPages);
            Game.Configure(hostGame, "Network", "Sync extended pages over network = false");
            Game.Configure(clientGame, "Network", "Sync extended pages over network = false");
            using Example host = new Example(hostGame, "--host", port);
            Assert.True(host.ShowsPage("page 1 (raw 1)"));
            using Example client = new Example(clientGame, "--client", port);
            Assert.True(client.ShowsPage("page 1 (raw 1)"));

            host.Send("activate", "activate");
            client.Send("activate");
            // Gives any turn message time to arrive, so pages that stay unchanged show that none
            // was applied.
            Thread.Sleep(1500);

            // Two host turns from page 1 give page 3, and one client turn gives page 2.
            Assert.True(host.ShowsPage("page 3 (raw 3)"));
            Assert.True(client.ShowsPage("page 2 (raw 2)"));
        }

        [Fact]
        public void AClientWithoutAHostPlaysAlone()
        {
            string output = Example.Run(Game.Create(SixPages), new[] { "--client", Example.FreePort().ToString() },
                "activate", "activate", "activate", "wait 0.3", "activate", "show");

            // The failed connection is logged, and the same five activates used offline still
            // reach page 5.
            Assert.Contains("Could not connect to a host", output);
            Assert.StartsWith("page 5 (raw 4)", Example.Shows(output)[0]);
        }
    }
}
