// STAND-IN: the Core's history and trades (see Program.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;
using Lanralin.Misc;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        const string NoData = "!error!rng!No Data In Range";

        readonly Dictionary<string, ChartPointInfoList> m_Hist = new Dictionary<string, ChartPointInfoList>(NoCase);
        readonly Dictionary<string, TradeInfoExList> m_Trades = new Dictionary<string, TradeInfoExList>(NoCase);

        static string HistKey(string item, string kind, string cycle)
        {
            return item + "\n" + kind + "\n" + cycle;
        }

        static double Number(XElement e, string name)
        {
            double d;
            return double.TryParse(Attr(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        static DateTime Time(XElement e, string name)
        {
            DateTime t;
            return DateTimeParser.TryParseExact(Attr(e, name), out t) ? t : DateTime.ParseExact(Attr(e, name), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hist elements hold an item's chart points (P) of a data kind and cycle; Trade elements an
        /// item's trades.
        /// </summary>
        void LoadHist()
        {
            foreach (XElement h in m_Data.Elements("Hist"))
            {
                ChartPointInfoList list = new ChartPointInfoList();
                list.AddRange(h.Elements("P").Select(p => new ChartPointInfo(Time(p, "T"), Number(p, "O"), Number(p, "H"), Number(p, "L"), Number(p, "C"), Number(p, "V"))));
                m_Hist[HistKey(Attr(h, "Item"), Attr(h, "Kind"), Attr(h, "Cycle"))] = list;
            }
            foreach (XElement t in m_Data.Elements("Trade"))
            {
                if (!m_Trades.ContainsKey(Attr(t, "Item")))
                    m_Trades[Attr(t, "Item")] = new TradeInfoExList();
                m_Trades[Attr(t, "Item")].Add(new TradeInfoEx { Time = Time(t, "Time"), Price = Number(t, "Price"), Volume = Number(t, "Volume"), Count = 1 });
            }
        }

        /// <summary>
        /// A new price moves the newest point of each of the item's charts and makes a trade.
        /// </summary>
        void OnPrice(string item, string value)
        {
            double price;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                return;
            lock (m_Hist)
            {
                foreach (KeyValuePair<string, ChartPointInfoList> h in m_Hist.Where(h => h.Key.StartsWith(item + "\n", StringComparison.OrdinalIgnoreCase) && h.Value.Count > 0))
                {
                    ChartPointInfo p = h.Value[h.Value.Count - 1];
                    h.Value[h.Value.Count - 1] = new ChartPointInfo(p.Time, p.Open, Math.Max(p.High, price), Math.Min(p.Low, price), price, p.Volume + 1);
                }
                if (!m_Trades.ContainsKey(item))
                    m_Trades[item] = new TradeInfoExList();
                m_Trades[item].Add(new TradeInfoEx { Time = DateTime.Now, Price = price, Volume = 1, Count = 1 });
            }
        }

        HistDataResponse Hist(string sid, HistDataRequest r)
        {
            HistDataResponse ret = new HistDataResponse { ID = r.ID, DataKind = r.DataKind, Error = SidError(sid) ?? "", Values = new ChartPointInfoList() };
            ChartPointInfoList list;
            lock (m_Hist)
            {
                if (ret.Error != "")
                    return ret;
                if (!m_Hist.TryGetValue(HistKey(r.Seccode, r.DataKind, r.Cycle), out list))
                {
                    ret.Error = CoreResult.NotInCache.ToString();
                    return ret;
                }
                ret.Values.AddRange(list.Where(p => p.Time >= r.StartDt && p.Time <= r.EndDt));
            }
            if (ret.Values.Count == 0)
                ret.Error = NoData;
            return ret;
        }

        static HistDataRequest Request(string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return new HistDataRequest { ID = "", Seccode = seccode, DataKind = datakind, Cycle = cycle, TradeStage = tradestage, StartDt = startdt, EndDt = enddt };
        }

        public HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Hist(sid, Request(seccode, datakind, cycle, tradestage, startdt, enddt));
        }

        public HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Hist(sid, Request(seccode, datakind, cycle, tradestage, startdt, enddt));
        }

        public MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests)
        {
            return new MultiHistDataResponse { Error = SidError(sid) ?? "", Responses = All(requests.Requests).Select(r => Hist(sid, r)).ToArray() };
        }

        /// <summary>
        /// Per chart point in the range, the totals of the item's trades from its time to the next
        /// point's.
        /// </summary>
        public MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests)
        {
            List<AggTradesResponse> ret = new List<AggTradesResponse>();
            foreach (HistDataRequest r in All(requests.Requests))
            {
                HistDataResponse h = Hist(sid, r);
                AggTradesResponse a = new AggTradesResponse { ID = r.ID, Error = h.Error, Values = new TradeInfoExList() };
                lock (m_Hist)
                {
                    TradeInfoExList trades;
                    ChartPointInfoList all;
                    m_Trades.TryGetValue(r.Seccode, out trades);
                    m_Hist.TryGetValue(HistKey(r.Seccode, r.DataKind, r.Cycle), out all);
                    foreach (ChartPointInfo p in h.Values)
                    {
                        ChartPointInfo next = all.FirstOrDefault(x => x.Time > p.Time);
                        DateTime end = next == null ? DateTime.MaxValue : next.Time;
                        TradeInfoEx[] inPoint = (trades ?? new TradeInfoExList()).Where(t => t.Time >= p.Time && t.Time < end).ToArray();
                        a.Values.Add(new TradeInfoEx
                        {
                            Time = p.Time, Count = inPoint.Length, Volume = inPoint.Sum(t => t.Volume),
                            Price = inPoint.Length == 0 ? 0 : inPoint.Last().Price
                        });
                    }
                }
                ret.Add(a);
            }
            return new MultiAggTradesResponse { Error = SidError(sid) ?? "", Responses = ret.ToArray() };
        }

        /// <summary>
        /// The close of the item's last daily rate point on or before the date.
        /// </summary>
        public string GetKnownRate(string sid, string seccode, DateTime date)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            lock (m_Hist)
            {
                ChartPointInfoList list;
                if (!m_Hist.TryGetValue(HistKey(seccode, HistSqlDataKind.Rate.ToString(), "day"), out list))
                    return CoreResult.NotInCache.ToString();
                ChartPointInfo p = list.LastOrDefault(x => x.Time <= date);
                return p == null ? NoData : p.Close.ToString(CultureInfo.InvariantCulture);
            }
        }

        LanralinTradeExResponse Trades(string sid, LanralinTradeRequest r)
        {
            LanralinTradeExResponse ret = new LanralinTradeExResponse { Symbol = r.Symbol, Error = SidError(sid) ?? "", Values = new TradeInfoExList() };
            if (ret.Error == "" && !m_Items.ContainsKey(r.Symbol ?? ""))
                ret.Error = "!error!ITM!Unknown item " + r.Symbol;
            if (ret.Error != "")
                return ret;
            lock (m_Hist)
            {
                TradeInfoExList trades;
                if (!m_Trades.TryGetValue(r.Symbol, out trades))
                    trades = new TradeInfoExList();
                ret.TotalRefresh = r.LastCount > trades.Count || (r.LastCount > 0 && trades[r.LastCount - 1].Time != r.LastTime);
                ret.Values.AddRange(trades.Skip(ret.TotalRefresh ? 0 : r.LastCount));
                ret.TotalTradeInfo = new TradeInfoEx
                {
                    Count = trades.Count, Volume = trades.Sum(t => t.Volume),
                    Price = trades.Count == 0 ? 0 : trades.Last().Price, Time = trades.Count == 0 ? DateTime.MinValue : trades.Last().Time
                };
            }
            return ret;
        }

        /// <summary>
        /// The item's trades after the count asked, or all of them (a total refresh) where the count
        /// or the last time asked do not match the Core's.
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount)
        {
            LanralinTradeExResponse ret = Trades(sid, new LanralinTradeRequest { Symbol = seccode, LastCount = 0 });
            if (lastcount <= ret.Values.Count)
                ret.Values.RemoveRange(0, lastcount);
            else
                ret.TotalRefresh = true;
            return ret;
        }

        public MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests)
        {
            return new MultiLanralinTradeExResponse { Error = SidError(sid) ?? "", Responses = All(requests.Requests).Select(r => Trades(sid, r)).ToArray() };
        }
    }
}
