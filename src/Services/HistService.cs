/*
 * Provides WCF client proxies for the day-data and history services. Each method passes its
 * arguments unchanged to Channel, the proxy that ClientBase builds from the binding and endpoint
 * given to the constructor. There are no retries, caching or exception handling here, so service
 * faults and communication exceptions reach the caller.
 */
using System;
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{ 
    /// <summary>
    /// Internal proxy for ILanralinDayService. The constructor only hands the binding and address
    /// to ClientBase.
    /// </summary>
    internal class LanralinDayService : ClientBase<ILanralinDayService>, ILanralinDayService
    {
        public LanralinDayService(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        #region ILanralinDayService Members

        /// <summary>
        /// As in the other methods, sid goes first, unchanged, ahead of the call's own arguments.
        /// </summary>
        public Lanralin.Core.LanralinDayResponse Query(string sid, string query, string symbol)
        {
            return Channel.Query(sid, query, symbol);
        }

        public Lanralin.Core.LanralinDayResponse Hodek(string sid, string symbol)
        {
            return Channel.Hodek(sid, symbol);
        }

        public Lanralin.Core.LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query)
        {
            return Channel.QueryFieldsInfo(sid, query);
        }

        public Lanralin.Core.LanralinDayScalarResponse ExecuteScalar(string sid, string query)
        {
            return Channel.ExecuteScalar(sid, query);
        }

        public DateTime GetUpdateTime(string sid)
        {
            return Channel.GetUpdateTime(sid);
        }

        #endregion
    }

    /// <summary>
    /// Public proxy for ILanralinHistService, whose methods share one argument shape: sid, security
    /// code, kind, cycle, trade stage and a date range.
    /// </summary>
    public class LanralinHistService : ClientBase<ILanralinHistService>, ILanralinHistService
    {
        public LanralinHistService(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        #region ILanralinHistService Members

        /// <summary>
        /// Kind, cycle and trade stage travel as strings here. Any mapping from typed values is
        /// done by the caller.
        /// </summary>
        public HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Channel.GetHistData(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
        }
        public HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Channel.GetHistDataTimeout(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
        }
        /// <summary>
        /// The X variants take the same arguments but return the HistDataResponseX types.
        /// </summary>
        public HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Channel.GetHistDataX(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
        }
        public HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Channel.GetHistDataTimeoutX(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
        }
        public string GetKnownRate(string sid, string seccode, DateTime date)
        {
            return Channel.GetKnownRate(sid, seccode, date);
        }

        /// <summary>
        /// Sends several requests in a single call through one MultiHistDataRequest.
        /// </summary>
        public MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests)
        {
            return Channel.MultiGetHistData(sid, requests);
        }

        public MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests)
        {
            return Channel.MultiGetHistDataX(sid, requests);
        }

        /// <summary>
        /// Uses the same argument shape as GetHistData but returns aggregated trades.
        /// </summary>
        public AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        {
            return Channel.GetAggTrades(sid, seccode, datakind, cycle, tradestage, startdt, enddt);
        }

        public MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests)
        {
            return Channel.MultiGetAggTrades(sid, requests);
        }

        public string[] GetLanralinHistHelp(string sid)
        {
            return Channel.GetLanralinHistHelp(sid);
        }
        #endregion
    }
}
