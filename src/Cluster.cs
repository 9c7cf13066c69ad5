/*
 * Keeps a client-side copy of a cluster that a remote core computes, and passes each batch of cell
 * changes to an owning IClusterUser. Cells in column 0 carry row items and cells in row 0 carry
 * fields. ClientCluster therefore keeps index-to-item and index-to-field maps, plus the last cell
 * seen for each item/field symbol pair, which supplies previous values. Any change to items,
 * fields, context or collapsed headers calls GetNewClusterId: it swaps the cluster id, empties the
 * value cache and flags the index maps to be cleared by the next OnUpdate. ClientItem reads counts
 * out of item symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using System.Threading;

namespace Lanralin.CoreClient
{
    public class ClientCluster: Cluster
    {
        /// <summary>
        /// Requested row/column window and timing, shared with polling code; the bounds are read
        /// and written under a lock on this object.
        /// </summary>
        private ClusterUpdatesParams m_UpdateParams = new ClusterUpdatesParams();

        private IClusterUser m_Owner;

        public string PrevQuery;
        public int LastUpdatesCount;
        private int m_RowsCount;
        /// <summary>
        /// Set by GetNewClusterId and cleared at the start of OnUpdate; volatile because the two
        /// can run on different threads. While set, IndexToItem and IndexToField return null.
        /// </summary>
        private volatile bool m_NeedClearCache;
        /// <summary>
        /// Row index to item, filled from column-0 cells. Row 0 holds the field headers, so data
        /// rows start at 1.
        /// </summary>
        private Dictionary<int, Item> m_IndexToItem = new Dictionary<int, Item>();
        private Dictionary<int, Field> m_IndexToField = new Dictionary<int, Field>();
        /// <summary>
        /// Last cell received for each (item symbol, field full symbol) pair; a later cell for the
        /// same pair replaces the earlier one. Guarded by TimedLock.
        /// </summary>
        private Dictionary<Tuple<string, string>, ClusterCellUpdate> m_UpdatesCache = new Dictionary<Tuple<string, string>, ClusterCellUpdate>();

        /// <summary>
        /// The base cluster gets an empty string, the given id is stored separately, and the
        /// cluster starts disabled.
        /// </summary>
        public ClientCluster(string id, ICoreClient core, IClusterUser owner) : base(core, "")
        {
            ClusterId = id;
            m_Owner = owner;
            Enabled = false;
        }

        public string ClusterId
        {
            get;
            set;
        }

        public IClusterUser Owner
        {
            get { return m_Owner; }
        }

        public DateTime LastUpdate
        {
            get { return m_UpdateParams.LastUpdate; }
            set { m_UpdateParams.LastUpdate = value; }
        }

        public int UpdatesInterval
        {
            get { return m_UpdateParams.UpdatesInterval; }
            set { m_UpdateParams.UpdatesInterval = value; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public void SetBounds( int rowStart, int rowEnd, int colStart, int colEnd )
        {
            lock ( m_UpdateParams )
            {
                m_UpdateParams.RowStart = rowStart;
                m_UpdateParams.RowEnd = rowEnd;
                m_UpdateParams.ColumnStart = colStart;
                m_UpdateParams.ColumnEnd = colEnd;
            }
        }

        public void GetBounds( out int rowStart, out int rowEnd, out int colStart, out int colEnd )
        {
            lock ( m_UpdateParams )
            {
                rowStart = m_UpdateParams.RowStart;
                rowEnd = m_UpdateParams.RowEnd;
                colStart = m_UpdateParams.ColumnStart;
                colEnd = m_UpdateParams.ColumnEnd;
            }
        }

        /// <summary>
        /// Throws if Core is not a CoreClient. The core's exceptions are logged and come back as an
        /// empty response whose Error text is set, so callers must check Error. LastUpdate is
        /// stamped whether or not the call failed.
        /// </summary>
        public CellArrayResponse GetUpdates()
        {
            var core = (base.Core as CoreClient);
            if (core == null)
                throw new Exception("bad core");

            int rs = -1;
            int re = -1;
            int cs = -1;
            int ce = -1;

            // Copies all four bounds under one lock, so a concurrent SetBounds cannot hand the
            // core a mix of old and new bounds.
            lock (m_UpdateParams)
            {
                rs = m_UpdateParams.RowStart;
                re = m_UpdateParams.RowEnd;
                cs = m_UpdateParams.ColumnStart;
                ce = m_UpdateParams.ColumnEnd;
            }
            
            CellArrayResponse a;
            try
            {
                a = core.GetClusterUpdatesInternal(ClusterId, rs, re, cs, ce);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "error getting cluster updates for " + ClusterId);
                a = new CellArrayResponse();
                a.Error = "!error!EXC!Exception from Core";
            }

            m_UpdateParams.LastUpdate = DateTime.Now;
            return a;
        }


        /// <summary>
        /// This override and the six that follow apply the change through the base class, then take
        /// a fresh cluster id so the core rebuilds the cluster with the new layout.
        /// </summary>
        public override void Add(Item i)
        {
            base.Add(i);
            GetNewClusterId();
        }

        public override void AddRange(IEnumerable<Item> ie)
        {
            base.AddRange(ie);
            GetNewClusterId();
        }

        public override void InsertItem(Item i, int index)
        {
            base.InsertItem(i, index);
            GetNewClusterId();
        }


        public override void AddField(FieldInfo field)
        {
            base.AddField(field);
            GetNewClusterId();
        }

        public override void InsertField(int index, FieldInfo field)
        {
            base.InsertField(index, field);
            GetNewClusterId();
        }

        public override void AddFields(FieldInfoList fields)
        {
            base.AddFields(fields);
            GetNewClusterId();
        }

        public override void InsertFields(int index, FieldInfoList fields)
        {
            base.InsertFields(index, fields);
            GetNewClusterId();
        }


        /// <summary>
        /// Clears m_Query and asks the core to refresh this cluster. LastUpdate goes back to
        /// DateTime.MinValue. The index maps are not emptied here but flagged, and the next
        /// OnUpdate clears them.
        /// </summary>
        public void GetNewClusterId(bool clear = true)
        {
            var core = (base.Core as CoreClient);
            if (core == null)
                return;

            this.m_Query = null;
            core.RefreshCluster(this);

            lock (m_UpdateParams)
            {
                m_UpdateParams.LastUpdate = DateTime.MinValue;
            }
            using (TimedLock.Lock(m_UpdatesCache))
            {
                // The id swap, cache clear and row-count reset share one lock with SetUpdatesCache
                // and GetLastUpdatedCell, so no reader sees a new id with old cached values.
                ClusterId = core.GetNoClusterId();
                m_UpdatesCache.Clear();
                m_RowsCount = 0;
                m_NeedClearCache = true;
            }
        }


        /// <summary>
        /// A response without cells is ignored. Example: cell (row 3, col 0, "X") creates the item
        /// for row 3. Cell (0, 2) takes Columns[1] as the field for column 2. Cell (3, 2) is then
        /// tied to that item and that field.
        /// </summary>
        public void OnUpdate(CellArrayResponse resp)
        {
            if ( resp.Cells == null )
                return;

            if (m_NeedClearCache)
            {
                m_IndexToItem.Clear();
                m_IndexToField.Clear();
                m_NeedClearCache = false;
            }

            // Snapshot taken before the maps change, so ClusterItemsChanged can compare old and
            // new items. m_RowsCount still holds the previous count here.
            HashSet<Item> oldItems = new HashSet<Item>(m_IndexToItem.Select(x => x.Value));
            bool itemCountChanged = m_RowsCount != resp.RowsCount;

            Dictionary<int, Item> itemDict = new Dictionary<int, Item>();
            Dictionary<int, Field> fieldDict = new Dictionary<int, Core.Field>();
            ClusterUpdates updates = new ClusterUpdates();
            updates.RowsCount = resp.RowsCount;
            updates.Cells = new List<ClusterCellUpdate>();
            // First pass: builds headers found in this response and, for other cells, falls back
            // to the mapping from earlier responses.
            foreach (RTCell cell in resp.Cells)
            {
                if (cell.Column == 0)
                    itemDict[cell.Row] = GetClusterItem(cell.Value);

                if (cell.Row == 0)
                    fieldDict[cell.Column] = GetClusterField( cell.Value, cell.Column - 1 );

                ClusterCellUpdate ccu = new ClusterCellUpdate();
                ccu.RowIndex = cell.Row;
                ccu.ColumnIndex = cell.Column;
                ccu.Item = IndexToItem( cell.Row );
                ccu.Field = IndexToField( cell.Column );
                ccu.Value = cell.Value;
                ccu.Stance = cell.Stance;

                updates.Cells.Add(ccu);

            }
            // Second pass: headers from this response override the earlier mapping and are stored.
            // PrevValue is read before SetUpdatesCache overwrites the cache with these cells.
            foreach (var i in updates.Cells)
            {
                if (itemDict.ContainsKey(i.RowIndex))
                {
                    i.Item = itemDict[i.RowIndex];
                    m_IndexToItem[i.RowIndex] = i.Item;
                }
                if (fieldDict.ContainsKey(i.ColumnIndex))
                {
                    i.Field = fieldDict[i.ColumnIndex];
                    m_IndexToField[i.ColumnIndex] = i.Field;
                }
                i.PrevValue = GetLastUpdatedValue(i.Item, i.Field);
            }

            HashSet<int> redundantRows = new HashSet<int>();
            // Drops rows past the new row count; with RowsCount 5, row 6 and above are removed
            // from the item map.
            foreach (int i in m_IndexToItem.Keys)
            {
                if (i > updates.RowsCount)
                    redundantRows.Add(i);
            }
            foreach (int i in redundantRows)
                m_IndexToItem.Remove(i);

            SetUpdatesCache(updates);
            if (m_Owner!=null)
            {
                m_Owner.OnClusterUpdate(updates);
                // The owner hears of item changes if the row count differs, or if the set of row
                // items now differs from the snapshot.
                itemCountChanged |= ClusterItemsChanged(oldItems);
                if (itemCountChanged)
                    m_Owner.OnClusterItemsChanged();
            }

            LastUpdate = DateTime.Now;
        }

        public void OnError( string err)
        {
            if (m_Owner != null)
                m_Owner.OnClusterError(err);
        }
        
        /// <summary>
        /// True if the clear flag was set again after this update began. Otherwise the sets match
        /// only when their counts match and every old item is found among the new ones; matching
        /// uses the items' Equals.
        /// </summary>
        bool ClusterItemsChanged( HashSet<Item> oldItems)
        {
            if (m_NeedClearCache)
                return true;
            HashSet<Item> newItems = new HashSet<Item>(m_IndexToItem.Select(x => x.Value));
            return newItems.Count != oldItems.Count
                || newItems.Intersect(oldItems).Count() != oldItems.Count;
        }

        /// <summary>
        /// Null gives null. A value that matches the header or footer pattern becomes ItemHeader or
        /// ItemFooter, built from rx.Post. Anything else becomes a ClientItem.
        /// </summary>
        private Item GetClusterItem(string s)
        {
            if (s == null)
                return null;
            if (s == (rx)@"^\^header\^")
                return new ItemHeader(rx.Post);
            if (s == (rx)@"^\^footer\^")
                return new ItemFooter(rx.Post);
            else
                return new ClientItem(s);
        }
        
        /// <summary>
        /// Cell column c maps to Columns[c - 1] when that index is within range, giving a
        /// FieldInfo. Column 0, or a column past the local definitions, builds a Field from the
        /// text, or null if there is no text.
        /// </summary>
        private Field GetClusterField(string s, int columnIndex)
        {
            if (columnIndex >= 0 && columnIndex < Columns.Count)
                return new FieldInfo(Columns[columnIndex]);
            
            if (s == null)
                return null;
            else
                return new Field(s);
        }        

        public Item IndexToItem(int idx)
        {
            if (m_NeedClearCache)
                return null;
            
            Item i;
            if ( !m_IndexToItem.TryGetValue(idx, out i) )
                return null;

            return i;
        }

        public Field IndexToField(int idx)
        {
            if (m_NeedClearCache)
                return null;
            
            Field i;
            if ( !m_IndexToField.TryGetValue(idx, out i) )
                return null;
            
            return i;
        }

        /// <summary>
        /// Skips cells that lack an item or a field, so they never serve as previous values. Stores
        /// the new row count under the same lock.
        /// </summary>
        private void SetUpdatesCache(ClusterUpdates updates)
        {
            using (TimedLock.Lock(m_UpdatesCache))
            {
                foreach (var i in updates.Cells)
                {
                    if (i.Item != null && i.Field != null)
                    {
                        Tuple<string, string> key = Tuple.Create(i.Item.Symbol, i.Field.FullSymbol);
                        m_UpdatesCache[key] = i;
                    }
                }
                m_RowsCount = updates.RowsCount;
            }
        }

        public string GetLastUpdatedValue(Item item, Field field)
        {
            ClusterCellUpdate c = GetLastUpdatedCell(item, field);
            if (c == null)
                return null;
            return c.Value;
        }
        
        /// <summary>
        /// Null item or field returns null without taking the lock. The lookup key is the item's
        /// Symbol paired with the field's FullSymbol.
        /// </summary>
        public ClusterCellUpdate GetLastUpdatedCell(Item item, Field field)
        {
            if (item == null || field == null)
                return null;
            
            using (TimedLock.Lock(m_UpdatesCache))
            {
                Tuple<string, string> key = Tuple.Create(item.Symbol, field.FullSymbol);
                ClusterCellUpdate c;
                if (m_UpdatesCache.TryGetValue(key, out c))
                    return c;
            }
            return null;
        }


        /// <summary>
        /// Returns null once any row bound is set, so it lists items only for an unbounded cluster.
        /// It walks rows 1 to m_RowsCount, skipping header and footer items and rows with no item.
        /// </summary>
        public ItemList GetItems()
        {
            if (m_UpdateParams.RowStart >= 0 || m_UpdateParams.RowEnd >= 0)
                return null;

            ItemList il = new ItemList();
            for (int i = 1; i <= m_RowsCount; i++)
            {
                Item ii;
                if (m_IndexToItem.TryGetValue(i, out ii))
                {
                    if (!(ii is ItemHeader) && !(ii is ItemFooter))
                        il.Add(ii);
                }
            }
            return il;
        }

        /// <summary>
        /// Adds or removes the header in HeadersOption, skipping duplicates, then takes a new
        /// cluster id even if nothing changed.
        /// </summary>
        public void SetCollapsedHeader(string header, bool collapsed)
        {
            if (collapsed)
            {
                if (!HeadersOption.Contains(header))
                    HeadersOption.Add(header);
            }
            else
            {
                if (HeadersOption.Contains(header))
                    HeadersOption.Remove(header);
            }
            GetNewClusterId();
        }

        public override Core.Context Context
        {
            get
            {
                return base.Context;
            }
            set
            {
                base.Context = value;
                GetNewClusterId();
            }
        }

        /// <summary>
        /// Drops the owner first, so later OnUpdate and OnError calls notify no one.
        /// </summary>
        public void Destroy()
        {
            m_Owner = null;
            Clear();
            Columns.Clear();
        }
    }

    public class FieldList : List<Field>
    {
        public FieldList() { }
        public FieldList(IEnumerable<Field> collection) : base(collection) { }
    }

    public class ItemList : List<Item>
    {
        public ItemList() { }
        public ItemList(IEnumerable<Item> collection) : base(collection) { }
    }

    /// <summary>
    /// When the symbol text matches the caret pattern, FullSymbol is rebuilt from the rx parts.
    /// Optional row: and branch: numbers go into Count and BranchCount, which otherwise stay 0. A
    /// digit run too large for int makes int.Parse throw.
    /// </summary>
    public class ClientItem : Item
    {
        public int Count;
        public int BranchCount;

        public ClientItem(string s): base(s)
        {
            if (s == (rx)@"(.)\^")
            {
                FullSymbol = rx.Pre + rx.D1;

                if (s == (rx)@"\brow:(\d+)")
                    Count = int.Parse(rx.D1);

                if (s == (rx)@"\bbranch:(\d+)")
                    BranchCount = int.Parse(rx.D1);
            }
        }

        /// <summary>
        /// Two ClientItems are equal only if base equality holds and both counts match; an object
        /// that is not a ClientItem is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ( ! base.Equals(obj) )
                return false;

            ClientItem c = obj as ClientItem;
            if (c == null)
                return false;

            return Count == c.Count && BranchCount == c.BranchCount;
        }
    }
}
