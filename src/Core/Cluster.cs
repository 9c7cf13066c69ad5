/*
 * Keeps a cluster's items, columns, context and collapsed chains, and converts between them and
 * the query text. Parse fills every part from the text and keeps that text in m_Query. Each method
 * here that changes items, columns or the context clears m_Query, so the Query getter then
 * rebuilds the text with ToString. Editing the exposed lists directly does not clear it, and the
 * old text is returned until something else does.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.Core
{
    /// <summary>
    /// A table of items by fields in one context. Its query text is
    /// "items;fields;context;collapsed", each part a comma-separated list and later parts optional;
    /// a chain named in collapsed shows its header row only.
    /// </summary>
    public class Cluster
    {
        public const int MaxClusterUpdates = 10000;

        /// <summary>
        /// The text last parsed, or null once a part has changed since then.
        /// </summary>
        protected string m_Query;
        private Context m_Context;

        public Cluster(ICoreClient core, string query)
        {
            Core = core;
            Items = new List<Item>();
            Columns = new FieldInfoList();
            HeadersOption = new List<string>();
            // Set last, so Parse fills the lists created above.
            Query = query;
        }

        public ICoreClient Core { get; private set; }

        public List<Item> Items { get; private set; }

        public FieldInfoList Columns { get; private set; }

        public List<string> HeadersOption { get; private set; }

        public virtual Context Context
        {
            get { return m_Context; }
            set
            {
                m_Context = value;
                m_Query = null;
            }
        }

        /// <summary>
        /// Setting a query parses it; a null query is written again from the cluster's parts.
        /// </summary>
        public string Query
        {
            get { return m_Query ?? ToString(); }
            set
            {
                // A null value keeps the current parts and only drops the kept text.
                m_Query = null;
                if (value != null)
                    Parse(value);
            }
        }

        /// <summary>
        /// Replaces every part, so the context from any earlier query is dropped too. For example,
        /// "A,B;last;acct" gives two items, one column, context acct and no collapsed chains. Query
        /// then returns the given text itself, not the form ToString would build.
        /// </summary>
        public void Parse(string query)
        {
            Items.Clear();
            Columns.Clear();
            HeadersOption.Clear();
            m_Context = null;

            string[] parts = (query ?? "").Split(';');
            Items.AddRange(List(parts, 0).Select(s => new Item(s)));
            Columns.AddRange(List(parts, 1).Select(s => new FieldInfo(s, s)));
            // An empty or missing third part means no context.
            if (parts.Length > 2 && parts[2] != "")
                m_Context = new Context(parts[2]);
            HeadersOption.AddRange(List(parts, 3));
            m_Query = query;
        }

        private static IEnumerable<string> List(string[] parts, int index)
        {
            // Missing parts and empty entries give nothing, so "A,,B" gives two items and a query
            // of "A" gives no columns.
            return index < parts.Length ? parts[index].Split(',').Where(s => s != "") : new string[0];
        }

        public override string ToString()
        {
            string[] parts =
            {
                string.Join(",", Items.Select(i => i.Symbol)),
                string.Join(",", Columns.Select(f => f.FullSymbol)),
                m_Context == null ? "" : m_Context.Symbol,
                string.Join(",", HeadersOption)
            };
            // Only trailing empty parts are cut. Items A,B alone give "A,B;;;", which becomes
            // "A,B". Item A with context X gives "A;;X".
            return string.Join(";", parts).TrimEnd(';');
        }

        public virtual void Add(Item i)
        {
            Items.Add(i);
            m_Query = null;
        }

        public virtual void AddRange(IEnumerable<Item> ie)
        {
            Items.AddRange(ie);
            m_Query = null;
        }

        public virtual void InsertItem(Item i, int index)
        {
            Items.Insert(index, i);
            m_Query = null;
        }

        public virtual void AddField(FieldInfo field)
        {
            Columns.Add(field);
            m_Query = null;
        }

        public virtual void InsertField(int index, FieldInfo field)
        {
            Columns.Insert(index, field);
            m_Query = null;
        }

        public virtual void AddFields(FieldInfoList fields)
        {
            Columns.AddRange(fields);
            m_Query = null;
        }

        public virtual void InsertFields(int index, FieldInfoList fields)
        {
            Columns.InsertRange(index, fields);
            m_Query = null;
        }

        /// <summary>
        /// Removes only the items; columns, context and collapsed chains stay.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            m_Query = null;
        }
    }
}
