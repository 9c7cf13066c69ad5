/*
 * Tests how trade lists reach trade users. Through the Core fixture, GetTradesEx and
 * MultiGetTradesEx are checked for their count offset and for when they choose a total refresh.
 * Two trade clients registered on one item then share one feeder, and only the active one receives
 * updates after ForceTradeUpdatesNow. The second class drives a LanralinItemTradesClient directly
 * through OnDataUpdate, with no fixture, to check which client hears which slice of the shared
 * list. TradeUser records every callback as a (count, total flag, last price) tuple, so assertions
 * can compare whole histories.
 */
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    /// <summary>
    /// Keeps one tuple per delivery. The last price is 0 for an empty update, so a call carrying
    /// nothing still leaves a record.
    /// </summary>
    public class TradeUser : ILanralinTradeUser
    {
        public readonly List<(int Count, bool Total, double LastPrice)> Heard = new List<(int, bool, double)>();

        public void OnDataUpdate(TradeInfoExList updates, bool totalRefresh)
        {
            // Serialises callbacks that may arrive from more than one client or thread.
            lock (Heard)
                Heard.Add((updates.Count, totalRefresh, updates.Count == 0 ? 0 : updates.Last().Price));
        }
    }

    [Collection("Core")]
    public class TradeTests
    {
        readonly CoreFixture f;

        public TradeTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void TradeClientsHearNewTradesOnly()
        {
            LanralinTradeExResponse all = f.Core.GetTradesEx("TEVA", 0);
            Assert.True(all.Values.Count >= 3);
            // Asking from 1 returns one trade fewer than asking from 0, so the second argument
            // skips that many trades: 5 trades give 4.
            Assert.Equal(all.Values.Count - 1, f.Core.GetTradesEx("TEVA", 1).Values.Count);
            Assert.Equal(all.Values.Count, all.TotalTradeInfo.Count);
            // LastCount 2 with the second trade's time fits the shared list, so no total refresh
            // is needed. The same count with the first trade's time no longer fits, and that
            // forces one.
            var req = new LanralinTradeRequest { Symbol = "TEVA", LastCount = 2, LastTime = all.Values[1].Time };
            Assert.False(f.Core.MultiGetTradesEx(new MultiLanralinTradeRequest(new List<LanralinTradeRequest> { req })).Responses[0].TotalRefresh);
            req.LastTime = all.Values[0].Time;
            Assert.True(f.Core.MultiGetTradesEx(new MultiLanralinTradeRequest(new List<LanralinTradeRequest> { req })).Responses[0].TotalRefresh);

            TradeUser a = new TradeUser(), b = new TradeUser();
            LanralinTradeClient ca = new LanralinTradeClient(new Item("TEVA"), a), cb = new LanralinTradeClient(new Item("TEVA"), b);
            f.Core.RegisterLanralinTradeClient(ca);
            f.Core.RegisterLanralinTradeClient(cb);
            // Both clients of the same item are served by a single feeder.
            Assert.Same(ca.TradesFeeder, cb.TradesFeeder);
            // Only ca is made active, so b must hear nothing for the rest of the test.
            ca.Active = true;
            f.Core.ForceTradeUpdatesNow();
            Assert.True(CoreFixture.WaitFor(() => a.Heard.Count > 0));
            // The first delivery holds at least every trade fetched earlier, since more may have
            // arrived in the meantime.
            int count = a.Heard[0].Count;
            Assert.True(count >= all.Values.Count);

            // Setting the last price adds one trade. The active client gets it as a one-trade tail
            // with no total refresh, and ca.Values grows by one.
            f.Core.UpdateData("TEVA", "last", "", "124.5");
            f.Core.ForceTradeUpdatesNow();
            Assert.True(CoreFixture.WaitFor(() => a.Heard.Any(h => h.LastPrice == 124.5)));
            Assert.Equal((1, false, 124.5), a.Heard.Last());
            Assert.Empty(b.Heard);
            Assert.Equal(count + 1, ca.Values.Count);

            // Once both clients are unregistered, ca's feeder reference is cleared.
            f.Core.UnRegisterLanralinTradeClient(ca);
            f.Core.UnRegisterLanralinTradeClient(cb);
            Assert.Null(ca.TradesFeeder);
        }
    }

    public class TradesFanOutRulesTests
    {
        /// <summary>
        /// Builds count trades one minute apart whose price equals their index, so the last price
        /// shows which slice arrived: Trades(3, 2) gives prices 3 and 4.
        /// </summary>
        static TradeInfoExList Trades(int from, int count)
        {
            TradeInfoExList l = new TradeInfoExList();
            l.AddRange(Enumerable.Range(from, count).Select(i => new TradeInfoEx { Time = new System.DateTime(2026, 12, 1).AddMinutes(i), Price = i }));
            return l;
        }

        /// <summary>
        /// Only active clients hear; each hears the tail it has not seen, or the whole list where its
        /// count or last time no longer fits the shared list.
        /// </summary>
        [Fact]
        public void ItemTradesFanOutToActiveClients()
        {
            LanralinItemTradesClient item = new LanralinItemTradesClient(new Item("TEVA"));
            TradeUser a = new TradeUser(), b = new TradeUser();
            LanralinTradeClient ca = new LanralinTradeClient(new Item("TEVA"), a), cb = new LanralinTradeClient(new Item("TEVA"), b);
            item.RegisterLanralinTradeClient(ca);
            item.RegisterLanralinTradeClient(cb);
            ca.Active = true;
            // Actives counts only active clients, even though both are registered.
            Assert.Equal(1, item.Actives);

            item.OnDataUpdate(Trades(0, 3), false, null);
            item.OnDataUpdate(Trades(3, 2), false, null);
            // a hears only the new trades each time: 3, then 2.
            Assert.Equal(new[] { (3, false, 2.0), (2, false, 4.0) }, a.Heard);
            Assert.Empty(b.Heard);

            cb.Active = true;
            // An empty update still gives the newly active cb the whole five-trade list it has not
            // seen, with no total refresh.
            item.OnDataUpdate(new TradeInfoExList(), false, null);
            Assert.Equal((5, false, 4.0), b.Heard.Single());

            // A total refresh replaces the shared list, so both clients get the two new trades
            // flagged as total, and ca.Values holds only those two.
            item.OnDataUpdate(Trades(10, 2), true, null);
            Assert.Equal((2, true, 11.0), a.Heard.Last());
            Assert.Equal((2, true, 11.0), b.Heard.Last());
            Assert.Equal(2, ca.Values.Count);

            // Removing the active ca leaves cb, so one active client and one reference remain.
            item.UnRegisterLanralinTradeClient(ca);
            Assert.Equal(1, item.Actives);
            Assert.Equal(1, item.Refs);
        }
    }
}
