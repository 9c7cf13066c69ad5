/*
 * Tests value, field and item lookups through the shared Core fixture, and how cached answers hold
 * up when the server is lost. Failures come back as strings starting with "!error!" and a
 * three-letter kind, not as exceptions. The last test restarts the fixture's server and then kills
 * it. It always starts a new one in finally, so later tests in the Core collection find the server
 * online.
 */
using System;
using System.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    [Collection("Core")]
    public class ValuesTests
    {
        readonly CoreFixture f;

        public ValuesTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void ValuesSetThroughTheCoreComeBack()
        {
            // A successful update returns an empty string, and the value then reads back the same
            // through every GetData overload, including by session id.
            Assert.Equal("", f.Core.UpdateData("POLI", "change", "", "0.8"));
            Assert.Equal("0.8", f.Core.GetData("POLI", "change"));
            Assert.Equal("0.8", f.Core.GetData(new Item("POLI"), new Field("change")));
            Assert.Equal("0.8", f.Core.GetData(f.Core.SessionId, "POLI", "change", ""));
            // This volume is read with a context and comes from the server's own data, not from an
            // update made in this test.
            Assert.Equal("300", f.Core.GetData("", new Item("TEVA"), new Field("volume"), new Context("acc1")));
            // GetManyFields takes a comma-separated field list and returns the values in that
            // order.
            Assert.Equal(new[] { "פועלים", "0.8" }, f.Core.GetManyFields("POLI", "name,change", "").Values);
            Assert.True(f.Core.isStockForeign(new Item("AAPL")));
            Assert.False(f.Core.isStockForeign(new Item("POLI")));
            // An unknown item gives an ITM error, and an unknown field gives an FLD error, even on
            // update.
            Assert.StartsWith("!error!ITM!", (string)f.Core.GetData("NOPE", "last"));
            Assert.StartsWith("!error!FLD!", f.Core.UpdateData("POLI", "nofield", "", "1"));
        }

        [Fact]
        public void FieldsAndItemsAnswerFromTheCore()
        {
            Assert.Contains(f.Core.GetAllFields(), x => x.Symbol == "last");
            Assert.Equal("שער אחרון", f.Core.GetFieldInfo("last").Caption);
            // A field chain lists its fields in their set order.
            Assert.Equal(new[] { "last", "change" }, f.Core.GetFieldChain("prices").Content.Select(x => x.Symbol));
            Assert.Equal("last", Assert.Single(f.Core.SearchField("אחרון", FieldSearchOptions.Caption)).Symbol);
            Assert.Equal("טבע", f.Core.GetItemInfo("TEVA").Name);
            Assert.Equal("טבע", f.Core.GetItemName(new Item("TEVA")));
            // A name set in the local cache is returned for a symbol the server is never asked
            // about here.
            f.Core.SetItemNameCache("X1", "שם מקומי");
            Assert.Equal("שם מקומי", f.Core.GetItemName("X1"));
            Assert.Equal(new[] { "LUMI", "POLI" }, f.Core.GetCoreChain("bank").Content.Select(x => x.Symbol));
            Assert.Equal("TEVA", Assert.Single(f.Core.SearchItem("טב")).Symbol);
            Assert.Equal("AAPL", Assert.Single(f.Core.SearchItemEx("A", ItemSearchOptions.Symbol, "23")).Symbol);
            Assert.Equal("POLI", Assert.Single(f.Core.GetRelatedItems("LUMI")).Symbol);

            // Clearing base assets first makes the next reads reload them, so the list holds only
            // the one the server defines. An unknown asset's chain is an empty string.
            f.Core.ClearBaseAssets();
            Assert.Equal(new[] { "TA35" }, f.Core.GetAvailableBaseAssetsNames());
            Assert.Equal(Tuple.Create("TA35", "ta35opt"), Assert.Single(f.Core.GetAvailableBaseAssets()));
            Assert.Equal("ta35opt", f.Core.GetBaseAssetChain("TA35"));
            Assert.Equal("", f.Core.GetBaseAssetChain("SP500"));
        }

        /// <summary>
        /// Cached fields and items are asked for again on reconnect and answered from the cache after;
        /// with no Core, values are "no connection" and the rest is "updating".
        /// </summary>
        [Fact]
        public void CachesRefillOnReconnectAndAnswerWithoutTheCore()
        {
            // GetItemInfo reports an unknown item through the Name text rather than by throwing.
            Assert.StartsWith("!error!ITM!", f.Core.GetItemInfo("NOPE").Name);
            // Fields and items registered for caching before the restart are checked afterwards to
            // confirm they were fetched again on reconnect.
            f.Core.SetFieldsToCache(new[] { "change" });
            f.Core.SetItemsToCache(new[] { "LUMI" });
            // Connected counts connections, so waiting for it to grow proves a fresh connection
            // and not the old one.
            int connected = f.Main.Connected;
            f.RestartServer();
            Assert.True(CoreFixture.WaitFor(() => f.Main.Connected > connected, 20000));
            // the info thread's next pass (every 3 s) may still reset the field cache for an earlier change of Core
            System.Threading.Thread.Sleep(3500);
            Assert.Contains("change", f.Core.GetCachedFields());
            Assert.Contains("LUMI", f.Core.GetCachedItems());

            // After the server exits, the status leaves Online. Cached entries still answer, an
            // uncached field gets the updating caption, values give the no-connection error, and
            // spreadsheet reads give #N/A.
            f.Server.Kill();
            f.Server.WaitForExit();
            try
            {
                Assert.True(CoreFixture.WaitFor(() => f.Core.GetConnectionStatus() != ConnectionStatus.Online));
                Assert.Equal("שינוי", f.Core.GetFieldInfo("change").Caption);
                Assert.Equal("לאומי", f.Core.GetItemName("LUMI"));
                Assert.Equal("מתעדכן", f.Core.GetFieldInfo("volume").Caption);
                Assert.Equal("!error!COM!No Connection", f.Core.GetData("TEVA", "last"));
                Assert.Equal("#N/A", f.Core.GetSpreadSheetData("RT", "A1", new[] { "TEVA", "last" }));
            }
            finally
            {
                // Restarting here keeps the shared fixture online even when an assertion above
                // fails.
                f.Server = CoreFixture.StartServer(f.Port);
                Assert.True(CoreFixture.WaitFor(() => f.Core.GetConnectionStatus() == ConnectionStatus.Online, 20000));
            }
        }
    }
}
