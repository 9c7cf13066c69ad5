/*
 * Declares the enums and data contracts that the service contracts send and receive. Only fields
 * marked DataMember cross the wire; SpreadResult and the two list Clone helpers stay local. Most
 * answers pair an Error string with their values, and each Multi type wraps a list of single
 * requests or answers. SpreadFuncInfo and ChartPointInfo define value equality so that they can be
 * used as keys or compared, and CoreResult builds and recognises the Core's error strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    public enum LanralinCoreStatus { OK, CommError }

    /// <summary>
    /// Program waits until the client reports Online before it asks for data.
    /// </summary>
    public enum ConnectionStatus { None, Connecting, Online }

    public enum StanceValue { None, Up, Down }

    /// <summary>
    /// A flags enum: Symbol | Name is 3 and asks for both.
    /// </summary>
    [Flags]
    public enum ItemSearchOptions { Symbol = 1, Name = 2 }

    [Flags]
    public enum FieldSearchOptions { Symbol = 1, Caption = 2 }

    public enum UserActionType { View, Edit }

    public enum HistSqlDataKind { Rate, Upload }

    public enum TradeStage { All }

    [DataContract]
    public class SessionUser
    {
        [DataMember] public string UserId;
        [DataMember] public string SessionId;
    }

    [DataContract]
    public class ArrayResponse
    {
        [DataMember] public string Error;
        [DataMember] public string[] Values;
    }

    [DataContract]
    public class MultiSymbolRequest
    {
        [DataMember] public string[] Symbols;
    }

    #region clusters

    /// <summary>
    /// One cell of a cluster: row 0 holds the field symbols, column 0 the item text.
    /// </summary>
    [DataContract]
    public class RTCell
    {
        /// <summary>
        /// Row 0 and column 0 are headers, so data cells have both indexes at 1 or more.
        /// </summary>
        [DataMember] public int Row;
        [DataMember] public int Column;
        [DataMember] public string Value;
        [DataMember] public StanceValue Stance;
    }

    [DataContract]
    public class CellArrayResponse
    {
        [DataMember] public string Error;
        [DataMember] public RTCell[] Cells;
        /// <summary>
        /// Counts the cluster's rows, which may be more than the rows in Cells when only a range
        /// was asked for.
        /// </summary>
        [DataMember] public int RowsCount;
    }

    /// <summary>
    /// A row and column range, as the three GetClusterUpdates calls take, wrapped with the cluster
    /// id so that many can go in one GetMultiClustersUpdates call.
    /// </summary>
    [DataContract]
    public class ClusterRequest
    {
        [DataMember] public string ClusterId;
        [DataMember] public int UpdatesCount;
        [DataMember] public int RowStart;
        [DataMember] public int RowEnd;
        [DataMember] public int ColumnStart;
        [DataMember] public int ColumnEnd;
    }

    [DataContract]
    public class MultiClusterRequest
    {
        /// <summary>
        /// Keeps the caller's list itself, not a copy. When a message is read, the serializer does
        /// not run this constructor, so only the DataMember fields are set.
        /// </summary>
        public MultiClusterRequest(List<ClusterRequest> requests)
        {
            Requests = requests;
        }

        [DataMember] public List<ClusterRequest> Requests;
    }

    [DataContract]
    public class MultiClusterIdRequest
    {
        public MultiClusterIdRequest(string[] clusters)
        {
            Clusters = clusters;
        }

        [DataMember] public string[] Clusters;
    }

    [DataContract]
    public class ClusterResponse
    {
        [DataMember] public string ClusterId;
        [DataMember] public CellArrayResponse Response;
    }

    [DataContract]
    public class MultiClusterResponse
    {
        [DataMember] public string Error;
        [DataMember] public ClusterResponse[] Response;
    }

    [DataContract]
    public class ClusterSearchResponse
    {
        /// <summary>
        /// Leaves ClusterId null.
        /// </summary>
        public ClusterSearchResponse(string error, int row)
        {
            Error = error;
            Row = row;
        }

        [DataMember] public string Error;
        [DataMember] public string ClusterId;
        [DataMember] public int Row;
    }

    #endregion clusters

    #region simulations

    [DataContract]
    public class AceExecution
    {
        [DataMember] public string Id;
        [DataMember] public string Symbol;
        [DataMember] public decimal Amount;
        [DataMember] public decimal Price;
        [DataMember] public decimal Commission;
        [DataMember] public DateTime Time;
    }

    [DataContract]
    public class ExecutionResponse
    {
        [DataMember] public string Error;
        [DataMember] public List<AceExecution> Values;
    }

    #endregion simulations

    #region spread

    /// <summary>
    /// One spreadsheet function call; equal calls share one cache entry.
    /// </summary>
    [DataContract]
    public class SpreadFuncInfo
    {
        public SpreadFuncInfo(string func, string[] args, string cellContext)
        {
            Func = func;
            // A null args array becomes an empty one, so Equals and GetHashCode can enumerate
            // Args.
            Args = args ?? new string[0];
            CellContext = cellContext;
        }

        [DataMember] public string Func;
        [DataMember] public string[] Args;
        [DataMember] public string CellContext;

        public override bool Equals(object obj)
        {
            SpreadFuncInfo o = obj as SpreadFuncInfo;
            // Args must match element by element and in order; Func and CellContext are compared
            // as strings.
            return o != null && o.Func == Func && o.CellContext == CellContext && o.Args.SequenceEqual(Args);
        }

        public override int GetHashCode()
        {
            // Starts from the hashes of Func and CellContext, with null taken as "", and folds in
            // each argument as h * 31 + hash. With no arguments only the seed is left. Overflow
            // wraps around instead of throwing, in the default unchecked context.
            return Args.Aggregate((Func ?? "").GetHashCode() ^ (CellContext ?? "").GetHashCode(), (h, a) => h * 31 + (a ?? "").GetHashCode());
        }
    }

    /// <summary>
    /// Has no DataContract and is never sent; it pairs a computed result with its last access time.
    /// </summary>
    public class SpreadResult
    {
        public object Result;
        public DateTime LastAccess;
    }

    #endregion spread

    #region hist

    /// <summary>
    /// A chart point; two points are equal when all their values are.
    /// </summary>
    [DataContract]
    public class ChartPointInfo
    {
        public ChartPointInfo(DateTime time, double open, double high, double low, double close, double volume)
        {
            Time = time;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }

        [DataMember] public DateTime Time;
        [DataMember] public double Open;
        [DataMember] public double High;
        [DataMember] public double Low;
        [DataMember] public double Close;
        [DataMember] public double Volume;

        public override bool Equals(object obj)
        {
            ChartPointInfo p = obj as ChartPointInfo;
            // Double.Equals is used rather than ==, so a NaN value equals NaN and two points
            // holding NaN still compare equal.
            return p != null && p.Time == Time && p.Open.Equals(Open) && p.High.Equals(High) && p.Low.Equals(Low)
                && p.Close.Equals(Close) && p.Volume.Equals(Volume);
        }

        public override int GetHashCode()
        {
            // Uses only Time and Close, which equal points always share, so equal points get equal
            // hashes.
            return Time.GetHashCode() ^ Close.GetHashCode();
        }
    }

    public class ChartPointInfoList : List<ChartPointInfo>
    {
        /// <summary>
        /// Copies the list but not the points, so both lists hold the same point objects.
        /// </summary>
        public ChartPointInfoList Clone()
        {
            ChartPointInfoList ret = new ChartPointInfoList();
            ret.AddRange(this);
            return ret;
        }
    }

    [DataContract]
    public class HistDataRequest
    {
        [DataMember] public string ID;
        [DataMember] public string Seccode;
        [DataMember] public string DataKind;
        [DataMember] public string Cycle;
        [DataMember] public string TradeStage;
        [DataMember] public DateTime StartDt;
        [DataMember] public DateTime EndDt;
    }

    [DataContract]
    public class MultiHistDataRequest
    {
        public MultiHistDataRequest(List<HistDataRequest> requests)
        {
            Requests = requests;
        }

        [DataMember] public List<HistDataRequest> Requests;
    }

    [DataContract]
    public class HistDataResponse
    {
        [DataMember] public string ID;
        [DataMember] public string Error;
        [DataMember] public string DataKind;
        [DataMember] public ChartPointInfoList Values;
    }

    [DataContract]
    public class MultiHistDataResponse
    {
        [DataMember] public string Error;
        [DataMember] public HistDataResponse[] Responses;
    }

    [DataContract]
    public class HistDataResponseX { }

    [DataContract]
    public class MultiHistDataResponseX { }

    [DataContract]
    public class AggTradesResponse
    {
        [DataMember] public string ID;
        [DataMember] public string Error;
        [DataMember] public TradeInfoExList Values;
    }

    [DataContract]
    public class MultiAggTradesResponse
    {
        [DataMember] public string Error;
        [DataMember] public AggTradesResponse[] Responses;
    }

    #endregion hist

    #region trades

    /// <summary>
    /// A trade, or the totals of several: their count and volume, and the last price.
    /// </summary>
    [DataContract]
    public class TradeInfoEx
    {
        [DataMember] public DateTime Time;
        [DataMember] public double Price;
        [DataMember] public double Volume;
        [DataMember] public int Count;
    }

    public class TradeInfoExList : List<TradeInfoEx>
    {
        /// <summary>
        /// As with ChartPointInfoList, only the list is copied, not the trades.
        /// </summary>
        public TradeInfoExList Clone()
        {
            TradeInfoExList ret = new TradeInfoExList();
            ret.AddRange(this);
            return ret;
        }
    }

    [DataContract]
    public class LanralinTradeRequest
    {
        [DataMember] public string Symbol;
        [DataMember] public int LastCount;
        [DataMember] public DateTime LastTime;
    }

    [DataContract]
    public class MultiLanralinTradeRequest
    {
        public MultiLanralinTradeRequest(List<LanralinTradeRequest> requests)
        {
            Requests = requests;
        }

        [DataMember] public List<LanralinTradeRequest> Requests;
    }

    [DataContract]
    public class LanralinTradeExResponse
    {
        [DataMember] public string Error;
        [DataMember] public string Symbol;
        [DataMember] public TradeInfoExList Values;
        [DataMember] public bool TotalRefresh;
        [DataMember] public TradeInfoEx TotalTradeInfo;
    }

    [DataContract]
    public class MultiLanralinTradeExResponse
    {
        [DataMember] public string Error;
        [DataMember] public LanralinTradeExResponse[] Responses;
    }

    [DataContract]
    public class LanralinTradeResponse { }

    [DataContract]
    public class MultiLanralinTradeResponse { }

    [DataContract]
    public class JackTradeResponse { }

    #endregion trades

    #region day

    [DataContract]
    public class LanralinDayResponse
    {
        [DataMember] public string Error;
        [DataMember] public string[] Columns;
        [DataMember] public string[][] Rows;
    }

    [DataContract]
    public class LanralinDayQueryInfoResponse
    {
        [DataMember] public string Error;
        [DataMember] public FieldInfo[] Fields;
    }

    [DataContract]
    public class LanralinDayScalarResponse
    {
        [DataMember] public string Error;
        [DataMember] public string Value;
    }

    #endregion day

    #region news

    [DataContract]
    public class InfoPage
    {
        [DataMember] public string PageId;
        [DataMember] public string Title;
        [DataMember] public string Text;
    }

    [DataContract]
    public class MsgGroup
    {
        [DataMember] public string PageId;
        [DataMember] public string[] Messages;
    }

    #endregion news

    #region alerts

    /// <summary>
    /// An alert on an item's field: it fires when the value meets Condition ("&gt;", "&lt;" or "=")
    /// against Value.
    /// </summary>
    [DataContract]
    public class Alert
    {
        [DataMember] public int Id;
        [DataMember] public string TemplateId;
        [DataMember] public string Item;
        [DataMember] public string Field;
        [DataMember] public string Condition;
        [DataMember] public double Value;
        [DataMember] public DateTime Occurred;
    }

    [DataContract]
    public class AlertTemplateInfo
    {
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public string Field;
        [DataMember] public string Condition;
    }

    [DataContract]
    public class AlertsOccurred
    {
        [DataMember] public string Error;
        [DataMember] public DateTime Time;
        [DataMember] public Alert[] Alerts;
    }

    #endregion alerts

    /// <summary>
    /// The Core's error answers, written "!error!&lt;code&gt;!&lt;text&gt;".
    /// </summary>
    public class CoreResult
    {
        /// <summary>
        /// The constructor is private, so these two are the only instances.
        /// </summary>
        public static readonly CoreResult NotInCache = new CoreResult("NIC", "Not In Cache");
        public static readonly CoreResult Timeout = new CoreResult("TMO", "Timeout");

        private readonly string m_Text;

        private CoreResult(string code, string text)
        {
            // For example, Timeout gives "!error!TMO!Timeout".
            m_Text = "!error!" + code + "!" + text;
        }

        public override string ToString()
        {
            return m_Text;
        }

        public static bool IsCoreError(string s)
        {
            // Checks only the prefix, so any error code counts, including codes not declared here.
            // Null gives false.
            return s != null && s.StartsWith("!error!");
        }

        public static bool IsNic(string s)
        {
            // Needs the whole text to match exactly, so another code, or extra text after it,
            // gives false.
            return s == NotInCache.m_Text;
        }
    }
}
