using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// An item (a security, a chain, a row of a cluster) known by its symbol; two items are equal when
    /// they are of one kind and have one symbol.
    /// </summary>
    [DataContract]
    public class Item
    {
        private string m_FullSymbol;

        public Item(string symbol)
        {
            Symbol = symbol;
        }

        [DataMember]
        public string Symbol { get; set; }

        /// <summary>
        /// The symbol without the row decorations of a cluster; the symbol itself unless set.
        /// </summary>
        public string FullSymbol
        {
            get { return m_FullSymbol ?? Symbol; }
            protected set { m_FullSymbol = value; }
        }

        public override bool Equals(object obj)
        {
            Item i = obj as Item;
            return i != null && i.GetType() == GetType() && i.Symbol == Symbol;
        }

        public override int GetHashCode()
        {
            return Symbol == null ? 0 : Symbol.GetHashCode();
        }

        public override string ToString()
        {
            return Symbol;
        }
    }

    /// <summary>
    /// The header row of a chain in a cluster; its symbol is the chain's name.
    /// </summary>
    public class ItemHeader : Item
    {
        public ItemHeader(string chain) : base(chain) { }
    }

    /// <summary>
    /// The footer row of a chain in a cluster; its symbol is the chain's name.
    /// </summary>
    public class ItemFooter : Item
    {
        public ItemFooter(string chain) : base(chain) { }
    }

    [DataContract]
    public class ItemInfo : Item
    {
        public ItemInfo(string symbol, string name) : base(symbol)
        {
            Name = name;
        }

        public ItemInfo(ItemInfo other) : base(other.Symbol)
        {
            Name = other.Name;
            IsChain = other.IsChain;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsChain { get; set; }
    }

    /// <summary>
    /// A chain and its content, the items it holds.
    /// </summary>
    [DataContract]
    public class ChainNode : ItemInfo
    {
        public ChainNode(string symbol, string name) : base(symbol, name) { }

        [DataMember]
        public ItemInfo[] Content { get; set; }

        public bool IsEmpty
        {
            get { return Content == null || Content.Length == 0; }
        }
    }

    [DataContract]
    public class ItemSearchInfo
    {
        [DataMember] public string Symbol;
        [DataMember] public string Name;
    }

    [DataContract]
    public class Field
    {
        public Field(string symbol)
        {
            Symbol = symbol;
        }

        [DataMember]
        public string Symbol { get; set; }

        public string FullSymbol
        {
            get { return Symbol; }
        }

        public override string ToString()
        {
            return Symbol;
        }
    }

    [DataContract]
    public class FieldInfo : Field
    {
        public FieldInfo(string symbol, string caption) : base(symbol)
        {
            Caption = caption;
        }

        public FieldInfo(FieldInfo other) : base(other.Symbol)
        {
            Caption = other.Caption;
        }

        [DataMember]
        public string Caption { get; set; }
    }

    public class FieldInfoList : List<FieldInfo>
    {
    }

    /// <summary>
    /// A named group of fields.
    /// </summary>
    [DataContract]
    public class FieldChain : FieldInfo
    {
        public FieldChain(string symbol, string caption) : base(symbol, caption) { }

        [DataMember]
        public FieldInfo[] Content { get; set; }
    }

    /// <summary>
    /// The context (an account, a portfolio) that values are asked in; "" is the market's.
    /// </summary>
    public class Context
    {
        public Context(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }
}
