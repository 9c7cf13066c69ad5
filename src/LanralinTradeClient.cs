/*
 * Holds one consumer's copy of an item's trades. It is fed by an ILanralinItemTradesClient and
 * hands each batch on to its owner. Active changes are reported to the feeder so that the feeder's
 * active count stays right, and Values returns a clone taken under the lock.
 */
using Lanralin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.CoreClient
{
    public class LanralinTradeClient
    {       
        private ILanralinTradeUser m_Owner;
        
        private bool m_Active = false;
        public bool Active {
            get => m_Active;
            set {
                // Ignoring a repeated value keeps the feeder from counting the same change twice.
                if (m_Active == value) return;
                m_Active = value;
                if (TradesFeeder != null) TradesFeeder.OnClientActiveChanged(this);
            }
        }

        public ILanralinItemTradesClient TradesFeeder { get; set; } = null;

        public Item Item { get; private set; }

        private TradeInfoExList m_Values = new TradeInfoExList();
        public TradeInfoExList Values {
            get {
                TradeInfoExList ret;
                lock (this) {
                    ret = m_Values.Clone();
                }
                return ret;
            }
            private set {
                m_Values = value;
            }
        }

        public int LastUpdatesCount { get; private set; }

        public DateTime LastTradeTime { get; private set; }

        public TradeInfoEx TotalTrade { get; private set; }

        public LanralinTradeClient(Item item, ILanralinTradeUser owner) {
            Item = item;
            m_Owner = owner;
            m_Values = new TradeInfoExList();
            LastUpdatesCount = 0;
            LastTradeTime = DateTime.MinValue;
            m_Active = false;
        }

        public void OnDataUpdate(TradeInfoExList updates, bool totalRefresh, TradeInfoEx totalInfo) {
            lock (this) {
                TotalTrade = totalInfo;
                if (totalRefresh)
                    m_Values = updates;
                else
                {
                    // An empty increment returns without notifying the owner.
                    if (updates.Count == 0)
                        return;

                    m_Values.AddRange(updates.ToArray());
                }

                // The feeder compares these two values against its cache to choose between sending
                // a tail and a full resend.
                LastUpdatesCount = m_Values.Count;
                if (LastUpdatesCount > 0)
                    LastTradeTime = m_Values[LastUpdatesCount - 1].Time;
                else
                    LastTradeTime = DateTime.MinValue;
            }

            // The owner receives the batch, not the whole list, and is called outside the lock.
            if (m_Owner != null)
                m_Owner.OnDataUpdate(updates, totalRefresh);
        }
    }
}
