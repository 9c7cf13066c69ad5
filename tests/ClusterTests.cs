/*
 * Tests client clusters against the Core fixture and also on their own. ClusterUser records every
 * callback a cluster makes and locks its lists, because callbacks arrive on other threads while
 * the test reads them. ClusterTests registers live clusters and checks updates, collapsing, added
 * columns, bounds and unregistering, as well as the one-shot and chunked reads.
 * ClusterUpdateRulesTests feeds OnUpdate hand-built responses to pin down how rows map to items,
 * with no server involved.
 */
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class ClusterUser : IClusterUser
    {
        public readonly List<string> Ids = new List<string>();
        public readonly List<ClusterCellUpdate> Cells = new List<ClusterCellUpdate>();
        public readonly List<string> Accounts = new List<string>();
        /// <summary>
        /// These counters are raised without a lock; the tests only compare them with an earlier
        /// reading or with zero.
        /// </summary>
        public int ItemsChanged, Hierarchy;

        public void OnClusterId(string clusterId) { lock (Ids) Ids.Add(clusterId); }
        public void OnClusterUpdate(ClusterUpdates updates) { lock (Cells) Cells.AddRange(updates.Cells); }
        public void OnClusterItemsChanged() { ItemsChanged++; }
        public void OnClusterError(string err) { }
        public void OnHierarchyChanged() { Hierarchy++; }
        public void OnAccountName(string context) { lock (Accounts) Accounts.Add(context); }

        /// <summary>
        /// Gives true once any recorded cell matches the item, field and value. Cells with no item
        /// or no field are skipped rather than dereferenced.
        /// </summary>
        public bool Has(string item, string field, string value)
        {
            lock (Cells)
                return Cells.Any(c => c.Item != null && c.Item.Symbol == item && c.Field != null && c.Field.Symbol == field && c.Value == value);
        }
    }

    [Collection("Core")]
    public class ClusterTests
    {
        readonly CoreFixture f;

        public ClusterTests(CoreFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Joins the symbols in row order, so a comparison such as TEVA,LUMI,POLI also checks the
        /// order.
        /// </summary>
        static string Symbols(ItemList items)
        {
            return string.Join(",", items.Select(i => i.Symbol));
        }

        [Fact]
        public void LiveClusterTellsItsUser()
        {
            ClusterUser user = new ClusterUser();
            // The query lists items, then fields, with ';' between the parts. The bank entry
            // expands to LUMI and POLI, as the items check below shows.
            ClientCluster c = f.Core.CreateCluster("TEVA,bank;last,change", user);
            c.Enabled = true;
            f.Core.RegisterCluster(c);
            Assert.True(CoreFixture.WaitFor(() => user.Has("POLI", "change", (string)f.Core.GetData("POLI", "change"))));
            Assert.NotEmpty(user.Ids);
            Assert.Equal("TEVA,LUMI,POLI", Symbols(c.GetItems()));
            Assert.True(user.ItemsChanged > 0);

            string before = (string)f.Core.GetData("LUMI", "last");
            f.Core.UpdateData("LUMI", "last", "", "31.5");
            f.Core.ForceClustersUpdatesNow(true);
            Assert.True(CoreFixture.WaitFor(() => user.Has("LUMI", "last", "31.5")));
            // The PrevValue of the newest LUMI last cell must equal the value read before the
            // update.
            Assert.Equal(before, user.Cells.Last(x => x.Item.Symbol == "LUMI" && x.Field.Symbol == "last").PrevValue);
            Assert.Equal("31.5", c.GetLastUpdatedValue(new ClientItem("LUMI"), new Field("last")));

            int changed = user.ItemsChanged;
            // Collapsing the bank header hides its members and leaves only TEVA. The user must
            // then hear a second cluster id and a new items change.
            c.SetCollapsedHeader("bank", true);
            Assert.True(CoreFixture.WaitFor(() => user.Ids.Count >= 2 && user.ItemsChanged > changed && Symbols(c.GetItems()) == "TEVA"));

            c.AddField(new FieldInfo("volume", "מחזור"));
            Assert.True(CoreFixture.WaitFor(() => user.Has("TEVA", "volume", "5400")));
            Assert.Equal(new[] { "last", "change", "volume" }, f.Core.GetClusterColumns(c).Select(x => x.Symbol));

            // With the bounds cut to one row and one column, GetItems gives null and GetUpdates
            // returns no cell past row 1 or column 1.
            c.SetBounds(1, 1, 1, 1);
            Assert.Null(c.GetItems());
            CellArrayResponse narrow = c.GetUpdates();
            Assert.Equal("", narrow.Error);
            Assert.DoesNotContain(narrow.Cells, x => x.Row > 1 || x.Column > 1);

            Assert.True(f.Core.UnRegisterCluster(c));
            // After unregistering, a further change, a forced pass and a half-second wait must add
            // no cells.
            int heard = user.Cells.Count;
            f.Core.UpdateData("LUMI", "last", "", "31.6");
            f.Core.ForceClustersUpdatesNow(true);
            System.Threading.Thread.Sleep(500);
            Assert.Equal(heard, user.Cells.Count);
        }

        [Fact]
        public void OneShotReadsGiveTheWholeTable()
        {
            // Row 0 holds the field captions. TEVA is row 1, the bank header row 2, LUMI row 3,
            // POLI row 4 and the bank footer row 5, so RowsCount is 5.
            string q = "TEVA,bank;last,name";
            CellArrayResponse all = f.Core.GetClusterValues(q);
            Assert.Equal(5, all.RowsCount);
            Assert.Equal(5, f.Core.GetClusterRowsCount(q));
            Assert.Contains(all.Cells, x => x.Row == 5 && x.Column == 0 && x.Value == "^footer^bank");

            // Reading two rows at a time must give the same cells as one whole read. Both sides
            // are sorted first, so the chunks may arrive in any order.
            CellArrayResponse chunks = f.Core.GetClusterValuesInChunks(q, 2);
            Assert.Equal("", chunks.Error);
            Assert.Equal(5, chunks.RowsCount);
            Assert.Equal(all.Cells.Select(x => (x.Row, x.Column, x.Value)).OrderBy(x => x), chunks.Cells.Select(x => (x.Row, x.Column, x.Value)).OrderBy(x => x));

            ClientCluster c = f.Core.CreateCluster(q, new ClusterUser());
            c.Enabled = true;
            f.Core.RegisterCluster(c);
            Assert.True(CoreFixture.WaitFor(() => f.Core.IsClusterFilterDone(c.ClusterId)));
            // The list also names c0, but POLI is found in the registered cluster at row 4; an
            // item that is in no cluster gives row -1.
            ClusterSearchResponse found = f.Core.FindItemInClusters(new List<string> { "c0", c.ClusterId }, "POLI");
            Assert.Equal((c.ClusterId, 4), (found.ClusterId, found.Row));
            Assert.Equal(-1, f.Core.FindItemInClusters(new List<string> { c.ClusterId }, "AAPL").Row);
            f.Core.UnRegisterCluster(c);
        }
    }

    public class ClusterUpdateRulesTests
    {
        /// <summary>
        /// Builds a response with the given row count and cells given as (row, column, value).
        /// </summary>
        static CellArrayResponse Response(int rows, params (int, int, string)[] cells)
        {
            return new CellArrayResponse { Error = "", RowsCount = rows, Cells = cells.Select(x => new RTCell { Row = x.Item1, Column = x.Item2, Value = x.Item3 }).ToArray() };
        }

        /// <summary>
        /// Headers and footers are rows of their own, left out of the items; PrevValue is the value
        /// before; rows past RowsCount are dropped, and a change of rows tells the owner.
        /// </summary>
        [Fact]
        public void OnUpdateKeepsRowsValuesAndItems()
        {
            ClusterUser owner = new ClusterUser();
            // This cluster is built without the Core, so only the OnUpdate calls below drive it.
            ClientCluster c = new ClientCluster("x", null, owner);
            c.Query = "TEVA,bank;last";
            // Row 0 carries field captions, so cell (1,1) is reported with field last. The
            // ^header^ and ^footer^ rows become header items that GetItems leaves out.
            c.OnUpdate(Response(4, (0, 1, "last"), (1, 0, "TEVA"), (1, 1, "10"), (2, 0, "^header^bank"), (3, 0, "LUMI"), (3, 1, "5"), (4, 0, "^footer^bank")));
            Assert.IsType<ItemHeader>(c.IndexToItem(2));
            Assert.Equal("bank", c.IndexToItem(4).Symbol);
            Assert.Equal(new[] { "TEVA", "LUMI" }, c.GetItems().Select(i => i.Symbol));
            Assert.Equal(1, owner.ItemsChanged);
            Assert.Equal("last", owner.Cells.Single(x => x.RowIndex == 1 && x.ColumnIndex == 1).Field.Symbol);

            // A change of value alone keeps the same items, so ItemsChanged stays at 1.
            c.OnUpdate(Response(4, (1, 1, "11")));
            Assert.Equal("10", owner.Cells.Last().PrevValue);
            Assert.Equal("TEVA", owner.Cells.Last().Item.Symbol);
            Assert.Equal(1, owner.ItemsChanged);

            // With RowsCount 2, row 1 now holds POLI, so its cell has no PrevValue. Row 3 lies
            // past the count and is gone, and the owner hears a second items change.
            c.OnUpdate(Response(2, (1, 0, "POLI"), (1, 1, "7")));
            Assert.Null(owner.Cells.Last().PrevValue);
            Assert.Null(c.IndexToItem(3));
            Assert.Equal(new[] { "POLI" }, c.GetItems().Select(i => i.Symbol));
            Assert.Equal(2, owner.ItemsChanged);

            // an error that comes after Destroy has no owner to tell
            c.Destroy();
            c.OnError("!error!EXC!Exception from Core");
        }
    }
}
