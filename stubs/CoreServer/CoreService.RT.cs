// STAND-IN: the Core's real-time values, items and fields (see Program.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        class ItemRec
        {
            public string Symbol, Name;
            public string[] Content;
            public ItemInfo Info { get { return new ItemInfo(Symbol, Name) { IsChain = Content != null }; } }
        }

        static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
        readonly Dictionary<string, ItemRec> m_Items = new Dictionary<string, ItemRec>(NoCase);
        readonly Dictionary<string, FieldInfo> m_Fields = new Dictionary<string, FieldInfo>(NoCase);
        readonly Dictionary<string, FieldChain> m_FieldChains = new Dictionary<string, FieldChain>(NoCase);
        readonly Dictionary<string, string> m_Values = new Dictionary<string, string>(NoCase);

        /// <summary>
        /// Items are the data file's Item elements, a chain being one with a Content list; the other
        /// attributes of an item are its values in the market's context "".
        /// </summary>
        void LoadRT()
        {
            foreach (XElement f in m_Data.Elements("Field"))
                m_Fields[Attr(f, "Symbol")] = new FieldInfo(Attr(f, "Symbol"), Attr(f, "Caption"));
            foreach (XElement f in m_Data.Elements("FieldChain"))
                m_FieldChains[Attr(f, "Symbol")] = new FieldChain(Attr(f, "Symbol"), Attr(f, "Caption"))
                {
                    Content = Attr(f, "Content").Split(',').Select(s => m_Fields[s]).ToArray()
                };
            foreach (XElement i in m_Data.Elements("Item"))
            {
                ItemRec item = new ItemRec { Symbol = Attr(i, "Symbol"), Name = Attr(i, "Name") };
                if (i.Attribute("Content") != null)
                    item.Content = Attr(i, "Content").Split(',');
                m_Items[item.Symbol] = item;
                m_Values[Key(item.Symbol, "name", "")] = item.Name;
                foreach (XAttribute a in i.Attributes().Where(a => m_Fields.ContainsKey(a.Name.LocalName)))
                    m_Values[Key(item.Symbol, a.Name.LocalName, "")] = a.Value;
            }
            foreach (XElement v in m_Data.Elements("Value"))
                m_Values[Key(Attr(v, "Item"), Attr(v, "Field"), Attr(v, "Context"))] = Attr(v, "Value");
        }

        static string Key(string item, string field, string context)
        {
            return item + "\n" + field + "\n" + (context ?? "");
        }

        /// <summary>
        /// An item's value for a field in a context, the market's value where the context has none.
        /// </summary>
        string Value(string item, string field, string context)
        {
            if (!m_Items.ContainsKey(item ?? ""))
                return "!error!ITM!Unknown item " + item;
            if (!m_Fields.ContainsKey(field ?? ""))
                return "!error!FLD!Unknown field " + field;
            string v;
            lock (m_Values)
            {
                if (m_Values.TryGetValue(Key(item, field, context), out v) || m_Values.TryGetValue(Key(item, field, ""), out v))
                    return v;
            }
            return "";
        }

        public string GetData(string sid, string seccode, string field, string context)
        {
            return SidError(sid) ?? Value(seccode, field, context);
        }

        public string UpdateData(string sid, string seccode, string field, string context, string value)
        {
            string err = SidError(sid) ?? Value(seccode, field, context);
            if (CoreResult.IsCoreError(err))
                return err;
            lock (m_Values)
            {
                m_Values[Key(seccode, field, context)] = value;
            }
            if (NoCase.Equals(field, "last"))
                OnPrice(seccode, value);
            CheckAlerts(seccode, field);
            return "";
        }

        public ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context)
        {
            string err = SidError(sid) ?? (m_Items.ContainsKey(seccode ?? "") ? "" : "!error!ITM!Unknown item " + seccode);
            return new ArrayResponse
            {
                Error = err,
                Values = err != "" ? new string[0] : (fieldlist ?? "").Split(',').Select(f => Value(seccode, f, context)).ToArray()
            };
        }

        public string[] GetAllFields(string sid)
        {
            return SidError(sid) != null ? new string[0] : m_Fields.Keys.ToArray();
        }

        public FieldInfo GetFieldInfo(string sid, string field)
        {
            FieldInfo fi;
            return SidError(sid) == null && m_Fields.TryGetValue(field ?? "", out fi) ? fi : null;
        }

        public FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols)
        {
            return SidError(sid) != null ? new FieldInfo[0] : All(symbols.Symbols).Where(m_Fields.ContainsKey).Select(s => m_Fields[s]).ToArray();
        }

        public FieldChain GetFieldChain(string sid, string symbol)
        {
            FieldChain fc;
            return SidError(sid) == null && m_FieldChains.TryGetValue(symbol ?? "", out fc) ? fc : null;
        }

        /// <summary>
        /// The item's info; for an item unknown, one named with the error.
        /// </summary>
        public ItemInfo GetItemInfo(string sid, string symbol)
        {
            ItemRec i;
            if (SidError(sid) == null && m_Items.TryGetValue(symbol ?? "", out i))
                return i.Info;
            return new ItemInfo(symbol, SidError(sid) ?? "!error!ITM!Unknown item " + symbol);
        }

        public ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols)
        {
            return SidError(sid) != null ? new ItemInfo[0] : All(symbols.Symbols).Where(m_Items.ContainsKey).Select(s => m_Items[s].Info).ToArray();
        }

        /// <summary>
        /// A chain and its content; an item that is no chain gives a node that is none, with no content.
        /// </summary>
        public ChainNode GetChain(string sid, string chainId)
        {
            string err = SidError(sid);
            ItemRec i;
            if (err != null || !m_Items.TryGetValue(chainId ?? "", out i))
                return new ChainNode(chainId, err ?? "!error!ITM!Unknown item " + chainId) { Content = new ItemInfo[0] };
            return new ChainNode(i.Symbol, i.Name)
            {
                IsChain = i.Content != null,
                Content = (i.Content ?? new string[0]).Where(m_Items.ContainsKey).Select(s => m_Items[s].Info).ToArray()
            };
        }

        public ItemSearchInfo[] SearchItem(string sid, string searchPattern, int maxNo)
        {
            return SearchItemEx(sid, searchPattern, ItemSearchOptions.Symbol | ItemSearchOptions.Name, "", maxNo);
        }

        /// <summary>
        /// Items whose symbol or name (as the options say) holds the pattern, of the sec_type_code
        /// values listed in typesToSearch (all when empty), at most maxNo.
        /// </summary>
        public ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo)
        {
            if (SidError(sid) != null)
                return new ItemSearchInfo[0];
            string[] types = (typesToSearch ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return m_Items.Values
                .Where(i => (itemSearchOptions.HasFlag(ItemSearchOptions.Symbol) && Holds(i.Symbol, searchPattern))
                    || (itemSearchOptions.HasFlag(ItemSearchOptions.Name) && Holds(i.Name, searchPattern)))
                .Where(i => types.Length == 0 || types.Contains(Value(i.Symbol, "sec_type_code", "")))
                .Take(maxNo).Select(i => new ItemSearchInfo { Symbol = i.Symbol, Name = i.Name }).ToArray();
        }

        public FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            if (SidError(sid) != null)
                return new FieldInfo[0];
            return m_Fields.Values.Where(f => (fieldSearchOption.HasFlag(FieldSearchOptions.Symbol) && Holds(f.Symbol, searchPattern))
                || (fieldSearchOption.HasFlag(FieldSearchOptions.Caption) && Holds(f.Caption, searchPattern))).ToArray();
        }

        static bool Holds(string s, string pattern)
        {
            return s.IndexOf(pattern ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The items that share a chain with the item.
        /// </summary>
        public ItemInfo[] GetRelatedItems(string sid, string itemSymbol)
        {
            if (SidError(sid) != null)
                return new ItemInfo[0];
            return m_Items.Values.Where(c => c.Content != null && c.Content.Contains(itemSymbol, NoCase))
                .SelectMany(c => c.Content).Where(s => !NoCase.Equals(s, itemSymbol) && m_Items.ContainsKey(s))
                .Distinct(NoCase).Select(s => m_Items[s].Info).ToArray();
        }
    }
}
