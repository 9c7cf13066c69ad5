/*
 * Tests history data three ways: one-shot and batched reads from the fixture's Core, live
 * LanralinHistUser objects that hear new points and time-outs through an Updatee, and, without a
 * server, how OnDataUpdate merges batches by time. Updatee records each update's isStart flag
 * under a lock, because live updates come from another thread. It only counts time-outs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class Updatee : ILanralinHistUpdatee
    {
        public readonly List<bool> Updates = new List<bool>();
        /// <summary>
        /// This counter is raised without a lock; the tests only check that it rose above zero.
        /// </summary>
        public int TimeOuts;

        public void OnDataUpdate(ILanralinHistUser user, bool isStart) { lock (Updates) Updates.Add(isStart); }
        public void OnDataTimeOut(ILanralinHistUser user) { TimeOuts++; }
    }

    [Collection("Core")]
    public class HistTests
    {
        readonly CoreFixture f;
        /// <summary>
        /// Dec9 and Dec10 bound a range that holds two daily TEVA points.
        /// </summary>
        static readonly DateTime Dec9 = new DateTime(2026, 12, 9), Dec10 = new DateTime(2026, 12, 10);

        public HistTests(CoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void HistoryReadsGiveThePointsInRange()
        {
            HistDataResponse r = f.Core.GetHistData("TEVA", "Rate", "day", "All", Dec9, Dec10);
            Assert.Equal(("", "Rate"), (r.Error, r.DataKind));
            Assert.Equal(new[] { 118.2, 119.4 }, r.Values.Select(p => p.Close));
            Assert.Equal(2, f.Core.GetHistDataTimeout("TEVA", "Rate", "day", "All", Dec9, Dec10).Values.Count);
            // A range one year earlier holds no points, and POLI has no history in the cache. Each
            // case gives its own error string.
            Assert.Equal("!error!rng!No Data In Range", f.Core.GetHistData("TEVA", "Rate", "day", "All", Dec10.AddYears(-1), Dec9.AddYears(-1)).Error);
            Assert.Equal("!error!NIC!Not In Cache", f.Core.GetHistData("POLI", "Rate", "day", "All", Dec9, Dec10).Error);

            var reqs = new List<HistDataRequest>
            {
                new HistDataRequest { ID = "a", Seccode = "TEVA", DataKind = "Rate", Cycle = "day", TradeStage = "All", StartDt = Dec9, EndDt = Dec10 },
                new HistDataRequest { ID = "b", Seccode = "LUMI", DataKind = "Rate", Cycle = "day", TradeStage = "All", StartDt = Dec10, EndDt = Dec10 }
            };
            // Responses come back with their IDs in request order: two points for TEVA over two
            // days and one for LUMI over a single day.
            MultiHistDataResponse multi = f.Core.MultiGetHistData(new MultiHistDataRequest(reqs));
            Assert.Equal(new[] { ("a", 2), ("b", 1) }, multi.Responses.Select(x => (x.ID, x.Values.Count)));
            AggTradesResponse agg = f.Core.MultiGetAggTrades(new MultiHistDataRequest(reqs)).Responses[0];
            // The first response, for TEVA, gives a count and volume per point: (0, 0) and then
            // (1, 200).
            Assert.Equal(new[] { (0, 0.0), (1, 200.0) }, agg.Values.Select(x => (x.Count, x.Volume)));
            // At noon on Dec10 the known rate is that day's close, 119.4.
            Assert.Equal("119.4", f.Core.GetKnownRate("TEVA", Dec10.AddHours(12)));

            ILanralinHistUser user = f.Core.CreateLanralinHistUser(new Item("TEVA"), HistSqlDataKind.Rate, "day", TradeStage.All, Dec9, Dec10);
            Assert.Equal(2, f.Core.GetHistUserUpdates(user).Values.Count);
        }

        [Fact]
        public void LiveHistoryUsersHearMergedPointsAndTimeOuts()
        {
            Updatee updatee = new Updatee();
            // Both ranges run from MinValue to MaxValue, so every point is asked for. POLI has no
            // history, and the test waits on it for a time-out.
            var user = (LanralinHistUser)f.Core.CreateLanralinHistUser(new Item("TEVA"), HistSqlDataKind.Rate, "day", TradeStage.All, DateTime.MinValue, DateTime.MaxValue);
            var none = (LanralinHistUser)f.Core.CreateLanralinHistUser(new Item("POLI"), HistSqlDataKind.Rate, "day", TradeStage.All, DateTime.MinValue, DateTime.MaxValue);
            // The listener and Active are set before registering, so the very first pass reaches
            // the updatee.
            user.m_Listener = none.m_Listener = updatee;
            user.Active = none.Active = true;
            f.Core.RegisterLanralinHistUser(user);
            f.Core.RegisterLanralinHistUser(none);
            f.Core.ForceHistUpdatesNow();
            Assert.True(CoreFixture.WaitFor(() => updatee.Updates.Count > 0));
            // The first update is a start update carrying the whole list. A later price change
            // arrives as an update that is not a start.
            Assert.True(updatee.Updates[0]);
            int points = user.List.Count;
            Assert.True(points >= 3);

            f.Core.UpdateData("TEVA", "last", "", "123.4");
            Assert.True(CoreFixture.WaitFor(() => updatee.Updates.Contains(false)));
            // The new last price replaces the day's final point rather than adding one, so the
            // count is unchanged and the last Close becomes 123.4.
            Assert.Equal((points, 123.4), (user.List.Count, user.List.Last().Close));
            Assert.True(CoreFixture.WaitFor(() => updatee.TimeOuts > 0));

            f.Core.UnRegisterLanralinHistUser(user);
            f.Core.UnRegisterLanralinHistUser(none);
        }
    }

    public class HistMergeRulesTests
    {
        /// <summary>
        /// Builds a point on the given day with all four prices equal to close and a final argument
        /// of 1.
        /// </summary>
        static ChartPointInfo P(int day, double close)
        {
            return new ChartPointInfo(new DateTime(2026, 12, day), close, close, close, close, 1);
        }

        static ChartPointInfoList L(params ChartPointInfo[] points)
        {
            ChartPointInfoList l = new ChartPointInfoList();
            l.AddRange(points);
            return l;
        }

        /// <summary>
        /// The first batch is the whole list; one point replaces the last unless equal; a later batch
        /// is appended; an overlapping one replaces from its first time; one that can't be joined, or
        /// an Upload batch ending at 1970, asks for the whole list again.
        /// </summary>
        [Fact]
        public void OnDataUpdateMergesByTime()
        {
            Updatee listener = new Updatee();
            LanralinHistUser u = new LanralinHistUser(new Item("TEVA")) { m_Listener = listener, StartDate = DateTime.MinValue };
            // The first batch is a start update, and StartDate moves to the time of its last
            // point, the second day.
            u.OnDataUpdate(L(P(1, 10), P(2, 11)));
            Assert.Equal(new[] { true }, listener.Updates);
            Assert.Equal(new DateTime(2026, 12, 2), u.StartDate);

            // A single point equal to the last one is ignored and causes no update. A point that
            // differs replaces the last one, so 11 becomes 12.
            u.OnDataUpdate(L(P(2, 11)));
            Assert.Single(listener.Updates);
            u.OnDataUpdate(L(P(2, 12)));
            Assert.Equal(new[] { 10.0, 12.0 }, u.List.Select(p => p.Close));

            // Days 3 and 4 are appended. The next batch begins at day 3, so it replaces from
            // there, giving 10, 12, 20, 21, 22. Each of these batches counts as a non-start
            // update.
            u.OnDataUpdate(L(P(3, 13), P(4, 14)));
            u.OnDataUpdate(L(P(3, 20), P(4, 21), P(5, 22)));
            Assert.Equal(new[] { 10.0, 12.0, 20.0, 21.0, 22.0 }, u.List.Select(p => p.Close));
            Assert.Equal(new[] { true, false, false, false }, listener.Updates);

            // A point at noon of day 3 matches no existing time, so the batch can't be joined.
            // StartDate goes back to MinValue to ask for everything again, and the list keeps its
            // five points.
            u.OnDataUpdate(L(new ChartPointInfo(new DateTime(2026, 12, 3, 12, 0, 0), 1, 1, 1, 1, 1), P(6, 2)));
            Assert.Equal(DateTime.MinValue, u.StartDate);
            Assert.Equal(5, u.List.Count);

            // With StartDate reset, this batch is taken as the whole list of two points. The
            // Upload batch that ends at Date1970 then resets StartDate again and leaves those two
            // points in place.
            u.OnDataUpdate(L(P(1, 5), P(2, 6)));
            u.DataKind = HistSqlDataKind.Upload;
            u.OnDataUpdate(L(P(3, 1), new ChartPointInfo(LanralinHistUser.Date1970, 0, 0, 0, 0, 0)));
            Assert.Equal(DateTime.MinValue, u.StartDate);
            Assert.Equal(2, u.List.Count);
        }
    }
}
