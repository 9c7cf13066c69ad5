/*
 * Exercises a Core client against the shared Core of the "Core" test collection: simulated trades
 * per account and item, account names and the clusters told of them, user metadata, parameters,
 * inflation sets and bond calculations. Each test changes that Core's state, then checks it
 * through the matching read calls. Failures are checked only by the "!error!" code prefix of the
 * text answered.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and hands them one shared
    /// CoreFixture, so these tests see each other's changes but never race on them.
    /// </summary>
    [Collection("Core")]
    public class AccountTests
    {
        readonly CoreFixture f;

        public AccountTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void SimulatedTradesFollowAddsAndDeletes()
        {
            // The ids AddSimulation answers are what the later deletes take. Trades come back per
            // item and account in the order they were added, so the first one has price 30.2.
            string first = f.Core.AddSimulation("LUMI", 10, 30.2m, 1.5m, DateTime.Today, "acc2");
            string second = f.Core.AddSimulation("LUMI", -5, 31m, 1m, DateTime.Today, "acc2");
            f.Core.AddSimulation("POLI", 3, 35m, 1m, DateTime.Today, "acc2");
            Assert.Equal(new[] { first, second }, f.Core.GetItemSimulationTrades("LUMI", "acc2").Select(x => x.Id));
            Assert.Equal(30.2m, f.Core.GetItemSimulationTrades("LUMI", "acc2")[0].Price);
            // An unknown symbol yields an error text in place of an id.
            Assert.StartsWith("!error!ITM!", f.Core.AddSimulation("NOPE", 1, 1, 0, DateTime.Today, "acc2"));

            f.Core.DeleteSimulation(first, "acc2");
            Assert.Equal(new[] { second }, f.Core.GetItemSimulationTrades("LUMI", "acc2").Select(x => x.Id));
            // Deleting by item clears only that item's trades: POLI's one trade stays until the
            // whole account is cleared.
            f.Core.DeleteSimulationsForItem("LUMI", "acc2");
            Assert.Empty(f.Core.GetItemSimulationTrades("LUMI", "acc2"));
            Assert.Single(f.Core.GetItemSimulationTrades("POLI", "acc2"));
            f.Core.DeleteAllAccountSimulations("acc2");
            Assert.Empty(f.Core.GetItemSimulationTrades("POLI", "acc2"));
        }

        [Fact]
        public void AccountNameArrivesAndClusterOwnersHearIt()
        {
            Assert.Equal(new[] { "acc1", "acc2" }, f.Core.GetAllAccounts().Elements("Account").Select(a => (string)a.Attribute("Id")));
            Assert.Equal(2, f.Core.GetAccountsFromCore().Elements("Account").Count());

            ClusterUser user = new ClusterUser();
            ClientCluster c = f.Core.CreateCluster("TEVA;last", user);
            c.Enabled = true;
            f.Core.RegisterCluster(c);
            try
            {
                // Right after registering, the name is still the first text the client gives. The
                // real name arrives later, so WaitFor polls rather than asserting at once.
                Assert.Equal("מתעדכן", f.Core.GetAccountName("acc1"));
                Assert.True(CoreFixture.WaitFor(() => f.Core.GetAccountName("acc1") == "תיק ראשי"));
                Assert.Contains("acc1", user.Accounts);
                // A change notice reaches the cluster's user even for an account that
                // GetAllAccounts does not list.
                f.Core.NotifyAccountNameChanged("acc9");
                Assert.Contains("acc9", user.Accounts);
            }
            finally
            {
                // Unregistered in finally, so a failed assert leaves no cluster registered on the
                // shared Core for later tests.
                f.Core.UnRegisterCluster(c);
            }
        }

        [Fact]
        public void UserMetadataComesBack()
        {
            Assert.Equal("", f.Core.SetUserMetadata("layout", UserActionType.Edit, "<Meta Symbol=\"TEVA\" Cols=\"3\" />"));
            // A second Edit write for the same symbol replaces the first, and a View write does
            // not show in Edit reads, so Cols reads 4.
            f.Core.SetUserMetadata("layout", UserActionType.Edit, "<Meta Symbol=\"TEVA\" Cols=\"4\" />");
            f.Core.SetUserMetadata("layout", UserActionType.View, "<Meta Symbol=\"TEVA\" Cols=\"9\" />");
            XElement meta = f.Core.GetUserMetadata("layout", "TEVA", UserActionType.Edit);
            Assert.Equal("4", (string)meta.Elements("Meta").Single().Attribute("Cols"));
            Assert.Empty(f.Core.GetUserMetadata("layout", "LUMI", UserActionType.Edit).Elements());
            Assert.StartsWith("!error!XML!", f.Core.SetUserMetadata("layout", UserActionType.Edit, "not xml"));
        }

        [Fact]
        public void ParametersAndCalculatorsAnswerFromTheirArguments()
        {
            Assert.Contains("risk", f.Core.GetParams());
            Assert.Equal(3.9, f.Core.GetParamValue("GOV5", "rate"));
            Assert.Equal(4.5, f.Core.GetParamValue("TEVA", "rate"));
            // SetParamValue answers the value it stored, and later reads give that value.
            Assert.Equal(5.1, f.Core.SetParamValue("rate", "TEVA", "5.1"));
            Assert.Equal(5.1, f.Core.GetParamValue("TEVA", "rate"));
            Assert.Equal("", f.Core.SetParams("<Params><Param Name=\"limit\" Value=\"7\" /></Params>"));
            Assert.Equal(7.0, f.Core.GetParamValue("LUMI", "limit"));
            // GetParamValue answers either a number or an error text, hence the cast.
            Assert.StartsWith("!error!PRM!", (string)f.Core.GetParamValue("LUMI", "rate"));

            Assert.Equal(new[] { "cpi:מדד המחירים לצרכן" }, f.Core.GetInflationSets());
            Assert.Equal("", f.Core.InflationSetCmd("ppi", "מדד יצרן", "add"));
            Assert.Equal("", f.Core.InflationSetCmd("ppi", "מדד תשומות", "update"));
            Assert.Contains("ppi:מדד תשומות", f.Core.GetInflationSets());
            // The second delete finds no set and answers an error, which leaves only the first
            // set.
            Assert.Equal("", f.Core.InflationSetCmd("ppi", "", "delete"));
            Assert.StartsWith("!error!INF!", f.Core.InflationSetCmd("ppi", "", "delete"));
            Assert.Single(f.Core.GetInflationSets());

            DateTime year = new DateTime(2029, 12, 31);
            // The expected values follow the arguments: 100 at the base, 110 with the third
            // argument 0 and the last 10, and 101 with the fifth argument 1. An item that is no
            // bond gives an error.
            Assert.Equal("100.0000", f.Core.GetBondCalcData("GOV5", "price", 5, year, 0, 1, 0));
            Assert.Equal("1.0000", f.Core.GetBondCalcData("GOV5", "duration", 5, year, 0, 1, 0));
            Assert.Equal("110.0000", f.Core.GetBondCalcData("GOV5", "price", 0, year, 0, 1, 10));
            Assert.Equal("101.0000", f.Core.GetBondCalcData("GOV5", "price", 5, year, 1, 1, 0));
            Assert.StartsWith("!error!BND!", f.Core.GetBondCalcData("TEVA", "price", 5, year, 0, 1, 0));
            // The flow holds one ';'-separated entry per year, from this year through the year
            // after the date above. So if this year is five years before that one, there are six
            // entries, and the last entry is its date followed by two amounts.
            string[] flow = f.Core.GetIntegrateFlow("GOV5", 0, 1000).Split(';');
            Assert.StartsWith("2030-12-31 1050.00 1050.00", flow.Last());
            Assert.Equal(2030 - DateTime.Today.Year + 1, flow.Length);
        }
    }
}
