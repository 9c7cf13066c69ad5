// STAND-IN: the Core's clusters (see Program.cs), read with the library's Cluster query parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        /// <summary>
        /// A cluster id's query and the cell values last sent for it.
        /// </summary>
        class ClusterState
        {
            public string Query;
            public Dictionary<int, string> Sent = new Dictionary<int, string>();
        }

        readonly Dictionary<string, ClusterState> m_Clusters = new Dictionary<string, ClusterState>();
        int m_ClusterCount;

        /// <summary>
        /// The query's cells, null where there is none: row 0 the field symbols, column 0 of the other
        /// rows the item text; a chain's content stands between its header and footer rows, and a
        /// collapsed chain keeps its header row only.
        /// </summary>
        string[][] Table(string query)
        {
            Cluster c = new Cluster(null, query);
            string context = c.Context == null ? "" : c.Context.Symbol;
            List<string[]> rows = new List<string[]> { new[] { "" }.Concat(c.Columns.Select(f => f.Symbol)).ToArray() };
            foreach (Item item in c.Items)
            {
                ItemRec chain;
                if (!m_Items.TryGetValue(item.Symbol, out chain) || chain.Content == null)
                {
                    rows.Add(new[] { item.Symbol }.Concat(c.Columns.Select(f => Value(item.Symbol, f.Symbol, context))).ToArray());
                    continue;
                }
                rows.Add(new[] { "^header^" + chain.Symbol });
                if (c.HeadersOption.Contains(chain.Symbol))
                    continue;
                foreach (string s in chain.Content)
                    rows.Add(new[] { s }.Concat(c.Columns.Select(f => Value(s, f.Symbol, context))).ToArray());
                rows.Add(new[] { "^footer^" + chain.Symbol });
            }
            return rows.ToArray();
        }

        static IEnumerable<RTCell> Cells(string[][] table)
        {
            for (int r = 0; r < table.Length; r++)
                for (int c = 0; c < table[r].Length; c++)
                    yield return new RTCell { Row = r, Column = c, Value = table[r][c] };
        }

        string NewClusterId(string query)
        {
            lock (m_Clusters)
            {
                string id = "c" + (++m_ClusterCount);
                m_Clusters[id] = new ClusterState { Query = query };
                return id;
            }
        }

        public string GetClusterId(string sid, string cluster)
        {
            return SidError(sid) ?? NewClusterId(cluster);
        }

        public string[] GetMultiClusterId(string sid, MultiClusterIdRequest req)
        {
            string err = SidError(sid);
            return All(req.Clusters).Select(q => err ?? (q == null ? "" : NewClusterId(q))).ToArray();
        }

        /// <summary>
        /// The cells of a cluster id within the bounds that changed since its last answer (all of
        /// them the first time); row 0 and column 0 are always within. Bounds of -1 mean no limit, and
        /// so does a column end of 0. "del:&lt;id&gt;" drops the id.
        /// </summary>
        CellArrayResponse Updates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            string err = SidError(sid);
            if (err != null)
                return new CellArrayResponse { Error = err, Cells = new RTCell[0] };
            ClusterState state;
            lock (m_Clusters)
            {
                if (clusterId.StartsWith("del:"))
                {
                    m_Clusters.Remove(clusterId.Substring(4));
                    return new CellArrayResponse { Error = "", Cells = new RTCell[0] };
                }
                if (!m_Clusters.TryGetValue(clusterId, out state))
                    return new CellArrayResponse { Error = "!error!nof!No cluster " + clusterId, Cells = new RTCell[0] };
            }

            string[][] table = Table(state.Query);
            rowEnd = rowEnd < 0 ? int.MaxValue : rowEnd;
            colEnd = colEnd <= 0 ? int.MaxValue : colEnd;
            List<RTCell> cells = new List<RTCell>();
            lock (state)
            {
                foreach (RTCell cell in Cells(table))
                {
                    if ((cell.Row != 0 && (cell.Row < rowStart || cell.Row > rowEnd)) || (cell.Column != 0 && (cell.Column < colStart || cell.Column > colEnd)))
                        continue;
                    int key = cell.Row * 100000 + cell.Column;
                    string prev;
                    if (state.Sent.TryGetValue(key, out prev) && prev == cell.Value)
                        continue;
                    double p, v;
                    if (prev != null && double.TryParse(prev, NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                        && double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        cell.Stance = v > p ? StanceValue.Up : v < p ? StanceValue.Down : StanceValue.None;
                    state.Sent[key] = cell.Value;
                    cells.Add(cell);
                }
            }
            return new CellArrayResponse { Error = "", Cells = cells.ToArray(), RowsCount = table.Length - 1 };
        }

        public CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            return Updates(sid, clusterId, rowStart, rowEnd, colStart, colEnd);
        }

        public CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId)
        {
            return Updates(sid, clusterId, -1, -1, -1, -1);
        }

        public CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd)
        {
            return Updates(sid, clusterId, rowStart, rowEnd, -1, -1);
        }

        /// <summary>
        /// The updates of each id asked; a "del:" request is answered by nothing.
        /// </summary>
        public MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest clusters)
        {
            List<ClusterResponse> ret = new List<ClusterResponse>();
            foreach (ClusterRequest r in All(clusters.Requests))
            {
                CellArrayResponse resp = Updates(sid, r.ClusterId, r.RowStart, r.RowEnd, r.ColumnStart, r.ColumnEnd);
                if (!r.ClusterId.StartsWith("del:"))
                    ret.Add(new ClusterResponse { ClusterId = r.ClusterId, Response = resp });
            }
            return new MultiClusterResponse { Error = SidError(sid) ?? "", Response = ret.ToArray() };
        }

        public FieldInfo[] GetClusterColumns(string sid, string clusterId)
        {
            ClusterState state;
            lock (m_Clusters)
            {
                if (SidError(sid) != null || !m_Clusters.TryGetValue(clusterId, out state))
                    return new FieldInfo[0];
            }
            return new Cluster(null, state.Query).Columns.Select(f => m_Fields.ContainsKey(f.Symbol) ? m_Fields[f.Symbol] : f).ToArray();
        }

        public CellArrayResponse GetClusterValues(string sid, string cluster)
        {
            string err = SidError(sid);
            if (err != null)
                return new CellArrayResponse { Error = err, Cells = new RTCell[0] };
            string[][] table = Table(cluster);
            return new CellArrayResponse { Error = "", Cells = Cells(table).ToArray(), RowsCount = table.Length - 1 };
        }

        public int GetClusterRowsCount(string sid, string cluster)
        {
            return SidError(sid) != null ? -1 : Table(cluster).Length - 1;
        }

        /// <summary>
        /// The filter of a cluster is done at once; an id unknown is never done.
        /// </summary>
        public bool IsClusterFilterDone(string sid, string clusterId)
        {
            lock (m_Clusters)
            {
                return SidError(sid) == null && m_Clusters.ContainsKey(clusterId);
            }
        }

        /// <summary>
        /// Of the cluster ids listed (comma-separated), the first row that holds the item.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol)
        {
            string err = SidError(sid);
            if (err != null)
                return new ClusterSearchResponse(err, -1);
            foreach (string id in clusters.Split(','))
            {
                ClusterState state;
                lock (m_Clusters)
                {
                    if (!m_Clusters.TryGetValue(id, out state))
                        continue;
                }
                string[][] table = Table(state.Query);
                for (int r = 1; r < table.Length; r++)
                {
                    if (NoCase.Equals(table[r][0], itemSymbol))
                        return new ClusterSearchResponse("", r) { ClusterId = id };
                }
            }
            return new ClusterSearchResponse("!error!nof!Item " + itemSymbol + " is in none of the clusters", -1);
        }
    }
}
