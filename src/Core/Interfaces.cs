using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Lanralin.CoreClient;

namespace Lanralin.Core
{
    /// <summary>
    /// A client of the Core; clusters keep the one they came from.
    /// </summary>
    public interface ICoreClient { }

    public interface ICoreBase { }

    public interface ISpreadCoreClient { }

    /// <summary>
    /// A user of the core client, told when the Core is connected and when the permissions change.
    /// </summary>
    public interface ICoreClientBase
    {
        void OnConnected();
        void OnPermissions();
    }

    /// <summary>
    /// The front end's main window: the one user told of login errors and Core messages.
    /// </summary>
    public interface ICoreMainClient : ICoreClientBase
    {
        void OnCoreLoginError(string msg);
        void OnCoreErrorMessage(string msg);
    }

    /// <summary>
    /// A user handed each core info element that the info thread reads.
    /// </summary>
    public interface ICoreInfoUser
    {
        void ProcessResult(XElement elm);
    }

    public interface ICoreInfoUserOwner
    {
        void OnCoreInfoValueChanged(string prevValue, string newValue);
    }

    public interface IClusterUser
    {
        void OnClusterId(string clusterId);
        void OnClusterUpdate(ClusterUpdates updates);
        void OnClusterItemsChanged();
        void OnClusterError(string err);
        void OnHierarchyChanged();
        void OnAccountName(string context);
    }

    public interface ILanralinHistUser
    {
        string Id { get; }
        Item Item { get; }
        bool Active { get; set; }
        HistSqlDataKind DataKind { get; set; }
        HistSqlDataKind RealDataKind { get; set; }
        string Cycle { get; set; }
        TradeStage TradeStage { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        DateTime LastUpdate { get; set; }
        void OnDataUpdate(ChartPointInfoList updates);
        void OnDataTimeOut();
    }

    public interface ILanralinHistUpdatee
    {
        void OnDataUpdate(ILanralinHistUser user, bool isStart);
        void OnDataTimeOut(ILanralinHistUser user);
    }

    public interface ILanralinItemTradesClient
    {
        void OnClientActiveChanged(LanralinTradeClient client);
    }

    public interface ILanralinTradeUser
    {
        void OnDataUpdate(TradeInfoExList updates, bool totalRefresh);
    }

    /// <summary>
    /// The part of a spreadsheet's requests that one batch holds.
    /// </summary>
    public interface IDataIndexRange
    {
        bool IsEmpty { get; }
    }

    /// <summary>
    /// A spreadsheet that hands its function calls to the spread helper and takes their values back.
    /// </summary>
    public interface ISpreadDataSupplier
    {
        bool IsActive { get; }
        DateTime LastFullReqTime { get; }
        bool ReqDataPartFill { get; }
        IDataIndexRange FillRequest(List<SpreadFuncInfo> funcs, int maxCount);
        void OnDataReceived(SpreadFuncInfo[] funcs, object[] values, IDataIndexRange range);
    }
}
