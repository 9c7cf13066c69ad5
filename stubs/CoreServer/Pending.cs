using System;
using System.IO;
using System.Xml.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        public string GetIntegrateFlow(string sid, string symbol, double rate, double capital) { throw new NotImplementedException(); }
        public string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon) { throw new NotImplementedException(); }
        public string GetClusterId(string sid, string cluster) { throw new NotImplementedException(); }
        public string[] GetMultiClusterId(string sid, MultiClusterIdRequest req) { throw new NotImplementedException(); }
        public CellArrayResponse GetClusterUpdatesAll(string sid, string clusterId) { throw new NotImplementedException(); }
        public CellArrayResponse GetClusterUpdatesRows(string sid, string clusterId, int rowStart, int rowEnd) { throw new NotImplementedException(); }
        public CellArrayResponse GetClusterUpdates(string sid, string clusterId, int rowStart, int rowEnd, int colStart, int colEnd) { throw new NotImplementedException(); }
        public CellArrayResponse GetClusterValues(string sid, string cluster) { throw new NotImplementedException(); }
        public int GetClusterRowsCount(string sid, string cluster) { throw new NotImplementedException(); }
        public bool IsClusterFilterDone(string sid, string clusterId) { throw new NotImplementedException(); }
        public FieldInfo[] GetClusterColumns(string sid, string clusterId) { throw new NotImplementedException(); }
        public XElement GetAllAccounts(string sid) { throw new NotImplementedException(); }
        public string GetAccountName(string sid, string context) { throw new NotImplementedException(); }
        public ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context) { throw new NotImplementedException(); }
        public string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context) { throw new NotImplementedException(); }
        public string DeleteSimulation(string sid, string tradeid, string context) { throw new NotImplementedException(); }
        public string DeleteSimulationsForItem(string sid, string itemid, string context) { throw new NotImplementedException(); }
        public XElement GetUserMetadata(string sid, string kind, string symbol, UserActionType actionType) { throw new NotImplementedException(); }
        public string SetUserMetadata(string sid, string kind, UserActionType action, string metadata) { throw new NotImplementedException(); }
        public string DeleteAllAccountSimulations(string sid, string context) { throw new NotImplementedException(); }
        public string GetParams(string sid) { throw new NotImplementedException(); }
        public string SetParams(string sid, string xml) { throw new NotImplementedException(); }
        public object GetParamValue(string sid, string itemSymbol, string param) { throw new NotImplementedException(); }
        public object SetParamValue(string sid, string param, string selKind, string value) { throw new NotImplementedException(); }
        public string[] GetInflationSets(string sid) { throw new NotImplementedException(); }
        public string InflationSetCmd(string sid, string id, string header, string cmd) { throw new NotImplementedException(); }
        public string[] GetHelp() { throw new NotImplementedException(); }
        public ClusterSearchResponse FindItemInClusters(string sid, string clusters, string itemSymbol) { throw new NotImplementedException(); }
        public MultiClusterResponse GetMultiClustersUpdates(string sid, MultiClusterRequest clusters) { throw new NotImplementedException(); }
        public string Rtd(string sid, string topic, string cellContext, string[] args) { throw new NotImplementedException(); }
        public string[] RtdList(string sid, SpreadFuncInfo[] funcs) { throw new NotImplementedException(); }
        public string GetStatus(string sid) { throw new NotImplementedException(); }
        public HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotImplementedException(); }
        public HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotImplementedException(); }
        public HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotImplementedException(); }
        public HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotImplementedException(); }
        public string GetKnownRate(string sid, string seccode, DateTime date) { throw new NotImplementedException(); }
        public MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests) { throw new NotImplementedException(); }
        public MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests) { throw new NotImplementedException(); }
        public AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt) { throw new NotImplementedException(); }
        public MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests) { throw new NotImplementedException(); }
        public string[] GetLanralinHistHelp(string sid) { throw new NotImplementedException(); }
        public LanralinDayResponse Query(string sid, string query, string symbol) { throw new NotImplementedException(); }
        public LanralinDayResponse Hodek(string sid, string symbol) { throw new NotImplementedException(); }
        public LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query) { throw new NotImplementedException(); }
        public LanralinDayScalarResponse ExecuteScalar(string sid, string query) { throw new NotImplementedException(); }
        public DateTime GetUpdateTime(string sid) { throw new NotImplementedException(); }
        public string ItemUrl(string sid, string url, string srvkind, string args) { throw new NotImplementedException(); }
        public LanralinTradeResponse GetTrades(string sid, string seccode, int lastcount) { throw new NotImplementedException(); }
        public MultiLanralinTradeResponse MultiGetTrades(string sid, MultiLanralinTradeRequest requests) { throw new NotImplementedException(); }
        public JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top) { throw new NotImplementedException(); }
        public JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx) { throw new NotImplementedException(); }
        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount) { throw new NotImplementedException(); }
        public MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests) { throw new NotImplementedException(); }
        public string GetProperty(string sid, string prop) { throw new NotImplementedException(); }
        public AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest) { throw new NotImplementedException(); }
        public Alert GetAlert(string sid, string alertId, bool refreshData) { throw new NotImplementedException(); }
        public Alert ResetAlertData(string sid, string alertXml) { throw new NotImplementedException(); }
        public Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams) { throw new NotImplementedException(); }
        public Alert[] GetAlerts(string sid, string item, bool refreshData) { throw new NotImplementedException(); }
        public Alert[] GetAlertsToEdit(string sid, string item) { throw new NotImplementedException(); }
        public AlertTemplateInfo[] GetAlertsTemplates(string sid, string item) { throw new NotImplementedException(); }
        public Alert CreateAlert(string sid, string templateId, string item) { throw new NotImplementedException(); }
        public string ModifyAlert(string sid, string alertXml) { throw new NotImplementedException(); }
        public string DeleteAlert(string sid, int alertId) { throw new NotImplementedException(); }
        public int StartDownload(string sid, string resource) { throw new NotImplementedException(); }
        public Stream ProcessDownload(string sid, int id, int pos, int len) { throw new NotImplementedException(); }
        public XElement GetDownloadInfo(string sid) { throw new NotImplementedException(); }
        public InfoPage GetInfoPage(string sid, string pageId) { throw new NotImplementedException(); }
        public string GetNewsPagesPath(string sid) { throw new NotImplementedException(); }
        public MsgGroup GetMsgGroup(string sid, string pageId) { throw new NotImplementedException(); }
    }
}
