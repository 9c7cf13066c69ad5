// STAND-IN: the calls of the Core's contracts that the library never makes (see Program.cs).
using System;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        /// <summary>
        /// Every call in this file throws NotSupportedException in this stub instead of answering
        /// as the Core does, so a client that makes one of these calls gets a fault rather than
        /// data.
        /// </summary>
        public string[] GetHelp() { throw new NotSupportedException(); }
        public HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotSupportedException(); }
        public HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotSupportedException(); }
        public MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests) { throw new NotSupportedException(); }
        public AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotSupportedException(); }
        public string[] GetLanralinHistHelp(string sid) { throw new NotSupportedException(); }
        public LanralinTradeResponse GetTrades(string sid, string seccode, int lastcount) { throw new NotSupportedException(); }
        public MultiLanralinTradeResponse MultiGetTrades(string sid, MultiLanralinTradeRequest requests) { throw new NotSupportedException(); }
        public JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top) { throw new NotSupportedException(); }
        public JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx) { throw new NotSupportedException(); }
    }
}
