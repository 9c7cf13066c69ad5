/*
 * Caches one item's trade list and passes it on to the LanralinTradeClient instances registered
 * with it, while counting how many of them are active. OnDataUpdate merges a batch into m_Values,
 * records its length and last trade time, and then gives each active client either the tail it
 * lacks or the full list. GetRequest reports that count and time so the next poll can ask only for
 * what is new.
 */
using Lanralin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.CoreClient
{
    public class LanralinItemTradesClient : ILanralinItemTradesClient
    {
        private static int m_CoreUpdateInterval = 500;
        public static int CoreUpdateInterval {
            get => m_CoreUpdateInterval;
            set => m_CoreUpdateInterval = Math.Max(100, value);
        }
        private TradeInfoExList m_Values = new TradeInfoExList();
        /// <summary>
        /// Maps each client to itself and serves as a set. The same dictionary is the lock for the
        /// registry and for Actives.
        /// </summary>
        private Dictionary<LanralinTradeClient, LanralinTradeClient> m_TradeClients = new Dictionary<LanralinTradeClient, LanralinTradeClient>();

        public Item Item { get; private set; }

        public DateTime LastUpdateTime { get; set; }

        public int LastUpdatesCount { get; private set; }

        public DateTime LastTradeTime { get; private set; }

        public TradeInfoEx TotalTrade { get; private set; }

        public int Actives { get; private set; }

        public int Refs {
            get {
                int ret = 0;
                lock (m_TradeClients)
                    ret = m_TradeClients.Count;
                return ret;
            }
        }

        public LanralinItemTradesClient(Item item) {
            Item = item;
            Actives = 0;
        }

        public void RegisterLanralinTradeClient(LanralinTradeClient client) {
            lock (m_TradeClients) {
                if (!m_TradeClients.ContainsKey(client)) {
                    // Setting this feeder on the client makes later Active changes come back
                    // through OnClientActiveChanged.
                    client.TradesFeeder = this;
                    m_TradeClients.Add(client, client);
                }
                if (client.Active) Actives++;
            }
        }

        public void UnRegisterLanralinTradeClient(LanralinTradeClient client) {
            lock (m_TradeClients) {
                if (!m_TradeClients.ContainsKey(client))
                    return;

                m_TradeClients.Remove(client);
                client.TradesFeeder = null;
                if (client.Active) {
                    Actives--;
                    // The active count is clamped so it cannot go below zero.
                    if (Actives < 0) Actives = 0;
                }
            }
        }

        public void OnClientActiveChanged(LanralinTradeClient client) {
            lock (m_TradeClients) {
                if (!m_TradeClients.ContainsKey(client)) {
                    return;
                }
                if (client.Active) Actives++;
                else Actives--;
            }
        }

        public void OnDataUpdate(TradeInfoExList updates, bool totalRefresh, TradeInfoEx totalInfo) {
            TotalTrade = totalInfo;

            // A total refresh replaces the cache. An incremental batch appends to it, and an empty
            // one leaves it unchanged.
            if (totalRefresh)
            {
                m_Values.Clear();
                m_Values.AddRange(updates.ToArray());
            }
            else if (updates.Count > 0)
            {
                m_Values.AddRange(updates.ToArray());
            }
            
            // This is the length of the whole cache, not of the last batch.
            LastUpdatesCount = m_Values.Count;
            if (LastUpdatesCount > 0)
                LastTradeTime = m_Values[LastUpdatesCount - 1].Time;
            else
                LastTradeTime = DateTime.MinValue;

            LanralinTradeClient[] clients = null;
            lock (m_TradeClients) {
                // With no clients, or none active, the batch is only cached.
                if (m_TradeClients.Count == 0 || Actives == 0) return;
                // The clients are snapshotted so their callbacks run outside the lock.
                clients = m_TradeClients.Values.ToArray();
            }

            for (int i = 0; i < clients.Length; i++)
                OnItemDataUpdate(clients[i], totalRefresh, TotalTrade);
        }

        private void OnItemDataUpdate(LanralinTradeClient client, bool totalRefresh, TradeInfoEx totalInfo) {
            if (!client.Active) return;

            var updates = new TradeInfoExList();
            // A full resend happens on a refresh, when the cache is shorter than what the client
            // holds, or when the cache entry at the client's last index has a different time. For
            // example, if the client holds 10 trades and m_Values[9].Time differs from its
            // LastTradeTime, it gets everything. The count check keeps that index in range.
            if (totalRefresh || m_Values.Count < client.LastUpdatesCount || (m_Values.Count > 0 && client.LastUpdatesCount > 0 && m_Values.Count >= client.LastUpdatesCount && client.LastTradeTime != m_Values[client.LastUpdatesCount - 1].Time))
            {
                totalRefresh = true;
                updates.AddRange(m_Values.ToArray());
            }
            else if (m_Values.Count > client.LastUpdatesCount)
            {
                // Only the missing tail is sent. With 15 cached and 10 held, that is entries
                // 10..14.
                updates.AddRange(m_Values.GetRange(client.LastUpdatesCount, m_Values.Count - client.LastUpdatesCount).ToArray());
            }
            // This is called even with an empty list. A client treats an empty non-refresh batch
            // as a no-op.
            client.OnDataUpdate(updates, totalRefresh, totalInfo);
        }


        public LanralinTradeRequest GetRequest() {
            LanralinTradeRequest ret = new LanralinTradeRequest();
            ret.Symbol = "";
            if (Item != null) ret.Symbol = Item.Symbol;
            ret.LastCount = LastUpdatesCount;
            ret.LastTime = LastTradeTime;
            return ret;
        }
    }
}
