/*
 * Declares the Core's WCF service contracts, one interface per endpoint, split by area: login and
 * sessions, live data and clusters, spreadsheet functions, history, day queries, trades, alerts,
 * downloads and news. Almost every operation takes the session id as its first argument. The
 * argument and result types are the data contracts declared with them, or strings, XElement and
 * Stream. Many answers are plain strings, and failures can come back as "!error!" strings that
 * CoreResult recognises.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;

namespace Lanralin.Core
{
    /// <summary>
    /// The Core's service contracts, one per endpoint under &lt;core url&gt;/Lanralin/Core/&lt;Name&gt;.
    /// Each is exactly the public methods of its proxy in Services.
    /// </summary>
    [ServiceContract]
    public interface ILanralinInfo
    {
        /// <summary>
        /// Takes no session id, so it can be called before Login.
        /// </summary>
        [OperationContract] LanralinCoreStatus GetStatus();
        [OperationContract] XElement GetCoreInfo(string sid);
        [OperationContract] string GetCoreProperty(string sid, string pname);
        [OperationContract] string GetUserProperty(string sid, string pname);
    }

    /// <summary>
    /// Login, GetSessions and Disconnect take no session id or only one, and Login returns a string
    /// rather than a data contract.
    /// </summary>
    [ServiceContract]
    public interface ILanralinSession
    {
        /// <summary>
        /// Takes a user id and token, not a session id.
        /// </summary>
        [OperationContract] string Login(string userid, string token);
        [OperationContract] SessionUser[] GetSessions();
        /// <summary>
        /// Takes both the session id and a token.
        /// </summary>
        [OperationContract] string RenewToken(string sid, string token);
        [OperationContract] string Disconnect(string sid);
    }

    [ServiceContract]
    public interface IRTService
    {
        /// <summary>
        /// Reads one field of one item, optionally within a context; UpdateData writes one and
        /// returns a string answer.
        /// </summary>
        [OperationContract] string GetData(string sid, string seccode, string field, string context);
        [OperationContract] string UpdateData(string sid, string seccode, string field, string context, string value);
        /// <summary>
        /// Takes a list of fields in one string and answers with an ArrayResponse that carries
        /// either values or Error.
        /// </summary>
        [OperationContract] ArrayResponse GetManyFields(string sid, string seccode, string fieldlist, string context);
        [OperationContract] ChainNode GetChain(string sid, string chainId);
        [OperationContract] string[] GetAllFields(string sid);
        [OperationContract] string GetIntegrateFlow(string sid, string symbol, double rate, double capital);
        [OperationContract] string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon);
        /// <summary>
        /// Takes a cluster's query text and returns an id; the update calls below take that id,
        /// while GetClusterValues and GetClusterRowsCount take the query text.
        /// </summary>
        [OperationContract] string GetClusterId(string sid, string cluster);
        /// <summary>
        /// Does the same for several queries in one call, returning their ids as an array.
        /// </summary>
        [OperationContract] string[] GetMultiClusterId(string sid, MultiClusterIdRequest req);
        /// <summary>
        /// The three update calls narrow the answer: all cells, a row range, or a row and column
        /// range. The ranges are the same ones a ClusterRequest carries.
        /// </summary>
        [OperationContract] CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId);
        [OperationContract] CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd);
        [OperationContract] CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd);
        [OperationContract] CellArrayResponse GetClusterValues(string sid, string cluster);
        [OperationContract] int GetClusterRowsCount(string sid, string cluster);
        /// <summary>
        /// Takes a cluster id, not its query text.
        /// </summary>
        [OperationContract] bool IsClusterFilterDone(string sid, string clusterId);
        [OperationContract] FieldInfo GetFieldInfo(string sid, string field);
        [OperationContract] FieldChain GetFieldChain(string sid, string symbol);
        [OperationContract] FieldInfo[] GetClusterColumns(string sid, string clusterId);
        [OperationContract] ItemInfo GetItemInfo(string sid, string symbol);
        /// <summary>
        /// Takes many symbols wrapped in a MultiSymbolRequest and returns one info per result.
        /// </summary>
        [OperationContract] ItemInfo[] GetMultiItemInfo(string sid, MultiSymbolRequest symbols);
        [OperationContract] FieldInfo[] GetMultiFieldInfo(string sid, MultiSymbolRequest symbols);
        /// <summary>
        /// Unlike SearchItem, this takes flags and a string of types to search. ItemSearchOptions
        /// is a flags enum, so Symbol and Name together search both.
        /// </summary>
        [OperationContract] ItemSearchInfo[] SearchItemEx(string sid, string searchPattern, ItemSearchOptions itemSearchOptions, string typesToSearch, int maxNo);
        [OperationContract] ItemSearchInfo[] SearchItem(string sid, string searchPattern, int maxNo);
        [OperationContract] FieldInfo[] SearchField(string sid, string searchPattern, FieldSearchOptions fieldSearchOption);
        [OperationContract] XElement GetAllAccounts(string sid);
        [OperationContract] string GetAccountName(string sid, string context);
        [OperationContract] ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context);
        /// <summary>
        /// The simulation calls take a context as their last argument. They return a string answer,
        /// except GetItemSimulationTrades, which returns the trades themselves.
        /// </summary>
        [OperationContract] string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context);
        [OperationContract] string DeleteSimulation(string sid, string tradeid, string context);
        [OperationContract] string DeleteSimulationsForItem(string sid, string itemid, string context);
        [OperationContract] XElement GetUserMetadata(string sid, string kind, string symbol, UserActionType actionType);
        [OperationContract] string SetUserMetadata(string sid, string kind, UserActionType action, string metadata);
        [OperationContract] string DeleteAllAccountSimulations(string sid, string context);
        [OperationContract] string GetParams(string sid);
        [OperationContract] string SetParams(string sid, string xml);
        /// <summary>
        /// Both return object, unlike the typed results around them.
        /// </summary>
        [OperationContract] object GetParamValue(string sid, string itemSymbol, string param);
        [OperationContract] object SetParamValue(string sid, string param, string selKind, string value);
        [OperationContract] string[] GetInflationSets(string sid);
        [OperationContract] string InflationSetCmd(string sid, string id, string header, string cmd);
        /// <summary>
        /// Takes no session id and sends no answer back.
        /// </summary>
        [OperationContract] void ProviderCommand(string cmd);
        /// <summary>
        /// Takes no session id, unlike GetLanralinHistHelp.
        /// </summary>
        [OperationContract] string[] GetHelp();
        [OperationContract] ItemInfo[] GetRelatedItems(string sid, string itemSymbol);
        [OperationContract] ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol);
        /// <summary>
        /// Asks for several clusters at once, each described by its own ClusterRequest, and gets
        /// one ClusterResponse per cluster.
        /// </summary>
        [OperationContract] MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest clusters);
    }

    [ServiceContract]
    public interface ISpreadService
    {
        [OperationContract] string Rtd(string sid, string topic, string cellContext, string[] args);
        [OperationContract] string[] RtdList(string sid, SpreadFuncInfo[] funcs);
        [OperationContract] string GetStatus(string sid);
    }

    /// <summary>
    /// Every call here takes a symbol, data kind, cycle, trade stage and time range. The Multi
    /// calls send many such requests in one MultiHistDataRequest, and the X calls return the X
    /// response types.
    /// </summary>
    [ServiceContract]
    public interface ILanralinHistService
    {
        [OperationContract] HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);
        [OperationContract] HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);
        [OperationContract] HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);
        [OperationContract] HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);
        [OperationContract] string GetKnownRate(string sid, string seccode, DateTime date);
        [OperationContract] MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests);
        [OperationContract] MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests);
        [OperationContract] AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);
        [OperationContract] MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests);
        [OperationContract] string[] GetLanralinHistHelp(string sid);
    }

    /// <summary>
    /// Query takes query text and a symbol; QueryFieldsInfo and ExecuteScalar take query text only.
    /// </summary>
    [ServiceContract]
    public interface ILanralinDayService
    {
        [OperationContract] LanralinDayResponse Query(string sid, string query, string symbol);
        [OperationContract] LanralinDayResponse Hodek(string sid, string symbol);
        [OperationContract] LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query);
        [OperationContract] LanralinDayScalarResponse ExecuteScalar(string sid, string query);
        [OperationContract] DateTime GetUpdateTime(string sid);
    }

    [ServiceContract]
    public interface IWebMiscService
    {
        [OperationContract] string ItemUrl(string sid, string url, string srvkind, string args);
    }

    /// <summary>
    /// The single calls take a symbol and a count. The Multi calls wrap many LanralinTradeRequest
    /// values, each with its own symbol, count and time.
    /// </summary>
    [ServiceContract]
    public interface ILanralinTradeService
    {
        [OperationContract] LanralinTradeResponse GetTrades(string sid, string seccode, int lastcount);
        [OperationContract] MultiLanralinTradeResponse MultiGetTrades(string sid, MultiLanralinTradeRequest requests);
        [OperationContract] JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top);
        [OperationContract] JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx);
        [OperationContract] LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount);
        [OperationContract] MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests);
    }

    /// <summary>
    /// Most calls pass an alert as XML text, but DeleteAlert takes the alert's numeric id.
    /// </summary>
    [ServiceContract]
    public interface IAlertService
    {
        [OperationContract] string GetProperty(string sid, string prop);
        /// <summary>
        /// Takes the time of the last request.
        /// </summary>
        [OperationContract] AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest);
        [OperationContract] Alert GetAlert(string sid, string alertId, bool refreshData);
        [OperationContract] Alert ResetAlertData(string sid, string alertXml);
        [OperationContract] Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams);
        [OperationContract] Alert[] GetAlerts(string sid, string item, bool refreshData);
        [OperationContract] Alert[] GetAlertsToEdit(string sid, string item);
        [OperationContract] AlertTemplateInfo[] GetAlertsTemplates(string sid, string item);
        [OperationContract] Alert CreateAlert(string sid, string templateId, string item);
        [OperationContract] string ModifyAlert(string sid, string alertXml);
        [OperationContract] string DeleteAlert(string sid, int alertId);
    }

    /// <summary>
    /// StartDownload returns an int id, and ProcessDownload takes that id with a position and
    /// length and returns a Stream.
    /// </summary>
    [ServiceContract]
    public interface ICoreHubService
    {
        [OperationContract] int StartDownload(string sid, string resource);
        [OperationContract] Stream ProcessDownload(string sid, int id, int pos, int len);
        [OperationContract] XElement GetDownloadInfo(string sid);
    }

    [ServiceContract]
    public interface INewsService
    {
        [OperationContract] InfoPage GetInfoPage(string sid, string pageId);
        [OperationContract] string GetNewsPagesPath(string sid);
        [OperationContract] MsgGroup GetMsgGroup(string sid, string pageId);
    }
}
