/*
 * WCF proxy for ILanralinTradeService. The GetTrades and MultiGetTrades calls, plain and Ex,
 * forward their arguments unchanged to Channel, and any failure reaches the caller.
 */
using System;
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    public class LanralinTradeService : ClientBase<ILanralinTradeService>, ILanralinTradeService
    {
        public LanralinTradeService(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        #region ILanralinTradeService Members

        /// <summary>
        /// lastcount is passed through as given. The same class adds no windowing of its own.
        /// </summary>
        public LanralinTradeResponse GetTrades(string sid, string seccode, int lastcount)
        {
            return Channel.GetTrades(sid, seccode, lastcount);
        }

        /// <summary>
        /// Several requests are batched into one MultiLanralinTradeRequest.
        /// </summary>
        public MultiLanralinTradeResponse MultiGetTrades(string sid, MultiLanralinTradeRequest requests)
        {
            return Channel.MultiGetTrades(sid, requests);
        }

        public JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top)
        {
            throw new NotImplementedException();
        }

        public JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx)
        {
            throw new NotImplementedException();
        }

        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount)
        {
            // Same arguments as GetTrades, returning the Ex response type.
            return Channel.GetTradesEx(sid, seccode, lastcount);
        }

        public MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests)
        {
            return Channel.MultiGetTradesEx(sid, requests);
        }
        #endregion
    }
}
