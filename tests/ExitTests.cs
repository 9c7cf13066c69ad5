/*
 * Makes the exit test run last and on its own. The assembly attributes turn off parallel runs and
 * install ExitLast as the collection orderer. ExitLast puts every collection whose name contains
 * Exit after the rest, because ExitCommand shuts down the shared client's server and EndUpdates
 * stops its updates.
 */
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Lanralin.CoreClient.Tests.ExitLast", "Lanralin.CoreClient.Tests")]

namespace Lanralin.CoreClient.Tests
{
    /// <summary>
    /// Runs the "Exit" collection after all others: EndUpdates and ExitCommand end the one client for
    /// good.
    /// </summary>
    public class ExitLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            // OrderBy on a bool sorts false before true, and the sort is stable, so the other
            // collections keep their relative order.
            return collections.OrderBy(c => c.DisplayName.Contains("Exit"));
        }
    }

    [Collection("Exit")]
    public class ExitTests
    {
        [Fact]
        public void EndsUpdatesAndExitsTheCore()
        {
            CoreClient core = CoreClient.Instance;
            int port = CoreFixture.FreePort();
            var server = CoreFixture.StartServer(port);
            try
            {
                string uri = "net.tcp://localhost:" + port;
                // A null CoreUrl means no earlier test set up the shared client, so it is
                // initialized here. Otherwise the existing client is pointed at the fresh server.
                if (core.CoreUrl == null)
                    Assert.True(core.Initialize(null, uri, "noa", "", "tests", "1.0", 100, ""));
                else
                    core.ReinitConnection(null, uri, "noa", "tests", "");
                Assert.True(CoreFixture.WaitFor(() => core.GetConnectionStatus() == ConnectionStatus.Online, 20000));

                core.EndUpdates();
                core.ExitCommand(true);
                // The server must exit within ten seconds, and the client status must then fall to
                // None.
                Assert.True(server.WaitForExit(10000));
                Assert.True(CoreFixture.WaitFor(() => core.GetConnectionStatus() == ConnectionStatus.None));
            }
            finally
            {
                // The server is killed only if ExitCommand did not already end it.
                if (!server.HasExited)
                    server.Kill();
            }
        }
    }
}
