/*
 * Keeps one item's historical chart points and merges each incoming batch into them under a lock
 * on this object, then tells a listener. OnDataUpdate picks one of several paths: replace the
 * whole list, overwrite the last point, append, or splice from a point with a matching time.
 * StartDate follows the time of the last stored point, and it is reset to DateTime.MinValue when a
 * batch cannot be placed, so the next batch replaces the list. The List getter clones under the
 * same lock, so a reader gets a copy made while no merge is running.
 */
using Lanralin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.CoreClient
{
    public class LanralinHistUser : ILanralinHistUser
    {
        /// <summary>
        /// Marker time. When DataKind is Upload and the last point of a batch has this time,
        /// OnDataUpdate resets StartDate instead of merging.
        /// </summary>
        public static DateTime Date1970 = new DateTime(1970, 1, 1);
        private static int m_CoreUpdateInterval = 500;
        public static int CoreUpdateInterval {
            get => m_CoreUpdateInterval;
            // Clamped to a floor of 100, so assigning 50 stores 100.
            set => m_CoreUpdateInterval = Math.Max(100, value);
        }
        private static int m_ForceUpdateInterval = 100;
        public static int ForceUpdateInterval {
            get => m_ForceUpdateInterval;
            // Same floor of 100, which is also the default, so this value can only be raised.
            set => m_ForceUpdateInterval = Math.Max(100, value);
        }
        public string Id => m_Id;
        private string m_Id = "";
        public bool Active { get; set; }
        public ILanralinHistUpdatee m_Listener { get; set; }
        private Item m_Item;
        public Item Item => m_Item;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public TimeSpan TimeOut { get; set; }
        public DateTime LastTimeOut { get; set; }
        public HistSqlDataKind DataKind { get; set; }
        public HistSqlDataKind RealDataKind { get; set; }
        public string Cycle { get; set; }
        public TradeStage TradeStage { get; set; }
        private ChartPointInfoList m_List;
        public ChartPointInfoList List {
            get {
                ChartPointInfoList list;
                lock (this) {
                    list = m_List.Clone();
                }
                return list;
            }
            private set {
                // A null assignment is replaced by an empty list, so code reading m_List through
                // this setter never meets null.
                m_List = value;
                if (m_List == null)
                    m_List = new ChartPointInfoList();
            }
        }

        public LanralinHistUser(Item item)
        {
            Active = false;
            LastUpdate = DateTime.MinValue;
            TimeOut = new TimeSpan(0, 0, 5);
            LastTimeOut = DateTime.MinValue;
            DataKind = default(HistSqlDataKind);
            RealDataKind = default(HistSqlDataKind);
            Cycle = "";
            TradeStage = TradeStage.All;
            m_List = new ChartPointInfoList();

            m_Item = item;
            // "h" plus the time of day down to milliseconds plus the hash code. At 09:30:15.250
            // with hash 42 this gives "h09301525042".
            m_Id = String.Format("h{0}{1}", DateTime.Now.ToString("HHmmssfff"), GetHashCode());
        }
        
        public void OnDataUpdate(ChartPointInfoList updates)
        {
            if (updates == null || updates.Count == 0)
                return;

            // Taken before the lock and passed to the listener, so the listener can tell a first
            // full load from an increment.
            bool isStart = StartDate == DateTime.MinValue;
            bool updated = false;

            lock (this)
            {
                if (m_List == null)
                    m_List = new ChartPointInfoList();

                // The first load, or a batch arriving into an empty list, adopts the batch list
                // itself as the store.
                if (isStart || m_List.Count == 0)
                {
                    m_List = updates;
                    updated = true;
                }
                else
                {
                    var updfirst = updates[0];
                    
                    int last = m_List.Count - 1;

                    if (DataKind == HistSqlDataKind.Upload && updates[updates.Count - 1].Time == Date1970)
                    {
                        StartDate = DateTime.MinValue;
                        return;
                    }

                    // A lone point is treated as a revision of the last stored point. An identical
                    // point returns early without notifying anyone.
                    if (updates.Count == 1)
                    {
                        if (updfirst.Equals(m_List[last]))
                            return;
                        else
                        {
                            m_List[last] = updfirst;
                            updated = true;
                        }
                    }
                    else if (updfirst.Time > m_List[last].Time)
                    {
                        // The first new point is later than the last stored point, so the whole
                        // batch is appended.
                        m_List.AddRange(updates.ToArray());
                        updated = true;
                    }
                    else
                    {
                        // Searches backward for the stored point whose time equals the batch's
                        // first time. With stored times t1..t5 and a batch starting at t4, uptidx
                        // is 3: t4 and t5 are removed and the batch is appended.
                        int uptidx = -1;
                        for (int i = m_List.Count - 1; i >= 0; i--)
                        {
                            if (updfirst.Time == m_List[i].Time)
                            {
                                uptidx = i;
                                updated = !updfirst.Equals(m_List[i]);
                                break;
                            }
                        }

                        if (uptidx == -1)
                        {//not found timetag from current list
                            // The list is left unchanged and no notification is sent. Clearing
                            // StartDate makes the next batch replace the list.
                            StartDate = DateTime.MinValue;
                            return;
                        }
                        // A multi-point splice always counts as an update, even when its first
                        // point equals the stored one.
                        updated |= updates.Count > 1;
                        
                        m_List.RemoveRange(uptidx, m_List.Count - uptidx);
                        m_List.AddRange(updates.ToArray());
                    }
                }

                if (updated && m_List.Count > 0)
                {
                    // The newest stored time becomes the resume point for later requests.
                    StartDate = m_List[m_List.Count - 1].Time;
                }
            }

            // The listener is called outside the lock.
            if (updated && m_Listener != null)
                m_Listener.OnDataUpdate(this, isStart);
        }

        public void OnDataTimeOut()
        {
            Logger.WriteInfo("Getting Hist data timeout for {0}", Item.Symbol);
            if (m_Listener != null)
                m_Listener.OnDataTimeOut(this);
        }
    }
}
