/*
 * Keeps one process-wide connection from this client to a core server and exposes the core's
 * services (real-time data, clusters, history, trades, alerts, news, day queries, downloads)
 * through one object. Initialize builds a WCF net.tcp client per service endpoint and gets a login
 * token, either from the dealer helper when an IIS URL is given or by building one locally. A
 * one-second timer then drives the connection through None, Connecting and Online, logs in, and
 * rebuilds every client when one is faulted or a call has flagged a reinit. Background threads
 * poll cluster cells, historical series, trades and core info, and push the results to registered
 * users. Item, field and account-name caches are refilled on connect and on change stamps found in
 * the core info. Most calls return an error value rather than throwing when the status is not
 * Online or the channel fails; only unexpected exceptions are rethrown.
 */
namespace Lanralin.CoreClient
{
    using Lanralin.Core;
    using LanralinSecure;
    using Lanralin.CoreClient.Services;
    using Lanralin.Misc;
    using Lanralin.Web;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    /// <summary>
    /// Single instance reached through Instance, because the constructor is private. Almost every
    /// public call goes to the core only when m_ConnectionStatus is Online. Otherwise it returns a
    /// placeholder such as NoCommErr, an empty array, null or an error element.
    /// </summary>
    public class CoreClient : ICoreClient, ICoreBase, ISpreadCoreClient
    {
        public const int AutoSavePerm = 10;
        /// <summary>
        /// Upper limit on the symbols sent in one multi-info request by InitFieldsCache and
        /// InitItemsCache; extra symbols are dropped from the front of the list.
        /// </summary>
        private const int MaxSymbolsCacheCount = 1000;

        /// <summary>
        /// When true, each background thread waits a fixed delay before starting and logs its
        /// progress verbosely. DoClusterUpdates also idles in 10 ms steps while the status is not
        /// Online.
        /// </summary>
        public bool DEBUG;
        /// <summary>
        /// Passed to the LanralinDealerHelper constructor only when GetTokenFromDealer first
        /// creates the helper, so changing it later has no effect on the existing helper.
        /// </summary>
        public string WebProxyMode;

        /// <summary>
        /// Assigned in the static constructor; the private constructor means no other instance can
        /// exist.
        /// </summary>
        public static readonly CoreClient Instance;
        /// <summary>
        /// Default result for calls made while not Online or after a communication or timeout
        /// exception. It uses the "!error!CODE!text" form that the login error handling strips down
        /// to its text.
        /// </summary>
        private static string NoCommErr;

        /// <summary>
        /// Service clients, all created in InitAllServices and replaced by new objects on every
        /// reinit, so a reference held elsewhere points at an aborted channel after a reconnect.
        /// </summary>
        private LanralinInfoClient m_LanralinInfo;
        private RTServiceClient m_LanralinRT;
        /// <summary>
        /// Second RT client on the same endpoint. Only the cluster polling calls and
        /// GetClusterValuesInChunks use it; all other RT calls go through m_LanralinRT.
        /// </summary>
        private RTServiceClient m_LanralinRT2;
        private SpreadServiceClient m_Spread;
        private LanralinHistService m_LanralinHist;
        private NewsService m_NewsService;
        private LanralinDayService m_LanralinDayService;
        private WebMiscClient m_WebMisc;
        private CoreHubClient m_CoreHub;
        private LanralinSessionClient m_SessionClient;
        private LanralinTradeService m_LanralinTrade;
        private AlertServiceClient m_AlertClient;

        /// <summary>
        /// Current core address. It is non-null once Initialize has succeeded, which is what blocks
        /// a second Initialize. The dealer reply in GetTokenFromDealer or ChangeCore can replace
        /// it.
        /// </summary>
        private string m_CoreUrl;
        /// <summary>
        /// Address given to Initialize or ReinitConnection. GetTokenFromDealer receives it, and
        /// when it is non-empty it takes priority over the core named in the dealer's reply.
        /// </summary>
        private string m_OriginalCoreUrl;
        /// <summary>
        /// True when the core answered the login with an all-digit session id. SessionId then
        /// returns that id as is, and token renewal leaves it alone.
        /// </summary>
        private bool m_OldSessionId;
        /// <summary>
        /// Non-empty means dealer mode: the token and the chat, RSS, core HTTP and Toren addresses
        /// come from the dealer helper instead of being built locally or read from core properties.
        /// </summary>
        private string m_IISUrl;
        private string m_UserId;
        private string m_Password;
        private string m_Software;
        private string m_Version;
        /// <summary>
        /// Empty string means there is no user, so DoCheckConnection skips the login. Null or a
        /// string containing "!error!" makes InitAllServices fail.
        /// </summary>
        internal string m_LoginToken;
        private string m_ClientDownDir;
        private string m_TorenUrl;
        private string m_ChatUrl;
        private string m_RssUrl;
        private string m_CoreHttpUrl;
        /// <summary>
        /// Moves from None to Connecting when GetStatus returns OK, then to Online in SetConnected.
        /// SetDisconnected resets it to None.
        /// </summary>
        private ConnectionStatus m_ConnectionStatus;
        private System.Threading.Timer m_ConnectionTimer;
        /// <summary>
        /// Set from any thread by SetNeedReinit or a failed status check; read and cleared only by
        /// DoCheckConnection on the connection timer.
        /// </summary>
        private volatile bool m_NeedReinit;
        private bool m_OnExit;
        private string m_TokenId;
        private System.Threading.Thread m_ClusterUpdatesThread;
        /// <summary>
        /// Created on the first dealer token request and kept across reinits; it also holds the
        /// last dealer connection error.
        /// </summary>
        private LanralinDealerHelper m_Helper;
        private System.Threading.Timer m_TokenTimer;
        /// <summary>
        /// Set for the whole of ReinitServices. It blocks a nested reinit and makes
        /// DoCheckConnection skip its ticks meanwhile.
        /// </summary>
        private volatile bool m_OnReinitServices;
        private ICoreMainClient m_CoreMainClient;
        private System.Threading.Thread m_CoreInfoThread;
        private System.Threading.Timer m_SpreadTimer;
        /// <summary>
        /// Counter behind the "nocluster" placeholder ids; it only increments, under SyncObject.
        /// </summary>
        private long m_NoClusterCount;
        /// <summary>
        /// Cells applied by ProcessClusterResponse since the last hourly log line in
        /// DoClusterUpdates.
        /// </summary>
        private int m_UpdatedCells;
        private System.Threading.Thread m_LanralinHistDataThread;
        private System.Threading.Thread m_TradesThread;
        private System.Threading.Timer m_LanralinDayTimer;
        private System.Threading.Timer m_AccNameTimer;
        private System.Threading.Timer m_DownloadsKeepAliveTimer;

        /// <summary>
        /// Maps a base asset name to its position among accepted chains and its option chain
        /// symbol. An empty map counts as not initialized.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<int, string>> m_BaseAssetsChains = new ConcurrentDictionary<string, Tuple<int, string>>();
        private GetSpreadDataHelper m_SpreadHelper = new GetSpreadDataHelper();
        /// <summary>
        /// Cap passed to the item search calls; the setter never lets it drop below 5.
        /// </summary>
        private int m_MaxItemSearchResult = 50;
        /// <summary>
        /// -1 means disconnected or not yet read. SetConnectedCoreInfo fills it as major plus
        /// minor/10000.
        /// </summary>
        private double m_CoreVersion = -1;
        /// <summary>
        /// HTTP port used by GetCoreHttpUrl. The core info can replace it, and -1 means the core
        /// reported no HTTP endpoint.
        /// </summary>
        private int m_CoreHttpPort = 4071;
        /// <summary>
        /// Session key sent with every call; see SessionId for how it is chosen.
        /// </summary>
        private string m_SessionId = "";
        /// <summary>
        /// Lifetime of the locally built CoreToken; SetRemoteTokenDuration changes it for tokens
        /// built after the change.
        /// </summary>
        private TimeSpan m_RemoteTokenDuration = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Registered users. The set doubles as its own lock, and callers copy it before calling
        /// out to the users.
        /// </summary>
        private HashSet<ICoreClientBase> m_CoreUsers = new HashSet<ICoreClientBase>();
        /// <summary>
        /// Refreshed from the m2k element on each core info poll, and set false when a poll returns
        /// null.
        /// </summary>
        private bool m_IsM2kDataConnected = true;
        /// <summary>
        /// Change stamps from the core info. MinValue means not yet seen, so the first reading is
        /// only recorded, except for the UDF stamp.
        /// </summary>
        private DateTime m_LastHierChanged = DateTime.MinValue;
        private DateTime m_LastUdfChanged = DateTime.MinValue;
        private DateTime m_LastAccountsChanged = DateTime.MinValue;
        /// <summary>
        /// Permission numbers allowed by the core; replaced wholesale by SetThubPerms.
        /// </summary>
        private HashSet<int> m_ThubPerms = new HashSet<int>();
        /// <summary>
        /// Field cache with case-insensitive keys. The instance is swapped by ResetFieldsCache and
        /// ClearAllCache, and accesses lock on whichever instance is current.
        /// </summary>
        private Dictionary<string, Lanralin.Core.FieldInfo> m_CachedFields = new Dictionary<string, Lanralin.Core.FieldInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Field symbols waiting to be fetched by the next InitFieldsCache; cleared only after a
        /// successful fetch.
        /// </summary>
        private HashSet<string> m_FieldsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Item cache with case-insensitive keys, filled by GetItemInfo and InitItemsCache;
        /// replaced, not cleared, on reset.
        /// </summary>
        private ConcurrentDictionary<string, Lanralin.Core.ItemInfo> m_CachedItems = new ConcurrentDictionary<string, Lanralin.Core.ItemInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Item symbols waiting to be fetched by the next InitItemsCache.
        /// </summary>
        private HashSet<string> m_ItemsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names set only through SetItemNameCache and read first by GetItemName.
        /// </summary>
        private ConcurrentDictionary<string, string> m_ItemNamesCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Clusters waiting for a core id, guarded by SyncObject. GetClustersToRefresh replaces the
        /// whole queue each pass.
        /// </summary>
        private Queue<ClientCluster> m_ClustersToRefreshQueue = new Queue<ClientCluster>();
        /// <summary>
        /// Registered clusters that the update loop polls. This set is also the object returned by
        /// SyncObject.
        /// </summary>
        private HashSet<ClientCluster> m_Clusters = new HashSet<ClientCluster>();
        /// <summary>
        /// Owner to cluster map that keeps one cluster per owner.
        /// </summary>
        private Dictionary<object, ClientCluster> m_Owners = new Dictionary<object, ClientCluster>();
        /// <summary>
        /// Core ids of unregistered clusters. The next update pass sends them as "del:" requests.
        /// </summary>
        private HashSet<string> m_ClustersToRemove = new HashSet<string>();
        /// <summary>
        /// Signalled to wake DoClusterUpdates early, from a refresh, a new cluster or a forced
        /// update.
        /// </summary>
        private AutoResetEvent ClustersUpdatesEvent = new AutoResetEvent(false);
        private DateTime m_PrevForceClusterUpdates = DateTime.MinValue;
        private DateTime m_LastUpdStatsReset = DateTime.Now;
        private DateTime m_NextClustersUpdate = DateTime.MinValue;
        /// <summary>
        /// Milliseconds between multi-cluster polls; Initialize overwrites the default with its
        /// updInterval argument.
        /// </summary>
        private int UpdatesInterval = 200;
        /// <summary>
        /// Both collections are guarded by locking m_LanralinHistUsers. The map keys users by Id so
        /// UnRegisterLanralinHistUser can find the wrapper.
        /// </summary>
        private HashSet<LanralinHistUserInfo> m_LanralinHistUsers = new HashSet<LanralinHistUserInfo>();
        private Dictionary<string, LanralinHistUserInfo> m_HistUserIdToInfo = new Dictionary<string, LanralinHistUserInfo>();
        private AutoResetEvent HistUpdatesEvent = new AutoResetEvent(false);
        private DateTime m_PrevForceHistUpdates = DateTime.MinValue;
        private DateTime m_NextHistUpdate = DateTime.MinValue;
        /// <summary>
        /// One aggregated trades client per item symbol; locked on itself.
        /// </summary>
        private Dictionary<string, LanralinItemTradesClient> m_TradeClients = new Dictionary<string, LanralinItemTradesClient>();
        private AutoResetEvent TradeUpdatesEvent = new AutoResetEvent(false);
        private DateTime m_PrevForceTradeUpdates = DateTime.MinValue;
        private DateTime m_NextTradeUpdate = DateTime.MinValue;
        /// <summary>
        /// Resolved account names. m_AccountsToGet holds ids waiting for GetAccountNameTimer; only
        /// its keys are used.
        /// </summary>
        private ConcurrentDictionary<string, string> m_AccountNamesCache = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, bool> m_AccountsToGet = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// True until StartDownload creates the downloads keep-alive timer; SetConnected stops that
        /// timer and sets this back to true.
        /// </summary>
        private volatile bool m_NeedSetDownloadsTimer = true;
        /// <summary>
        /// Set only by EndUpdates; all four background loops test it at the top of each pass.
        /// </summary>
        private volatile bool m_EndUpdates;

        static CoreClient()
        {
            NoCommErr = "!error!COM!No Connection";
            Instance = new CoreClient();
        }

        private CoreClient()
        {
        }

        #region Base Assets

        /// <summary>
        /// Rebuilds m_BaseAssetsChains from the "derivatives" chain. Each child chain whose symbol
        /// ends in "der" is opened, and its first entry must be a symbol ending in "opt" whose name
        /// matches the pattern below. The captured middle of the name becomes the asset key.
        /// Rejected entries are logged and skipped without using up an index, so accepted assets
        /// get 0, 1, 2… in root order.
        /// </summary>
        void InitBaseAssets()
        {
            CoreClient core = Instance;
            // A null, non-chain or empty root leaves the map empty, so the next Get call tries the
            // whole walk again.
            Lanralin.Core.ChainNode root = core.GetChain("derivatives");
            if (root == null || !root.IsChain || root.IsEmpty || root.Content == null)
            {
                Logger.WriteWarning("AceBase.InitBaseAssets() - no root chain for derivatives");
                return;
            }

            int index = 0;
            foreach (Lanralin.Core.ItemInfo chain in root.Content)
            {
                if (!chain.IsChain)
                {
                    continue;
                }

                if (!Regex.IsMatch(chain.Symbol, "der$", RegexOptions.IgnoreCase))
                {
                    Logger.WriteWarning("AceBase.InitBaseAssets() - bad root chain symbol {0}", chain.Symbol);
                    continue;
                }

                Lanralin.Core.ChainNode node = core.GetChain(chain.Symbol);
                if (node == null || !node.IsChain || node.IsEmpty || node.Content == null || node.Content.Length == 0)
                {
                    Logger.WriteWarning("AceBase.InitBaseAssets() - no chain {0}", chain.Symbol);
                    continue;
                }

                // Only the first entry of each derivative chain is examined; the rest are ignored.
                Lanralin.Core.ItemInfo first = node.Content[0];
                string symbol = first.Symbol;
                string name = first.Name;
                if (!Regex.IsMatch(symbol, "opt$", RegexOptions.IgnoreCase))
                {
                    Logger.WriteWarning("AceBase.InitBaseAssets() - bad chain symbol {0}", symbol);
                    continue;
                }

                // A null name is matched as empty and so is rejected. Group 1 is the text between
                // the Hebrew prefix and " CALL PUT"; for a name of the form "<prefix> ABC CALL
                // PUT" the key is "ABC".
                Match match = Regex.Match(name ?? "", @"^אופציות\s+(.*?)\s+CALL PUT$");
                if (!match.Success)
                {
                    Logger.WriteWarning("AceBase.InitBaseAssets() - bad chain name {0}", name);
                    continue;
                }

                // A repeated asset name overwrites the earlier entry, which takes the later index.
                m_BaseAssetsChains[match.Groups[1].Value] = Tuple.Create(index++, symbol);
            }

            Logger.WriteInfo("AceBase.InitBaseAssets() - {0} asset chains", m_BaseAssetsChains.Count);
        }

        /// <summary>
        /// Lazily initializes, then returns the asset names sorted by their chain index. If the
        /// walk accepted nothing, every call repeats it.
        /// </summary>
        public List<string> GetAvailableBaseAssetsNames()
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }

            return new List<string>(m_BaseAssetsChains.OrderBy(x => x.Value.Item1).Select(x => x.Key));
        }

        /// <summary>
        /// Same ordering as GetAvailableBaseAssetsNames, paired with each asset's option chain
        /// symbol.
        /// </summary>
        public List<Tuple<string, string>> GetAvailableBaseAssets()
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }

            return new List<Tuple<string, string>>(m_BaseAssetsChains.OrderBy(x => x.Value.Item1).Select(x => Tuple.Create(x.Key, x.Value.Item2)));
        }

        /// <summary>
        /// Returns "" for an unknown asset. The map uses the default comparer, so the lookup is
        /// case-sensitive.
        /// </summary>
        public string GetBaseAssetChain(string asset)
        {
            if (!IsBaseAssetsInitialized())
            {
                InitBaseAssets();
            }

            Tuple<int, string> chain;
            if (!m_BaseAssetsChains.TryGetValue(asset, out chain))
            {
                return "";
            }

            return chain.Item2;
        }

        public bool IsBaseAssetsInitialized()
        {
            return m_BaseAssetsChains.Count != 0;
        }

        /// <summary>
        /// Forces a rebuild on the next read. OnHierarchyChanged clears the map the same way.
        /// </summary>
        public void ClearBaseAssets()
        {
            m_BaseAssetsChains.Clear();
        }

        #endregion Base Assets

        public string Options
        {
            get
            {
                return null;
            }
        }

        internal LanralinInfoClient LanralinInfo
        {
            get
            {
                return m_LanralinInfo;
            }
        }

        internal RTServiceClient LanralinRT
        {
            get
            {
                return m_LanralinRT;
            }
        }

        public GetSpreadDataHelper SpreadHelper
        {
            get
            {
                return m_SpreadHelper;
            }
        }

        internal SpreadServiceClient Spread
        {
            get
            {
                return m_Spread;
            }
        }

        internal LanralinHistService LanralinHist
        {
            get
            {
                return m_LanralinHist;
            }
        }

        internal NewsService NewsService
        {
            get
            {
                return m_NewsService;
            }
        }

        internal LanralinDayService LanralinDayService
        {
            get
            {
                return m_LanralinDayService;
            }
        }

        internal WebMiscClient WebMisc
        {
            get
            {
                return m_WebMisc;
            }
        }

        internal CoreHubClient CoreHub
        {
            get
            {
                return m_CoreHub;
            }
        }

        internal LanralinSessionClient SessionClient
        {
            get
            {
                return m_SessionClient;
            }
        }

        internal LanralinTradeService LanralinTrade
        {
            get
            {
                return m_LanralinTrade;
            }
        }

        /// <summary>
        /// Values below 5 are raised to 5; setting 2 stores 5.
        /// </summary>
        public int MaxItemSearchResult
        {
            get
            {
                return m_MaxItemSearchResult;
            }
            set
            {
                m_MaxItemSearchResult = Math.Max(5, value);
            }
        }

        public int SpreadNicDuration
        {
            get;
            set;
        }

        public bool ClientOnly
        {
            get
            {
                return true;
            }
        }

        public double CoreVersion
        {
            get
            {
                return m_CoreVersion;
            }
        }

        public string UserId
        {
            get
            {
                return m_UserId;
            }
            set
            {
                m_UserId = value;
            }
        }

        public string LoginToken
        {
            get
            {
                return m_LoginToken;
            }
        }

        public ConnectionStatus GetConnectionStatus()
        {
            return m_ConnectionStatus;
        }

        /// <summary>
        /// Returns "" outside dealer mode or before the helper exists; otherwise returns the error
        /// text recorded by the helper.
        /// </summary>
        public string GetInternetConnectionLastError()
        {
            if(string.IsNullOrEmpty(m_IISUrl) || m_Helper == null)
            {
                return "";
            }

            return m_Helper.ConnectionError;
        }

        /// <summary>
        /// The version is reset together with the status, so IsRequiredVersion fails for every
        /// positive minimum until SetConnectedCoreInfo reads a new version.
        /// </summary>
        void SetDisconnected()
        {
            m_ConnectionStatus = ConnectionStatus.None;
            m_CoreVersion = -1;
        }

        /// <summary>
        /// Runs while the status is still Connecting. GetCoreInfo(true) bypasses the Online check
        /// and supplies the version that InitItemsCache needs. The item cache is refilled before
        /// going Online because InitItemsCache checks only the version. The field cache comes
        /// after, because InitFieldsCache refuses to run unless Online. All clusters are then
        /// re-queued for new ids, and registered users hear of the connection last.
        /// </summary>
        void SetConnected()
        {
            Logger.WriteInfo("Set connection status to online");

            XElement elm = GetCoreInfo(true);
            if (elm != null)
            {
                SetConnectedCoreInfo(elm);
            }
            
            ResetItemsCache();
            m_ConnectionStatus = ConnectionStatus.Online;
            ResetFieldsCache();
            RefreshAllClusters();
            m_AccountNamesCache.Clear();

            // If a downloads keep-alive timer was started, it is stopped and the flag reset, so
            // the next StartDownload creates a fresh timer.
            if (!m_NeedSetDownloadsTimer)
            {
                m_DownloadsKeepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_NeedSetDownloadsTimer = true;
            }

            // Users are copied under the lock and called outside it, so an OnConnected handler can
            // register or unregister users without deadlocking.
            ICoreClientBase[] users = null;
            lock (m_CoreUsers)
            {
                users = new ICoreClientBase[m_CoreUsers.Count];
                m_CoreUsers.CopyTo(users);
            }

            foreach (ICoreClientBase user in users)
            {
                user.OnConnected();
            }
        }

        /// <summary>
        /// Used as a one-shot timer: it is disarmed while DoCheckConnection runs and re-armed for
        /// one second after it returns, so checks never overlap, however long a login takes.
        /// </summary>
        void CheckConnectionTimer(object state)
        {
            m_ConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DoCheckConnection();
            m_ConnectionTimer.Change(1000, Timeout.Infinite);        
        }

        /// <summary>
        /// Any one of these clients in the Faulted state causes a full rebuild of all clients on
        /// the next connection tick.
        /// </summary>
        bool IsAnyServiceFaulted()
        {
            return (m_LanralinRT.State == CommunicationState.Faulted ||
                m_Spread.State == CommunicationState.Faulted ||
                m_LanralinHist.State == CommunicationState.Faulted ||
                m_SessionClient.State == CommunicationState.Faulted ||
                m_AlertClient.State == CommunicationState.Faulted ||
                m_WebMisc.State == CommunicationState.Faulted ||
                m_LanralinTrade.State == CommunicationState.Faulted ||
                m_CoreHub.State == CommunicationState.Faulted ||
                m_LanralinInfo.State == CommunicationState.Faulted ||
                m_LanralinDayService.State == CommunicationState.Faulted ||
                m_NewsService.State == CommunicationState.Faulted);
        }

        /// <summary>
        /// Disconnects at once, so Online-gated calls stop, and leaves the rebuild to the next
        /// connection tick.
        /// </summary>
        void SetNeedReinit()
        {
            SetDisconnected();
            m_NeedReinit = true;
        }

        /// <summary>
        /// One step of the connection state machine, called every second. It rebuilds the clients
        /// if needed, polls GetStatus, and logs in when the core becomes reachable while this
        /// client is not yet Online.
        /// </summary>
        void DoCheckConnection()
        {
            // Skipped while a rebuild runs on another thread, and before the first
            // InitAllServices.
            if (OnReinitServices || m_LanralinInfo == null)
            {
                return;
            }

            if (m_NeedReinit || IsAnyServiceFaulted())
            {
                if (m_NeedReinit)
                {
                    Logger.WriteInfo("about to reinit services");
                }
                else
                {
                    LogFaultedServices();
                    Logger.WriteError("Service(s) faulted. Trying to reconnect");
                }

                // The flag is cleared before rebuilding. A failing InitAllServices calls
                // SetNeedReinit, which sets it again so the next tick retries.
                m_NeedReinit = false;
                ReinitServices();
                return;
            }

            LanralinCoreStatus status;
            try
            {
                if(DEBUG && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    Logger.WriteVerbose("CheckConnectionTimer before GetStatus");
                }
                
                status = m_LanralinInfo.GetStatus();
                
                if (DEBUG && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    Logger.WriteVerbose("CheckConnectionTimer after GetStatus {0}", status);
                }
                
                // OK while not Online only moves to Connecting; when already Online the status
                // stays Online and the method returns below. A non-OK status while disconnected
                // leaves None.
                if (status == LanralinCoreStatus.OK && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    m_ConnectionStatus = ConnectionStatus.Connecting;
                }
            }
            catch (Exception)
            {
                // A failed status call marks a rebuild for the next tick instead of retrying here.
                m_NeedReinit = true;
                m_ConnectionStatus = ConnectionStatus.None;        
            }

            if(m_ConnectionStatus == ConnectionStatus.None)
            {
                return;
            }

            // Only the Connecting state goes on to log in; Online and None have returned by this
            // point.
            if(m_ConnectionStatus != ConnectionStatus.Connecting)
            {
                return;
            }

            if(m_OnExit)
            {
                return;
            }           
 
            //not connected we need to login to core
            
            if(m_LoginToken == "")
            {
                m_SessionId = null;
                SetConnected();
                return;
            }

            Logger.WriteInfo("login with user {0}", m_UserId);

            string ret = null;

            try
            {
                // Login exceptions are logged and rethrown out of the timer callback, and the
                // re-arm in CheckConnectionTimer does not run.
                ret = m_SessionClient.Login(m_UserId, m_LoginToken);
            }
            catch(Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            if (ret == null || ret.StartsWith("!error!"))
            {
                m_SessionId = null;
                Logger.WriteError("Error login to core: {0}", ret == null? "null" : ret);

                string errMsg;
                if(ret == null)
                {
                    errMsg = "Cant Login to Core - unknown error";
                }
                else
                {
                    // Removes "!error!" and an optional code segment. "!error!TOK!no token"
                    // becomes "no token", giving "Cant Login to Core - error no token".
                    ret = ret.RxReplace(@"^!error!([^!]+!)?(.*)$", "$2");
                    errMsg = string.Format("Cant Login to Core - error {0}", ret);
                }

                if (m_CoreMainClient != null)
                {
                    m_CoreMainClient.OnCoreLoginError(errMsg);
                }

                SetNeedReinit();
                return;
            }

            // An empty reply gives an empty session id. An all-digit reply is an old-style session
            // id used as is. Any other reply makes the session id the hash of the login token,
            // matching what TokenTimer computes after a renewal.
            if(ret == "")
            {
                m_SessionId = "";
            }
            else if(m_LoginToken == null)
            {
                m_SessionId = null;
            }
            else if(ret.RxIsMatch(@"^\d+$"))
            {
                //old core
                m_SessionId = ret;
                m_OldSessionId = true;
            }
            else
            {
                m_SessionId = LanralinSecure.Security.CalcTokenHash(m_LoginToken).ToString();
                m_OldSessionId = false;
            }

            SetConnected();
        }

        /// <summary>
        /// Logs each faulted client by name, including m_LanralinRT2.
        /// </summary>
        void LogFaultedServices()
        {
            if(m_LanralinRT.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinRT is faulted");
            if(m_LanralinRT2.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinRT2 is faulted");
            if(m_Spread.State == CommunicationState.Faulted)
                Logger.WriteError("Spread is faulted");
            if(m_LanralinHist.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinHist is faulted");
            if (m_LanralinDayService.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinDayService is faulted");
            if(m_SessionClient.State == CommunicationState.Faulted)
                Logger.WriteError("sessionClient is faulted");
            if(m_AlertClient.State == CommunicationState.Faulted)
                Logger.WriteError("AlertClient is faulted");
            if(m_WebMisc.State == CommunicationState.Faulted)
                Logger.WriteError("WebMisc is faulted");
            if(m_LanralinTrade.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinTrade is faulted");
            if(m_LanralinInfo.State == CommunicationState.Faulted)
                Logger.WriteError("LanralinInfo is faulted");
            if(m_CoreHub.State == CommunicationState.Faulted)
                Logger.WriteError("CoreHub is faulted");
            if(m_NewsService.State == CommunicationState.Faulted)
                Logger.WriteError("NewsService is faulted");
        }        
        
        /// <summary>
        /// Opens a temporary info client on the given base address and asks for the status. The
        /// client is aborted on every path, and any exception gives false.
        /// </summary>
        public bool TestConnection(string uri)
        {
            LanralinInfoClient infoSrv = null;
            try
            {
                NetTcpBinding bind;
                EndpointAddress ed;
                GetServiceInfo(uri + "/Lanralin/Core/LanralinInfo", out bind, out ed);
                infoSrv = new Lanralin.CoreClient.Services.LanralinInfoClient(bind, ed);
                LanralinCoreStatus status = infoSrv.GetStatus();
                infoSrv.Abort();
                if (status == LanralinCoreStatus.OK)
                {
                    return true;
                }
            }
            catch
            {
                if (infoSrv != null)
                {
                    infoSrv.Abort();
                }
            }

            return false;
        }

        /// <summary>
        /// Logs in with a freshly built internal token to check that the user can reach the given
        /// core. On success the session is disconnected at once; on failure the core's reply
        /// (possibly null) goes back in errMsg. Exceptions from Login reach the caller.
        /// </summary>
        public bool PingCoreUrl(string url, string userid, string software, string version, out string errMsg)
        {
            NetTcpBinding bind;
            EndpointAddress ed;
            GetServiceInfo(url + "/Lanralin/Core/LanralinSession", out bind, out ed);
            LanralinSessionClient sessionClient = new Lanralin.CoreClient.Services.LanralinSessionClient(bind, ed);

            errMsg = "";

            // The token expires m_RemoteTokenDuration after now; the default is five minutes.
            CoreToken token = new CoreToken("internal", userid, url, software, version, Lanralin.Misc.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration));
            string tokenStr = token.ToString(false);
            
            string ret = sessionClient.Login(userid, tokenStr);

            bool success = ret != null && !ret.StartsWith("!error!");

            if (success)
            {
                sessionClient.Disconnect(tokenStr);
            }
            else
            {
                errMsg = ret;
            }

            sessionClient.Abort();
            return success;
        }

        public void SetRemoteTokenDuration(TimeSpan ts)
        {
            m_RemoteTokenDuration = ts;
        }

        /// <summary>
        /// Picks the login token, then creates one client per service path under the core URL. In
        /// dealer mode the token comes from GetTokenFromDealer, which can also replace m_CoreUrl.
        /// With a user and no dealer a local CoreToken is built. With neither the token is "".
        /// Returns false without creating clients when the URL or token is unusable.
        /// </summary>
        bool InitAllServices()
        {
            if (!String.IsNullOrEmpty(m_IISUrl))
            {
                m_LoginToken = GetTokenFromDealer(m_IISUrl, m_OriginalCoreUrl, m_UserId, m_Password, m_Software, m_Version, Lanralin.Misc.Misc.GetUserMachineInfo());
                // When the dealer named a Toren server, the token must parse with a non-empty Id.
                // Otherwise the Toren address and token id are cleared and initialization fails.
                if(m_LoginToken != null && m_TorenUrl != null)
                {
                    string err;
                    Token tok = Token.Parse(m_LoginToken, new Security.Config(), out err);
                    if(!String.IsNullOrEmpty(err) || null == tok || String.IsNullOrEmpty(tok.Id))
                    {
                        m_Helper.ConnectionError = "Could not connect to Toren";
                        Logger.WriteError("Could not connect to Toren {0}", String.IsNullOrEmpty(err) ? "" : err);
                        m_TorenUrl = null;
                        m_TokenId = null;
                        return false;
                    }
                    m_TokenId = tok.Id;
                }
            }
            else if(!string.IsNullOrEmpty(m_UserId))
            {
                CoreToken token = new CoreToken("internal", m_UserId, m_CoreUrl, m_Software, m_Version, Lanralin.Misc.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration));
                m_LoginToken = token.ToString(false);
            }
            else
            {
                m_LoginToken = "";
            }

            // A null core URL, a null token or an error token disconnects, sets the reinit flag
            // for the next tick and returns false.
            if (m_CoreUrl == null || m_LoginToken == null || m_LoginToken.RxIsMatch("!error!"))
            {
                SetNeedReinit();
                return false;
            }

            string crUrl = m_CoreUrl;
            // An empty core URL falls back to the local default address.
            if (crUrl == "")
            {
                crUrl = "net.tcp://localhost:4070";
            }

            NetTcpBinding bind;
            EndpointAddress ed;

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinInfo", out bind, out ed);
            m_LanralinInfo = new LanralinInfoClient(bind, ed);

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinSession", out bind, out ed);
            m_SessionClient = new LanralinSessionClient(bind, ed);
        
            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinRT", out bind, out ed);
            m_LanralinRT = new RTServiceClient(bind, ed);
            // Both RT clients share the same binding and address objects.
            m_LanralinRT2 = new RTServiceClient(bind, ed);

            // Raises the serializer item limit on every RT operation; the same is done below for
            // the history, day and trade clients.
            OperationDescriptionCollection ops = m_LanralinRT.Endpoint.Contract.Operations;
            foreach (OperationDescription op in ops)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            ops = m_LanralinRT2.Endpoint.Contract.Operations;
            foreach (OperationDescription op in ops)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinSpread", out bind, out ed);
            m_Spread = new Lanralin.CoreClient.Services.SpreadServiceClient(bind, ed);

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinHist", out bind, out ed);
            m_LanralinHist = new Lanralin.CoreClient.Services.LanralinHistService(bind, ed);
            ops = m_LanralinHist.Endpoint.Contract.Operations;
            foreach (OperationDescription op in ops)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinDay", out bind, out ed);
            m_LanralinDayService = new LanralinDayService(bind, ed);
            ops = m_LanralinDayService.Endpoint.Contract.Operations;
            foreach (OperationDescription op in ops)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinWebMisc", out bind, out ed);
            m_WebMisc = new Lanralin.CoreClient.Services.WebMiscClient(bind, ed);
            
            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinTrade", out bind, out ed);
            m_LanralinTrade = new Lanralin.CoreClient.Services.LanralinTradeService(bind, ed);
            ops = m_LanralinTrade.Endpoint.Contract.Operations;
            foreach (OperationDescription op in ops)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
            }

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinAlert", out bind, out ed);
            m_AlertClient = new Lanralin.CoreClient.Services.AlertServiceClient(bind, ed);

            GetServiceInfo(crUrl + "/Lanralin/Core/CoreHub", out bind, out ed);
            m_CoreHub = new Lanralin.CoreClient.Services.CoreHubClient(bind, ed);

            GetServiceInfo(crUrl + "/Lanralin/Core/LanralinNews", out bind, out ed);
            m_NewsService = new NewsService(bind, ed);
            return true;
        }

        public string CoreUrl
        {
            get
            {
                return m_CoreUrl;
            }
        }

        public string IISUrl
        {
            get
            {
                return m_IISUrl;
            }
        }

        public string TorenUrl
        {
            get
            {
                return m_TorenUrl;
            }
        }

        public string TokenId
        {
            get
            {
                return m_TokenId;
            }
        }

        public string GetChatUrl()
        {
            if (!String.IsNullOrEmpty(m_IISUrl))
            {
                return m_ChatUrl;
            }

            return GetCoreProperty("ChatServerUrl");
        }

        public string GetRssUrl()
        {
            if (!String.IsNullOrEmpty(m_IISUrl))
            {
                return m_RssUrl;
            }

            return GetCoreProperty("RssServiceUrl");
        }

        /// <summary>
        /// Returns the core's HTTP base ending in "Lanralin/Core/". In dealer mode with a
        /// dealer-given URL, that URL is used. Otherwise the port of m_CoreUrl is replaced by
        /// m_CoreHttpPort and the scheme cleared. Returns null when the core reported no HTTP port
        /// or no core URL is set.
        /// </summary>
        public string GetCoreHttpUrl()
        {
            string url = null;
            if(!string.IsNullOrEmpty(m_IISUrl) && m_CoreHttpUrl != null)
            {
                url = m_CoreHttpUrl;
            }
            else
            {
                if(m_CoreHttpPort == -1 || string.IsNullOrEmpty(m_CoreUrl))
                {
                    return null;
                }
                
                url = (new UriBuilder(m_CoreUrl) {Port = m_CoreHttpPort, Scheme = ""}).ToString();
            }
        
            if(!url.EndsWith("/"))
            {
                url += "/";
            }
        
            url += "Lanralin/Core/";
            return url; 
        }
        
        public string GetCorePath(string folder)
        {
            if(Path.IsPathRooted(folder)) return folder;
            string core = m_CoreUrl.ToLower();
            core = core.RxReplace(@"net.tcp://(.*?):\d+$", "$1");
            core = @"\\" + core + @"\lanralinCore";
            return Path.Combine(core, folder);
        }

        /// <summary>
        /// In local user mode (no dealer, user set) the token is rebuilt when it is missing, fails
        /// to parse or expires within 15 seconds, and m_SessionId is cleared. After that, a
        /// new-style login with no session id sends the token itself; otherwise the stored session
        /// id or hash is sent.
        /// </summary>
        public string SessionId
        {
            get
            {
                if(string.IsNullOrEmpty(m_IISUrl) && !string.IsNullOrEmpty(m_UserId))
                {
                    bool renew = true;
                    if(m_LoginToken != null)
                    {
                        string err;
                        Token token = Token.Parse(m_LoginToken, new Security.Config(), out err);
                        if(string.IsNullOrEmpty(err) && token != null)
                        {
                            DateTime now = DateTime.Now;
                            // Example: a token expiring at 10:00:20 is kept at 10:00:04 and
                            // rebuilt at 10:00:06.
                            if(now.AddSeconds(15) < token.ExpiresAt)
                            {
                                renew = false;
                            }
                        }
                    }

                    if(renew)
                    {                            
                        CoreToken token = new CoreToken("internal", m_UserId, m_CoreUrl, m_Software, m_Version, Lanralin.Misc.Misc.GetUserMachineInfo(), DateTime.Now.Add(m_RemoteTokenDuration));
                        m_LoginToken = token.ToString(false);
                        m_SessionId = null;
                    }
                }
                
                if(m_SessionId == null && !m_OldSessionId && m_LoginToken != null)
                {
                    return m_LoginToken;
                }
                return m_SessionId;
            }            
        }

        /// <summary>
        /// One-time setup. It stores the parameters, builds the clients and starts the connection
        /// timer, the four polling threads and the keep-alive timers. If the clients cannot be
        /// built, m_CoreUrl is reset to null so Initialize may be called again.
        /// </summary>
        public bool Initialize(string iis, string uri, string userid, string password, string software, string version, int updInterval, string clientDownDir)
        {
            Logger.WriteInfo("Initializing core client with: iis={0} uri={1} user={2} software={3} interval={4} downdir={5}", 
                iis == null? "null" : iis, 
                uri == null ? "null" : uri,
                userid == null? "null" : userid,
                software == null ? "null" : software,
                updInterval, 
                clientDownDir == null ? "null" : clientDownDir);

            if(m_CoreUrl != null)
            {
                throw new Exception("CoreClient multiple initialization forbidden");
            }

            m_CoreUrl = uri;
            m_OriginalCoreUrl = m_CoreUrl;
            m_IISUrl = iis;
            m_UserId = userid;
            m_Password = password;
            m_Software = software;
            m_Version = version;
            UpdatesInterval = updInterval;
            m_ClientDownDir = clientDownDir;
            
            if (!InitAllServices())
            {
                Logger.WriteError("Failed to init services");
                m_CoreUrl = null;
                return false;
            }

            Logger.WriteVerbose("CoreClient.Initialize - after init wcf services");
            
            TimerCallback checkTimerCallback = new TimerCallback(CheckConnectionTimer);
            // Due at once with no period; CheckConnectionTimer re-arms it after each check.
            m_ConnectionTimer = new System.Threading.Timer(checkTimerCallback, null, 0, Timeout.Infinite);           
                           
            m_ClusterUpdatesThread = new System.Threading.Thread(new System.Threading.ThreadStart(DoClusterUpdates));
            m_ClusterUpdatesThread.IsBackground = true;
            m_ClusterUpdatesThread.Name = "Core Clusters Manager";
            m_ClusterUpdatesThread.Start();
            
            StartLanralinHistThread();
            StartTradesThread();

            StartCoreInfoThread();

            TimerCallback callback = new TimerCallback(KeepLanralinDayAlive);
            // The day and spread keep-alives first fire after a minute and re-arm themselves every
            // minute after that.
            m_LanralinDayTimer = new System.Threading.Timer(callback, null, 60000, Timeout.Infinite);

            callback = new TimerCallback(KeepSpreadAlive);
            m_SpreadTimer = new System.Threading.Timer(callback, null, 60000, Timeout.Infinite);
            
            // get account names
            callback = new TimerCallback(GetAccountNameTimer);
            // Created disarmed; GetAccountName arms it when it queues an id.
            m_AccNameTimer = new System.Threading.Timer(callback, null, Timeout.Infinite, Timeout.Infinite);

            return true;
        }     

        /// <summary>
        /// Asks the dealer helper for a login token and the service addresses. The helper fills the
        /// dictionary passed by ref. The core address comes from "CoreUrl", replaced by coreUrl
        /// when that is given. Empty values become null. Only a token that parses as a CoreToken
        /// commits the addresses, starts the 60-second renewal timer and starts downloads. The
        /// token is returned in every case, so InitAllServices decides what a null or error token
        /// means.
        /// </summary>
        private string GetTokenFromDealer(string iisUrl, string coreUrl, string userId, string password, string software, string version, string machine)
        {
            // Any previous renewal timer is disposed first, so a reinit never leaves two renewals
            // running.
            if(m_TokenTimer != null)
            {
                m_TokenTimer.Dispose();
            }

            m_TokenTimer = null;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("coretcp", null);
            dict.Add("torentcp", null);
            dict.Add("downloads", null);
            dict.Add("corehttp", null);
            dict.Add("chathttp", null);
            dict.Add("chat", null);
            dict.Add("cliup", null);
            dict.Add("downhash", null);
            dict.Add("downfiles", null);
            dict.Add("downhost", null);
            dict.Add("rss", null);
            dict.Add("fixexports", null);

            if (m_Helper == null)
            {
                m_Helper = new LanralinDealerHelper(WebProxyMode);
            }

            // Downloads started for a previous token are stopped before asking for a new one, and
            // restarted below only after a good token.
            m_Helper.EndDownloads();

            string token = m_Helper.GetToken(iisUrl, userId, password, software + " v" + version, machine, ref dict);

            Logger.WriteVerbose("Dealer GetToken returned: {0}", token == null? "null" : "token");

            string core;
            // Without a core address the token is returned but no address is changed and no
            // renewal timer is started.
            if(!dict.TryGetValue("CoreUrl", out core) || string.IsNullOrEmpty(core))
            {
                Logger.WriteError("bad IIS token - no core to connect to");
                return token;
            }

            if(!string.IsNullOrEmpty(coreUrl))
            {               
                core = coreUrl; //may be the OriginalCoreUrl or a different core if we switched. However, token may still be for old core!
            }

            string corehttp;
            if (!dict.TryGetValue("corehttp", out corehttp) || corehttp == "")
            {
                corehttp = null;
            }

            string toren;
            if(!dict.TryGetValue("TorenUrl", out toren) || toren == "")
            {
                toren = null;   
            }

            string chat;
            if(!dict.TryGetValue("chat", out chat) || chat == "")
            {
                chat = null;
            }

            string rss;
            if (!dict.TryGetValue("rss", out rss) || rss == "")
            {
                rss = null;
            }

            string downloads;
            if(!dict.TryGetValue("downloads", out downloads) || downloads == "")
            {
                downloads = null;
            }

            CoreToken tokenObj;
            if (token != null && CoreToken.TryParse(token, out tokenObj, true))
            {
                Logger.WriteVerbose("IIS token ok. core to connect is {0} toren to connect is {1} chat to connect is {2}", core, toren, chat);
                m_CoreUrl = core;
                m_CoreHttpUrl = corehttp;
                m_TorenUrl = toren;
                m_ChatUrl = chat;
                m_RssUrl = rss;

                m_TokenTimer = new System.Threading.Timer(TokenTimer, null, 60000, Timeout.Infinite);

                if (downloads != null)
                {
                    m_Helper.StartDownloads(downloads, userId, m_ClientDownDir);
                }

                return token;
            }
            else
            {
                Logger.WriteError("bad IIS token - null/parse error");
                return token;
            }
        }

        private string RefreshDealerToken(string iisUrl, string oldToken)
        {
            Logger.WriteVerbose("Dealer RenewToken");
            return m_Helper.RenewToken(iisUrl, oldToken);
        }

        /// <summary>
        /// Renews the dealer token once a minute. An error reply rebuilds all clients and passes
        /// the error token on so the user sees a message. A reply that is not a valid token only
        /// flags a reinit. A valid token is sent to the core's RenewToken, after which the session
        /// hash is recomputed. The timer is re-armed only after a full success; failure paths rely
        /// on GetTokenFromDealer creating a new timer during the rebuild.
        /// </summary>
        private void TokenTimer(object state)
        {
            m_TokenTimer.Change(Timeout.Infinite, Timeout.Infinite);

            string token = RefreshDealerToken(m_IISUrl, m_LoginToken);

            Logger.WriteVerbose("IIS RenewToken returned: {0}", token == null? "null" : "token");
            if(token != null && token.RxIsMatch(@"^!error!"))
            {
                Logger.WriteError("Token renewal failed. mesg={0}. iis={1} user={2}", token, m_IISUrl, m_UserId);
                //must stop timer first since in reconnect we call GetTokenFromDealer which has m_TokenTimer.Dispose()
                //if it stays here it may call the timer before returning from TokenTimer()
                m_ConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                ReinitServices(token);
                m_ConnectionTimer.Change(0, Timeout.Infinite);
                return;
            }

            CoreToken tokObj;
            if (token == null || !CoreToken.TryParse(token, out tokObj, true))
            {
                Logger.WriteError("Renew token returned bad token {0} from {1} for {2}", token == null ? "null" : token, m_IISUrl, m_UserId);
                SetNeedReinit();
                return;
            }                    
            
            try
            {
                // With m_SessionId cleared and the new token stored, SessionId returns the new
                // token itself for a new-style session. An old-style session keeps its numeric id.
                if (!m_OldSessionId)
                {
                    m_SessionId = null;
                }
                m_LoginToken = token;

                string ret = m_SessionClient.RenewToken(SessionId, token);
                // The core answers "" or "ok" on success; anything else flags a reinit.
                if(ret != "" && ret != "ok")
                {
                    Logger.WriteError("Failed to renew token in core: " + ret);
                    SetNeedReinit();
                    return;
                }

                Logger.WriteVerbose("IIS token renewal ok");
                if(!m_OldSessionId)
                {
                    m_SessionId = LanralinSecure.Security.CalcTokenHash(token).ToString();
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Failed to renew token in core/toren");
                SetNeedReinit();
                return;
            }

            m_TokenTimer.Change(60000, Timeout.Infinite);
        }

        // used for background login, assumes comm in download was working fine    
        public bool ReinitConnection(string iis, string uri, string userid, string software, string password)      
        {
            Logger.WriteInfo("Reinit connection: iis={0}({1}) core={2}({3}) user={4}({5})", m_IISUrl, iis, m_CoreUrl, uri, m_UserId, userid);
            m_IISUrl = iis;
            m_CoreUrl = uri;
            m_OriginalCoreUrl = m_CoreUrl;
            m_UserId = userid;
            m_Password = password;
            return ReinitServices();            
        }

        /// <summary>
        /// Aborts every client immediately, without a graceful close.
        /// </summary>
        private void AbortAllServices()
        {
            m_LanralinInfo.Abort();
            m_LanralinRT.Abort();
            m_LanralinRT2.Abort();
            m_Spread.Abort();
            m_AlertClient.Abort();
            m_SessionClient.Abort();
            m_LanralinHist.Abort();
            m_WebMisc.Abort();
            m_LanralinTrade.Abort();
            m_LanralinDayService.Abort();
            m_CoreHub.Abort();
            m_NewsService.Abort();
        }

        private bool ReinitServices()
        {
            return ReinitServices(m_LoginToken);
        }

        public bool OnReinitServices
        {
            get
            {
                return m_OnReinitServices;
            }
            private set
            {
                m_OnReinitServices = value;
            }
        }

        /// <summary>
        /// Rebuilds all clients under the OnReinitServices guard. A concurrent call returns false
        /// and does nothing. The clients are aborted and the state set to disconnected before the
        /// rebuild, so the next successful tick logs in again. An error token shows the main client
        /// a Hebrew message, with extra lines naming the user when the error is "!error!TOK!no
        /// token".
        /// </summary>
        private bool ReinitServices(string token)
        {
            if (OnReinitServices)
            {
                return false;
            }

            OnReinitServices = true;

            Logger.WriteWarning("Reconnecting to core - reinit services");

            AbortAllServices();
            SetDisconnected();
            
            if (token != null && token.RxIsMatch("!error!"))
            {
                string msg = "לחץ על אישור על מנת להתחבר מחדש";
                if (token == "!error!TOK!no token")
                {
                    msg = string.Format("המשתמש {0} נותק מהמערכת", m_UserId) + Environment.NewLine + "(חיבור נוסף ממחשב אחר?)" + Environment.NewLine + msg;
                }

                if (m_CoreMainClient != null)
                {
                    m_CoreMainClient.OnCoreErrorMessage(msg);
                }
            }

            bool success = InitAllServices();
            OnReinitServices = false;

            return success;
        }

        /// <summary>
        /// Does nothing when the URL is unchanged; otherwise switches m_CoreUrl and rebuilds all
        /// clients against it.
        /// </summary>
        public void ChangeCore(string url)
        {
            if (m_CoreUrl == url)
            {
                return;
            }

            Logger.WriteInfo("Changing core to {0}", url);
            m_CoreUrl = url;

            ReinitServices();
        }
        
        /// <summary>
        /// Every service uses the same binding: no security, no reliable session, about 10 MB
        /// limits on buffers, messages and string content, and a ReceiveTimeout of
        /// TimeSpan.MaxValue.
        /// </summary>
        public void GetServiceInfo(string uri, out NetTcpBinding bind, out EndpointAddress ed)
        {
            int packetSz = 9999999;
            ed = new EndpointAddress(uri);
            bind = new NetTcpBinding(SecurityMode.None, false);            
            bind.MaxBufferSize = packetSz;
            bind.MaxReceivedMessageSize = packetSz;
            bind.ReaderQuotas.MaxStringContentLength = packetSz;
            bind.ReceiveTimeout = TimeSpan.MaxValue;
        }

        /// <summary>
        /// A version of 0 passes every check. -1, the disconnected value, fails every positive
        /// minimum.
        /// </summary>
        private bool IsRequiredVersion(double minVersion)
        {
            return (m_CoreVersion == 0 || m_CoreVersion >= minVersion);
        }

        /// <summary>
        /// Ends the core session when the core version allows it. The result starts as NoCommErr,
        /// so calling while not Online logs an error too; the core answers "" on success.
        /// </summary>
        public void DisconnectFromCore()
        {
            if (!IsRequiredVersion(3.31))
            {
                return;
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_SessionClient.Disconnect(SessionId);
                }
            }
            catch (ActionNotSupportedException e)
            {
                Logger.WriteException(e);
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch(Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            if(!String.IsNullOrEmpty(ret))
            {
                Logger.WriteError("Error in DisconnectFromCore: {0}", ret); 
            }
        }

        /// <summary>
        /// Returns CommError when there is no info client or the call throws; no reinit is flagged
        /// here.
        /// </summary>
        public LanralinCoreStatus CoreStatus()
        {
            if (m_LanralinInfo == null)
            {
                return LanralinCoreStatus.CommError;
            }

            LanralinCoreStatus ret = LanralinCoreStatus.CommError;
            try
            {
                ret = m_LanralinInfo.GetStatus();            
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                ret = LanralinCoreStatus.CommError;
            }
            return ret;
        }

        /// <summary>
        /// Returns "" when not Online or on a communication or timeout error, which also flags a
        /// reinit.
        /// </summary>
        public string GetCoreProperty(string pname)
        {
            try
            {
                if (m_LanralinInfo != null && m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinInfo.GetCoreProperty(SessionId, pname);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return string.Empty;
        }

        public string GetCoreUserProperty(string pname)
        {
            try
            {
                if (m_LanralinInfo != null && m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinInfo.GetUserProperty(SessionId, pname);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Sends without checking the connection status. Communication and timeout errors are only
        /// logged; any other exception reaches the caller.
        /// </summary>
        public void ProviderCommand(string cmd)
        {
            if (m_LanralinRT == null)
            {
                return;
            }

            try
            {
                m_LanralinRT.ProviderCommand(cmd);
            }
            catch (CommunicationException)
            {
                Logger.WriteError("Failed to send provider command to core - core is not available. command = {0}", cmd);
            }
            catch(TimeoutException)
            {
                Logger.WriteError("Failed to send provider command to core - core is not available (timeout). command = {0}", cmd);
            }                            
        }

        /// <summary>
        /// Stops the connection timer and sets m_OnExit, so a check still running cannot log in
        /// again after shutdown starts.
        /// </summary>
        public void SetDisconnectedOnExit()
        {
            if(m_ConnectionTimer != null)
            {
                m_ConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);    
            }
                        
            m_OnExit = true;
            SetDisconnected();
        }

        /// <summary>
        /// With closeCore set, sends the "exit" provider command before dropping every channel.
        /// </summary>
        public void ExitCommand(bool closeCore = true)
        {
            Logger.WriteInfo("CoreClient.ExitCommand");
            SetDisconnectedOnExit();

            if (closeCore)
            {
                ProviderCommand("exit");
            }
            AbortAllServices();
        }

        /// <summary>
        /// Throws if the info client was never created. onConnect lets SetConnected read the info
        /// while still Connecting. A null reply flags a reinit and returns null. A communication
        /// failure returns an "Error" element with the text "No Connection" instead.
        /// </summary>
        public XElement GetCoreInfo(bool onConnect = false)
        {
            if (m_LanralinInfo == null)
            {
                throw new AceException("GetCoreInfo LanralinInfo service is unavailable");
            }
            
            XElement ret = new XElement("Error", "No Connection");
            
            try
            {
                if (onConnect || m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinInfo.GetCoreInfo(SessionId);

                    if (ret == null)
                    {
                        Logger.WriteInfo("GetCoreInfo returned null. Will reinit connection.");
                        
                        SetNeedReinit();
                        return null;
                    }
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Adds a user. At most one ICoreMainClient may be registered; a second one throws, and the
        /// first stays.
        /// </summary>
        public void RegisterCoreClientUser(ICoreClientBase user)
        {
            ICoreMainClient c;
            lock (m_CoreUsers)
            {
                m_CoreUsers.Add(user);
                c = user as ICoreMainClient;
                if (c != null)
                {
                    if (m_CoreMainClient != null)
                    {
                        throw new Exception("Cant have more than one main core client registered!");
                    }
                    else
                    {
                        m_CoreMainClient = c;
                    }
                }
            }            
        }

        /// <summary>
        /// Also clears the main client slot when that user is the one leaving.
        /// </summary>
        public void UnRegisterCoreClientUser(ICoreClientBase user)
        {
            lock (m_CoreUsers)
            {
                if (m_CoreUsers.Contains(user))
                {
                    m_CoreUsers.Remove(user);
                }

                if (m_CoreMainClient == user)
                {
                    m_CoreMainClient = null;
                }
            }            
        }

        void StartCoreInfoThread()
        {
            m_CoreInfoThread = new Thread(new ThreadStart(DoCoreInfoUpdate));
            m_CoreInfoThread.IsBackground = true;
            m_CoreInfoThread.Name = "Core Info Manager";
            m_CoreInfoThread.Start();
        }

        public bool IsM2kDataConnected
        {
            get
            {
                return m_IsM2kDataConnected;
            }
            set
            {
                m_IsM2kDataConnected = value;
            }
        }

        public string M2KConnectionMode
        {
            get;
            private set;
        }

        public string M2KTcpServe
        {
            get;
            private set;
        }

        public bool IsCoreUpgrading
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads a date attribute from a child element; a missing element, missing attribute or
        /// unparsable value gives MinValue.
        /// </summary>
        DateTime GetLastUpdate(XElement elm, string node, string att)
        {
            XElement chld = elm.Element(node);
            if(chld == null)
            {
                return DateTime.MinValue;
            }

            var date = chld.Attribute(att);
            if(date == null)
            {
                return DateTime.MinValue;
            }

            DateTime ret;
            if(!DateTimeParser.TryParseExact(date.Value, out ret))
            {
                return DateTime.MinValue;
            }

            return ret;
        }

        /// <summary>
        /// Applies one core info element. It refreshes the m2k state, the upgrade flag and the
        /// history database settings. Hierarchy, UDF and account stamps are compared with the last
        /// ones to trigger reloads, and permissions are handed to SetThubPerms.
        /// </summary>
        void SetCoreInfo(XElement elm)
        {
            if (elm == null)
            {
                return;
            }

            bool isConnected = true;
            string mode = "thub_tcp";
            string tcpServer = "";
            XElement m2k = elm.Element("m2k");
            // Without an m2k element the defaults are applied: connected, "thub_tcp" and no
            // server.
            if (m2k != null)
            {
                XAttribute att = m2k.Attribute("M2kDataConnected");
                if(att != null)
                {
                    // A value that does not parse sets isConnected to false, because TryParse
                    // writes false to its out argument on failure.
                    Boolean.TryParse(att.Value, out isConnected);
                }

                att = m2k.Attribute("M2kConnectionMode");
                if(att != null)
                {
                    mode = att.Value;
                }

                att = m2k.Attribute("M2kTcpServer");
                if(att != null)
                {
                    tcpServer = att.Value;
                }
            }

            IsM2kDataConnected = isConnected;
            M2KConnectionMode = mode;
            M2KTcpServe = tcpServer;

            XElement upgrade = elm.Element("Upgrade");
            if(upgrade != null)
            {
                XAttribute att = upgrade.Attribute("OnUpgrade");
                bool onUpgrade = false;

                // The upgrade flag changes only when the attribute is present and parses;
                // otherwise the previous value stays.
                if (att != null && Boolean.TryParse(att.Value, out onUpgrade))
                {
                    IsCoreUpgrading = onUpgrade;
                }
            }

            DateTime hierChange = GetLastUpdate(elm, "hier", "HierarchyChanged");
            // The first stamp is only recorded. A later different stamp fires OnHierarchyChanged:
            // MinValue then T1 records T1, and T1 then T2 fires.
            if(m_LastHierChanged == DateTime.MinValue)
            {
                m_LastHierChanged = hierChange;
            }
            else if(m_LastHierChanged != hierChange)
            {
                m_LastHierChanged = hierChange;
                OnHierarchyChanged();
            }

            DateTime udfChange = GetLastUpdate(elm, "userformula", "LoadedAt");
            // Unlike the hierarchy stamp, the first UDF stamp read also resets the field cache,
            // because any difference from MinValue counts.
            if(m_LastUdfChanged != udfChange) 
            {
                m_LastUdfChanged = udfChange;
                ResetFieldsCache();    
            }

            DateTime accChange = GetLastUpdate(elm, "Account", "Update");
            if(m_LastAccountsChanged == DateTime.MinValue)
            {
                m_LastAccountsChanged = accChange;
            }
            else if(m_LastAccountsChanged != accChange)
            {
                m_LastAccountsChanged = accChange;
                OnAccountsChanged();
            }

            SetThubPerms(elm.Element("perms"));

            var lanralinHist = elm.Element("LanralinHist");
            if (lanralinHist != null)
            {
                var att = lanralinHist.Attribute("Connectiontype");
                LanralinHistDbType = "";
                if (att != null)
                {
                    LanralinHistDbType = att.Value;
                }

                IsNetLanralinHistDb = false;
                var att1 = lanralinHist.Attribute("UseNetConnection");
                if (att1 != null)
                {
                    bool b;
                    if (!Boolean.TryParse(att1.Value, out b))
                    {
                        b = false;
                    }
                    IsNetLanralinHistDb = b;
                }
            }
        }

        /// <summary>
        /// The set is empty until the core info first supplies a perms element, so every check
        /// fails before then.
        /// </summary>
        public bool AllowPermission(int p)
        {
            return m_ThubPerms.Contains(p);
        }

        /// <summary>
        /// Parses the "Allowed" list of numbers separated by ';', skipping entries that are not
        /// integers: "3;7;x;7" gives {3, 7}. A missing element or attribute keeps the current set.
        /// On a change, OnPermissionsChanged runs before the new set is stored, so AllowPermission
        /// still answers from the old set during those callbacks.
        /// </summary>
        void SetThubPerms(XElement el)
        {
            if (el == null)
            {
                return;
            }

            XAttribute att = el.Attribute("Allowed");
            if(att == null || att.Value == null)
            {
                return;
            }

            string[] perms = att.Value.Split(';');
            HashSet<int> hs = new HashSet<int>();
            int i;
            foreach (string s in perms)
            {
                if(Int32.TryParse(s, out i))
                {
                    hs.Add(i);
                }
            }

            if(PermsChanged(m_ThubPerms, hs))
            {
                OnPermissionsChanged();
            }
            m_ThubPerms = hs;
        }

        /// <summary>
        /// Sets have no duplicates, so equal counts plus every p0 value being in p1 means the sets
        /// are equal.
        /// </summary>
        bool PermsChanged(HashSet<int> p0, HashSet<int> p1)
        {
            if(p0.Count != p1.Count)
            {
                return true;
            }
            foreach(int v in p0)
            {
                if(!p1.Contains(v))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Empties every cache and pending list, unlike the Reset methods, which carry cached keys
        /// forward. Users are then notified outside the users lock.
        /// </summary>
        private void OnPermissionsChanged()
        {
            ClearAllCache();

            ICoreClientBase[] users = null;
            lock (m_CoreUsers)
            {                
                users = new ICoreClientBase[m_CoreUsers.Count];
                m_CoreUsers.CopyTo(users);
            }

            foreach(ICoreClientBase user in users)
            {                
                user.OnPermissions();
            }
        }

        public bool IsNetLanralinHistDb
        {
            get;
            private set;
        }

        public string LanralinHistDbType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gives every registered cluster a new placeholder id and queues it, so DoClusterUpdates
        /// asks the core for fresh ids. The queue is cleared first, which drops pending clusters
        /// that are not registered. Old core ids are not sent for deletion.
        /// </summary>
        public void RefreshAllClusters()
        {
            lock (SyncObject)
            {
                m_ClustersToRefreshQueue.Clear();
                foreach(ClientCluster cluster in m_Clusters)
                {
                    cluster.ClusterId = GetNoClusterId();
                    m_ClustersToRefreshQueue.Enqueue(cluster);
                }
                ClustersUpdatesEvent.Set();
            }
        }

        /// <summary>
        /// Moves every cached item symbol into the pending set, swaps in empty caches and
        /// prefetches them all in one request. The name cache is replaced too.
        /// </summary>
        void ResetItemsCache()
        {
            if (m_CachedItems != null)
            {
                foreach (string item in m_CachedItems.Keys)
                {
                    if(!String.IsNullOrEmpty(item) && !m_ItemsToCache.Contains(item))
                    {
                        m_ItemsToCache.Add(item);
                    }
                }
            }
            
            m_CachedItems = new ConcurrentDictionary<string, Lanralin.Core.ItemInfo>(StringComparer.OrdinalIgnoreCase);
            m_ItemNamesCache = new ConcurrentDictionary<string, string>();

            InitItemsCache();
        }

        /// <summary>
        /// Same carry-forward as ResetItemsCache for fields. The old cache instance is locked while
        /// its keys are read.
        /// </summary>
        void ResetFieldsCache()
        {
            if (m_CachedFields != null)
            {
                lock (m_CachedFields)
                {
                    foreach (string field in m_CachedFields.Keys)
                    {
                        if(!String.IsNullOrEmpty(field) && !m_FieldsToCache.Contains(field))
                        {
                            m_FieldsToCache.Add(field);
                        }
                    }
                }
            }

            m_CachedFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            InitFieldsCache();
        }

        /// <summary>
        /// Replaces every cache and pending set with empty ones, so symbols cached before are not
        /// prefetched again.
        /// </summary>
        public void ClearAllCache()
        {
            m_FieldsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_CachedFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            m_ItemsToCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_CachedItems = new ConcurrentDictionary<string, Lanralin.Core.ItemInfo>(StringComparer.OrdinalIgnoreCase);
            m_ItemNamesCache = new ConcurrentDictionary<string, string>();
            m_AccountNamesCache.Clear();
        }

        /// <summary>
        /// Under SyncObject, each cluster's Query is set to null and Parse is called with the value
        /// Query returns afterwards. A cluster whose parse throws is logged and its owner left out.
        /// Returns the distinct owners to notify.
        /// </summary>
        HashSet<IClusterUser> ReparseAllClusters()
        {
            HashSet<IClusterUser> owners = new HashSet<IClusterUser>();
            lock (SyncObject)
            {
                foreach(ClientCluster cluster in m_Clusters)
                {
                    cluster.Query = null;
                    try
                    {
                        cluster.Parse(cluster.Query);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e, "failed to reparse cluster");
                        continue;
                    }                    
                    IClusterUser owner = cluster.Owner;
                    if (owner != null)
                    {
                        owners.Add(owner);
                    }
                }
            }
            return owners;
        }

        /// <summary>
        /// Reloads items only when Online, drops the base asset map, reparses and re-queues all
        /// clusters, and then tells each distinct owner, outside the cluster lock.
        /// </summary>
        public void OnHierarchyChanged()
        {
            if(m_ConnectionStatus == ConnectionStatus.Online)
            {
                ResetItemsCache();
            }
            m_BaseAssetsChains.Clear();
            HashSet<IClusterUser> owners = ReparseAllClusters();
            RefreshAllClusters();
            foreach (IClusterUser owner in owners)
            {
                owner.OnHierarchyChanged();
            }
        }

        /// <summary>
        /// Dropping the names makes GetAccountName queue fresh lookups on its next call.
        /// </summary>
        void OnAccountsChanged()
        {
            
            m_AccountNamesCache.Clear();
        }
        
        /// <summary>
        /// Reads the core version and the HTTP port of the RT service from the info returned at
        /// connect time. Missing Services, LanralinRT or Http nodes leave the port as it was.
        /// </summary>
        void SetConnectedCoreInfo(XElement elm)
        {
            if(elm == null)
            {
                return;
            }

            var att = elm.Attribute("Version");
            if(att != null && !String.IsNullOrEmpty(att.Value))
            {
                Version v = new Version(att.Value);
                // Example: "3.5" gives 3 + 5/10000 = 3.0005.
                m_CoreVersion = v.Major + (double)v.Minor/10000;
            }            

            var srv = elm.Element("Services");
            if(srv == null)
            {
                return;
            }
            
            var lanralinRT = srv.Element("LanralinRT");
            if(lanralinRT == null)
            {
                return;
            }    
            
            var http = lanralinRT.Attribute("Http");
            if(http == null)
            {
                return;
            }

            // "none" stores -1, which makes GetCoreHttpUrl return null outside dealer mode.
            if(http.Value == "none")
            {
                m_CoreHttpPort = -1;
                return;
            }

            try
            {
                string url = http.Value;
                url = url.RxReplace(@"\*", "localhost");
                Uri uri = new Uri(url);
                m_CoreHttpPort = uri.Port;
            }
            catch(Exception e)
            {
                Logger.WriteException(e);
            }
        }

        /// <summary>
        /// Core info polling loop. While Online with at least one registered user, it fetches the
        /// info, applies it with SetCoreInfo and hands the same element to every ICoreInfoUser.
        /// Registered users that are not ICoreInfoUser still make the poll and SetCoreInfo run. A
        /// null result only marks m2k data as disconnected.
        /// </summary>
        void DoCoreInfoUpdate()
        {
            if(DEBUG)
            {
                int waitFor = 5000;
                Logger.WriteVerbose("CoreClient.DoCoreInfoUpdate called. waiting {0}ms", waitFor);
                Thread.Sleep(waitFor);
                Logger.WriteVerbose("CoreClient.DoCoreInfoUpdate starting");
            }

            List<ICoreInfoUser> users = new List<ICoreInfoUser>();
            while (!m_EndUpdates)
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    bool haveUsers = false;
                    lock (m_CoreUsers)
                    {
                        if (m_CoreUsers.Count > 0)
                        {
                            haveUsers = true;
                            users.Clear();
                            ICoreInfoUser user;
                            foreach (ICoreClientBase u in m_CoreUsers)
                            {
                                user = u as ICoreInfoUser;
                                if (user != null)
                                {
                                    users.Add(user);
                                }
                            }
                        }
                    }

                    if (haveUsers)
                    {
                        XElement elm = GetCoreInfo();
                        if (elm == null)
                        {
                            IsM2kDataConnected = false;
                        }
                        else
                        {
                            SetCoreInfo(elm);
                            foreach (ICoreInfoUser user in users)
                            {
                                user.ProcessResult(elm);
                            }
                        }
                    }
                }

                // Polls every 3 seconds against a local core and every 10 seconds in dealer mode.
                // EndUpdates may wait that long for this thread to join.
                int sleepSecs = string.IsNullOrEmpty(m_IISUrl) ? 3 : 10;
                Thread.Sleep(sleepSecs * 1000);
            }
        }

        #region RT Service

        /// <summary>
        /// The sid argument is ignored; the client's own SessionId is always sent.
        /// </summary>
        public object GetData(string sid, Lanralin.Core.Item item, Lanralin.Core.Field field, Lanralin.Core.Context context = null)
        {
            return GetData(item, field, context);
        }

        public object GetData(string sid, string item, string field, string context = null)
        {
            return GetData(item, field, context);
        }

        /// <summary>
        /// Throws on a null item or field. A null context is sent as a context with an empty
        /// symbol.
        /// </summary>
        public object GetData(Lanralin.Core.Item item, Lanralin.Core.Field field, Lanralin.Core.Context context = null)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetData", "RT");
            }

            if (item == null || field == null)
            {
                throw new AceException("GetData() - null param");
            }

            if (context == null)
            {
                context = new Lanralin.Core.Context("");
            }

            return GetData(item.Symbol, field.FullSymbol, context.Symbol);
        }

        /// <summary>
        /// Returns NoCommErr when not Online or when the call fails with a communication or timeout
        /// error. Unlike GetCoreProperty, it does not flag a reinit.
        /// </summary>
        public object GetData(string item, string field, string context = null)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetData(str)", "RT");
            }

            object ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetData(SessionId, item, field, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string UpdateData(string item, string field, string context, string value)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("UpdateData", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.UpdateData(SessionId, item, field, context, value);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns an empty list when not Online or on a communication or timeout error.
        /// </summary>
        public FieldList GetAllFields()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAllFields", "RT");
            }

            string[] fields = new string[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    fields = m_LanralinRT.GetAllFields(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            FieldList ret = new FieldList();
            foreach (string field in fields)
            {
                ret.Add(new Field(field));
            }

            return ret;
        }

        /// <summary>
        /// Picks one Hebrew caption for placeholders made while not Online and another for failures
        /// while Online.
        /// </summary>
        string GetErrorCaption()
        {
            if(m_ConnectionStatus != ConnectionStatus.Online)
            {
                return "מתעדכן";
            }
            else
            {
                return "שגיאה";
            }
        }

        /// <summary>
        /// Only the client's own user is allowed; any non-empty userId throws. Cached entries,
        /// matched case-insensitively, are returned as copies made by the FieldInfo copy
        /// constructor. A miss asks the core and caches a non-null answer. A failure returns a
        /// placeholder carrying the error caption, which is not cached.
        /// </summary>
        public FieldInfo GetFieldInfo(string field, string userId = "")
        {
            if(!String.IsNullOrEmpty(userId))
            {
                throw new AceException("bad user {0} in coreclient.GetFieldInfo()", userId);
            }

            FieldInfo cachedFi;
            lock (m_CachedFields)
            {
                if (m_CachedFields.TryGetValue(field, out cachedFi))
                {
                    return new FieldInfo(cachedFi);
                }
            }

            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetFieldInfo", "RT");
            }

            FieldInfo ret = new FieldInfo(field, GetErrorCaption());
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    FieldInfo fi = m_LanralinRT.GetFieldInfo(SessionId, field);
                    if (fi != null)
                    {
                        lock (m_CachedFields)
                        {
                            m_CachedFields[field] = fi;
                        }
                        ret = fi;
                    }                    
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return new FieldInfo(ret);
        }

        /// <summary>
        /// Queues field symbols for the next ResetFieldsCache, which runs on connect and on a UDF
        /// change; duplicates are ignored case-insensitively.
        /// </summary>
        public void SetFieldsToCache(IEnumerable<string> fields)
        {
            foreach (string field in fields)
            {
                lock (m_FieldsToCache)
                {
                    if (!m_FieldsToCache.Contains(field))
                    {
                        m_FieldsToCache.Add(field);
                    }
                }
            }
        }

        /// <summary>
        /// Union of cached and pending field symbols. The result uses the default comparer, so two
        /// spellings that differ only in case both appear.
        /// </summary>
        public IEnumerable<string> GetCachedFields()
        {
            HashSet<string> fields = new HashSet<string>();
            lock (m_CachedFields)
            {
                foreach (string field in m_CachedFields.Keys)
                {
                    if (!fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }

            lock (m_FieldsToCache)
            {
                foreach (string field in m_FieldsToCache)
                {
                    if (!fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }

            return fields;
        }

        /// <summary>
        /// The pending set is cleared only when the batch fetch succeeds, so failed symbols are
        /// tried again on the next reset.
        /// </summary>
        private void InitFieldsCache()
        {
            if (InitFieldsCache(m_FieldsToCache))
            {
                lock (m_FieldsToCache)
                {
                    m_FieldsToCache.Clear();
                }
            }
        }

        /// <summary>
        /// Fetches many field infos in one request and stores each under its FullSymbol, skipping
        /// answers with an empty Symbol. Returns false without calling the core when not Online or
        /// when the core is older than 2.52. Any exception is logged and gives false.
        /// </summary>
        bool InitFieldsCache(IEnumerable<string> fieldSymbols)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InitFieldsCache", "RT");
            }

            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                Logger.WriteError("InitFieldsCache called when not connected");
                return false;
            }

            if (!IsRequiredVersion(2.52))
            {
                Logger.WriteError("InitFieldsCache - multi FieldInfo not supported by core ver {0}", CoreVersion);
                return false;
            }

            try
            {
                string[] symbols = fieldSymbols.ToArray();
                // Keeps only the last MaxSymbolsCacheCount symbols: with 1200 pending, items 200
                // to 1199 are sent.
                if(symbols.Length > MaxSymbolsCacheCount)
                {
                    Logger.WriteWarning("InitFieldsCache - too many fields ({0}). Setting only {1} fields", symbols.Length, MaxSymbolsCacheCount);
                    symbols = new string[MaxSymbolsCacheCount];
                    fieldSymbols.ToList().CopyTo(fieldSymbols.Count() - MaxSymbolsCacheCount, symbols, 0, MaxSymbolsCacheCount);
                }

                MultiSymbolRequest req = new MultiSymbolRequest();
                req.Symbols = symbols;
                FieldInfo[] res = m_LanralinRT.GetMultiFieldInfo(SessionId, req);
                foreach (FieldInfo fi in res)
                {
                    if (!string.IsNullOrEmpty(fi.Symbol))
                    {
                        lock (m_CachedFields)
                        {
                            m_CachedFields[fi.FullSymbol] = fi;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a placeholder chain with the error caption when not Online or when the call
        /// fails.
        /// </summary>
        public FieldChain GetFieldChain(string symbol)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetFieldChain", "RT");
            }

            FieldChain ret = new FieldChain(symbol, GetErrorCaption());
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetFieldChain(SessionId, symbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public Lanralin.Core.FieldInfo[] SearchField(string searchPattern, FieldSearchOptions fieldSearchOption)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchField", "RT");
            }

            Lanralin.Core.FieldInfo[] ret = new Lanralin.Core.FieldInfo[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SearchField(SessionId, searchPattern, fieldSearchOption);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Non-ClientCluster arguments give an empty array. The cluster's current ClusterId is
        /// sent, which may still be a "nocluster" placeholder.
        /// </summary>
        public Lanralin.Core.FieldInfo[] GetClusterColumns(Cluster cluster)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetClusterColumns", "RT");
            }

            ClientCluster c = cluster as ClientCluster;

            if(c == null)
            {
                return new Lanralin.Core.FieldInfo[0];
            }

            Lanralin.Core.FieldInfo[] ret = new Lanralin.Core.FieldInfo[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterColumns(SessionId, c.ClusterId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Same contract as GetFieldInfo. The item cache is a ConcurrentDictionary, so it needs no
        /// lock. Successful answers are cached under the requested symbol, and copies are returned.
        /// </summary>
        public Lanralin.Core.ItemInfo GetItemInfo(string item, string userId = "")
        {
            if (!String.IsNullOrEmpty(userId))
            {
                throw new AceException("bad user {0} in coreClient.GetItemInfo()", userId);
            }

            Lanralin.Core.ItemInfo ii;
            if (m_CachedItems.TryGetValue(item, out ii))
            {
                return new Lanralin.Core.ItemInfo(ii);
            }

            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetItemInfo", "RT");
            }

            ii = new Lanralin.Core.ItemInfo(item, GetErrorCaption());
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ii = m_LanralinRT.GetItemInfo(SessionId, item);

                    if (ii != null)
                    {
                        m_CachedItems[item] = ii;
                    }
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return new Lanralin.Core.ItemInfo(ii);
        }

        /// <summary>
        /// Queues item symbols for the next ResetItemsCache, ignoring case-insensitive duplicates.
        /// </summary>
        public void SetItemsToCache(IEnumerable<string> items)
        {
            foreach (string item in items)
            {
                lock (m_ItemsToCache)
                {
                    if (!m_ItemsToCache.Contains(item))
                    {
                        m_ItemsToCache.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Union of cached and pending item symbols, built the same way as GetCachedFields.
        /// </summary>
        public IEnumerable<string> GetCachedItems()
        {
            HashSet<string> items = new HashSet<string>();
            foreach (string item in m_CachedItems.Keys)
            {
                if (!items.Contains(item))
                {
                    items.Add(item);
                }
            }

            lock (m_ItemsToCache)
            {
                foreach (string item in m_ItemsToCache)
                {
                    if (!items.Contains(item))
                    {
                        items.Add(item);
                    }
                }
            }

            return items;
        }

        private void InitItemsCache()
        {
            if (InitItemsCache(m_ItemsToCache))
            {
                lock (m_ItemsToCache)
                {
                    m_ItemsToCache.Clear();
                }
            }
        }

        /// <summary>
        /// Batch item fetch used while connecting. It checks the version but not the status, which
        /// lets SetConnected call it before going Online. Answers are stored under their Symbol,
        /// and the same MaxSymbolsCacheCount trimming as for fields applies.
        /// </summary>
        bool InitItemsCache(IEnumerable<string> itemSymbols)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InitItemsCache", "RT");
            }

            if (!IsRequiredVersion(2.52))
            {
                Logger.WriteError("InitItemsCache - multi itemInfo not supported by core ver {0}", CoreVersion);
                return false;
            }

            try
            {
                string[] symbols = itemSymbols.ToArray();
                if (symbols.Length > MaxSymbolsCacheCount)
                {
                    Logger.WriteWarning("InitItemsCache - too many items ({0}). Setting only {1} items", symbols.Length, MaxSymbolsCacheCount);
                    symbols = new string[MaxSymbolsCacheCount];
                    itemSymbols.ToList().CopyTo(itemSymbols.Count() - MaxSymbolsCacheCount, symbols, 0, MaxSymbolsCacheCount);
                }

                MultiSymbolRequest req = new MultiSymbolRequest();
                req.Symbols = symbols;
                Lanralin.Core.ItemInfo[] res = m_LanralinRT.GetMultiItemInfo(SessionId, req);
                foreach (Lanralin.Core.ItemInfo sii in res)
                {
                    if (!string.IsNullOrEmpty(sii.Symbol))
                    {
                        m_CachedItems[sii.Symbol] = sii;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                return false;
            }

            return true;
        }

        public string GetItemName(Lanralin.Core.Item item)
        {
            if (item == null)
            {
                return null;
            }

            return GetItemName(item.Symbol);
        }

        /// <summary>
        /// Null or empty symbols are returned unchanged. Names set through SetItemNameCache win.
        /// Otherwise the name comes from GetItemInfo, which may be the placeholder's error caption.
        /// </summary>
        public string GetItemName(string item)
        {
            if (String.IsNullOrEmpty(item))
            {
                return item;
            }

            string itemName;
            if(m_ItemNamesCache.TryGetValue(item, out itemName))
            {
                return itemName;
            }

            ItemInfo ii = GetItemInfo(item, "");
            if (ii != null)
            {
                return ii.Name;
            }
            return null;
        }

        public void SetItemNameCache(string item, string name)
        {
            m_ItemNamesCache[item] = name;
        }

        /// <summary>
        /// Wraps the symbol without contacting the core; GetField below does the same.
        /// </summary>
        public Lanralin.Core.Item GetItem(string symbol)
        {
            return new Lanralin.Core.Item(symbol);
        }

        public Lanralin.Core.Field GetField(string symbol)
        {
            return new Lanralin.Core.Field(symbol);
        }

        /// <summary>
        /// Returns a placeholder chain with a fixed Hebrew caption when not Online or when the call
        /// fails.
        /// </summary>
        public Lanralin.Core.ChainNode GetChain(string symbol)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetChain", "RT");
            }

            ChainNode ret = new Lanralin.Core.ChainNode(symbol, "שגיאה");
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetChain(SessionId, symbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);                
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);                
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns an "Error" element with "No Connection" when not Online or on a communication or
        /// timeout failure.
        /// </summary>
        public XElement GetUserMetadata(string kind, string symbol, UserActionType actionType)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetUserObjMetadata", "RT");
            }

            var ret = new XElement("Error", "No Connection");
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetUserMetadata(SessionId, kind, symbol, actionType);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string SetUserMetadata(string kind, UserActionType action, string metadata)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetUserObjMetadata", "RT");
            }

            var ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetUserMetadata(SessionId, kind, action, metadata);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        #endregion RT Service

        #region Spread Service
        /// <summary>
        /// Keep-alive for the spread channel. While Online and on a core of at least 3.15 it calls
        /// GetStatus, ignoring any error. The finally block re-arms the timer for a minute on every
        /// path, including the early return.
        /// </summary>
        void KeepSpreadAlive(object state)
        {
            m_SpreadTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                if (!IsRequiredVersion(3.15))
                {
                    return;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    m_Spread.GetStatus(SessionId);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_SpreadTimer.Change(60000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Returns null when not Online or when the core is older than 2.11. The status is checked
        /// before the client, so a missing client throws only while Online. Call errors are logged
        /// and rethrown to the spread helper.
        /// </summary>
        internal string[] GetSpreadSheetDataInternal(Lanralin.Core.SpreadFuncInfo[] funcs)
        {
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return null;
            }

            if (m_Spread == null)
            {
                throw new NoServiceException("GetSpreadSheetDataInternal", "Spread");
            }

            if (!IsRequiredVersion(2.11))
            {
                return null;
            }

            try
            {
                return m_Spread.RtdList(SessionId, funcs);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
        }

        /// <summary>
        /// Offline calls give "#N/A". Online calls go to the spread helper, which batches requests.
        /// </summary>
        public Object GetSpreadSheetData(string func, string cellContext, string[] args)
        {
            if (m_Spread == null)
            {
                throw new NoServiceException("GetSpreadSheetData", "Spread");
            }

            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return "#N/A";
            }

            return m_SpreadHelper.GetData(func, cellContext, args);
        }

        /// <summary>
        /// Wakes the spread helper so pending requests are sent now; does nothing while not Online.
        /// </summary>
        public void ForceGettingSpreadDataNow()
        {
            if (m_Spread == null)
            {
                throw new NoServiceException("ForceGettingSpreadDataNow", "Spread");
            }
            if (m_ConnectionStatus != ConnectionStatus.Online)
            {
                return;
            }

            m_SpreadHelper.WakeupGettingData();
        }

        /// <summary>
        /// Returns an empty array on cores older than 2.03, when not Online or on communication
        /// errors.
        /// </summary>
        public Lanralin.Core.ItemInfo[] GetRelatedItems(string item)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetRelatedItems", "RT");
            }

            Lanralin.Core.ItemInfo[] ret = new Lanralin.Core.ItemInfo[0];
            if (!IsRequiredVersion(2.03))
            {
                return ret;
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetRelatedItems(SessionId, item);
                }
            }
            catch (ActionNotSupportedException e)
            {
                Logger.WriteException(e);
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        #endregion Spread Service
        #region Cluster Service
        /// <summary>
        /// Statistics: successful id assignments, cluster update requests sent (deletes included)
        /// and clusters polled in the last pass.
        /// </summary>
        public int ClusterRefreshCount { get; private set; }
        public int ClusterUpdCount { get; private set; }
        public int ActiveClustersCount { get; private set; }

        /// <summary>
        /// Returns "nocluster0", "nocluster1" and so on. Clusters holding such an id are never
        /// polled, and their id is never sent for deletion.
        /// </summary>
        internal string GetNoClusterId()
        {
            lock (SyncObject)
            {
                return "nocluster" + m_NoClusterCount++;
            }
        }

        /// <summary>
        /// Makes a cluster with a placeholder id and the given query, and queues it for an id.
        /// Registering it for polling is done separately through RegisterCluster.
        /// </summary>
        public ClientCluster CreateCluster(string cluster, IClusterUser user)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("CreateCluster", "RT");
            }

            string clusterId = GetNoClusterId();
            ClientCluster c = new ClientCluster(clusterId, this, user);
            c.Query = cluster;
            RefreshCluster(c);
            return c;
        }

        /// <summary>
        /// A cluster already waiting is not queued twice; each new entry wakes the update thread.
        /// </summary>
        internal void RefreshCluster(ClientCluster cluster)
        {
            lock (SyncObject)
            {
                if (!m_ClustersToRefreshQueue.Contains(cluster))
                {
                    m_ClustersToRefreshQueue.Enqueue(cluster);
                    ClustersUpdatesEvent.Set();
                }
            }
        }

        /// <summary>
        /// Called inside SyncObject from GetIdForClusters; Monitor locks are re-entrant, so taking
        /// the lock again is allowed.
        /// </summary>
        private bool ClusterIdExists(string s)
        {
            lock (SyncObject)
            {
                return m_Clusters.FirstOrDefault(x => x.ClusterId == s) != null;
            }
        }

        /// <summary>
        /// The cluster set itself. Any code locking this object serializes with the cluster queue,
        /// the owner map and the update pass.
        /// </summary>
        public object SyncObject
        {
            get
            {
                return m_Clusters;
            }
        }

        /// <summary>
        /// Keeps one cluster per owner. Registering the same cluster again only adds it to the set.
        /// A different cluster for a known owner is logged and breaks into an attached debugger,
        /// unless ignoreDupException is set, in which case it is added while the owner map keeps
        /// the first cluster.
        /// </summary>
        public void RegisterCluster(ClientCluster cluster, bool ignoreDupException = false)
        {
            lock (SyncObject)
            {
                if (cluster.Owner != null && m_Owners.ContainsKey(cluster.Owner))
                {
                    if (ignoreDupException || m_Owners[cluster.Owner] == cluster)
                    {
                        m_Clusters.Add(cluster);
                    }
                    else
                    {
                        Logger.WriteError("!!!Trying to insert duplicate owner!!! for {0} new: {1}", m_Owners[cluster.Owner], cluster);
                        Debugger.Break();
                    }
                }
                else
                {
                    m_Clusters.Add(cluster);
                    if (cluster.Owner != null)
                    {
                        m_Owners.Add(cluster.Owner, cluster);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a registered cluster, queues its core id for a "del:" request, frees its owner
        /// slot and destroys it. Returns false for a cluster that is not registered.
        /// </summary>
        public bool UnRegisterCluster(ClientCluster cluster)
        {
            lock (SyncObject)
            {
                if (m_Clusters.Contains(cluster))
                {
                    m_ClustersToRemove.Add(cluster.ClusterId);
                    m_Clusters.Remove(cluster);
                    if (cluster.Owner != null)
                    {
                        m_Owners.Remove(cluster.Owner);
                    }
                    cluster.Destroy();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Polls one cluster window on the second RT client. A communication or timeout error flags
        /// a reinit and returns a response whose Error is NoCommErr. The counter grows even for
        /// failed calls.
        /// </summary>
        internal CellArrayResponse GetClusterUpdatesInternal(string clusterId, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            CellArrayResponse ret = new CellArrayResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT2.GetClusterUpdates(SessionId, clusterId, rowStart, rowEnd, colStart, colEnd);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }

            ++ClusterUpdCount;
            
            return ret;
        }

        /// <summary>
        /// Batch form of GetClusterUpdatesInternal; the counter grows by the number of requests,
        /// deletions included.
        /// </summary>
        internal MultiClusterResponse GetMultiClusterUpdatesInternal(List<ClusterRequest> clusters)
        {
            MultiClusterResponse ret = new MultiClusterResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT2.GetMultiClustersUpdates(SessionId, new MultiClusterRequest(clusters));
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }

            ClusterUpdCount += clusters.Count;

            return ret;
        }

        /// <summary>
        /// Moves the next poll to now and wakes the update thread. Unless force is set, calls are
        /// throttled to one per second for a remote core and one per 5 ms when the core URL
        /// contains "localhost". Example: a remote call 300 ms after the last forced one is
        /// dropped.
        /// </summary>
        public void ForceClustersUpdatesNow(bool force = false) //force is used for the form that wants border updates quickly!
        {
            if (!force)
            {
                if (!m_CoreUrl.RxIsMatch("localhost"))
                {
                    if (m_PrevForceClusterUpdates.AddSeconds(1) > DateTime.Now)
                    {
                        if (DEBUG)
                        {
                            Logger.WriteWarning("ForceClustersUpdatesNow - cant force in non local - too soon");
                        }
                        return;
                    }
                }
                else
                {
                    if (m_PrevForceClusterUpdates.AddMilliseconds(5) > DateTime.Now)
                    {
                        if (DEBUG)
                        {
                            Logger.WriteWarning("ForceClustersUpdatesNow - cant force - too soon");
                        }
                        return;
                    }
                }
            }
            if (DEBUG)
            {
                Logger.WriteVerbose("ForceClustersUpdatesNow");
            }

            m_NextClustersUpdate = DateTime.Now;
            ClustersUpdatesEvent.Set();
            m_PrevForceClusterUpdates = DateTime.Now;
        }

        /// <summary>
        /// Stops the four polling loops and waits for them. A join can take as long as that
        /// thread's current wait, up to the 10-second core info sleep.
        /// </summary>
        public void EndUpdates()
        {
            m_EndUpdates = true;
            if (m_ClusterUpdatesThread != null)
            {
                m_ClusterUpdatesThread.Join();
            }
            if (m_CoreInfoThread != null)
            {
                m_CoreInfoThread.Join();
            }
            if (m_LanralinHistDataThread != null)
            {
                m_LanralinHistDataThread.Join();
            }
            if (m_TradesThread != null)
            {
                m_TradesThread.Join();
            }
        }

        /// <summary>
        /// Cluster update loop. Each pass first asks the core for ids of queued clusters, then,
        /// when due, polls every eligible cluster in one batch. The batch carries "del:" requests
        /// for clusters removed since the last pass. Responses are routed to their clusters, and
        /// the thread waits until the next due time or a wake-up.
        /// </summary>
        private void DoClusterUpdates()
        {
            if(DEBUG)
            {
                int waitFor = 500;
                Logger.WriteVerbose("CoreClient.DoClusterUpdates called. waiting {0}ms", waitFor);
                Thread.Sleep(waitFor);
                Logger.WriteVerbose("CoreClient.DoClusterUpdates starting");
            } 
                    
            while (!m_EndUpdates)
            {               
                // In debug mode nothing, not even id fetching, happens while disconnected.
                if (DEBUG && m_ConnectionStatus != ConnectionStatus.Online)
                {
                    ClustersUpdatesEvent.WaitOne(10);
                    continue;
                }
                
                //fetch ids for unknown clusters
                {
                    List<ClientCluster> refreshClusters = null;
                    lock (SyncObject)
                    {
                        // Drains the queue under the lock; the core calls happen outside it.
                        refreshClusters = GetClustersToRefresh();
                    }

                    if (refreshClusters != null && refreshClusters.Count > 0)
                    {
                        if (DEBUG)
                        {
                            Logger.WriteVerbose("DoClusterUpdates() - getting cluster id for {0} clusters", refreshClusters.Count);
                        }

                        try
                        {
                            GetIdForClusters(refreshClusters);
                        }
                        catch (Exception e)
                        {
                            // If fetching ids throws, every cluster of the batch is queued again
                            // unless it is already waiting.
                            Logger.WriteException(e, "GetIdForClusters() threw an exception");
                            lock (SyncObject)
                            {
                                foreach (ClientCluster cluster in refreshClusters)
                                {
                                    if (!m_ClustersToRefreshQueue.Contains(cluster))
                                    {
                                        m_ClustersToRefreshQueue.Enqueue(cluster);
                                    }
                                }
                            }
                        }
                    }
                }

                // Waits in 10 ms steps when there is nothing registered, the connection is down or
                // the next poll is not yet due.
                if (m_Clusters.Count == 0 || m_ConnectionStatus != ConnectionStatus.Online || m_NextClustersUpdate > DateTime.Now)
                {
                    if(DEBUG && m_Clusters.Count > 0)
                    {
                        Logger.WriteVerbose("DoClusterUpdates() - not getting updates because next = {0}", m_NextClustersUpdate);
                    }
                    ClustersUpdatesEvent.WaitOne(10);
                    continue;
                }

                ClientCluster[] clusters = null;
                string[] clustersToRemove = null;
                // Copies the cluster set and takes the pending deletions, so clusters unregistered
                // during the core call wait for the next pass.
                lock (SyncObject) //fetch updates
                {
                    clusters = new ClientCluster[m_Clusters.Count];
                    m_Clusters.CopyTo(clusters);

                    clustersToRemove = new string[m_ClustersToRemove.Count];
                    m_ClustersToRemove.CopyTo(clustersToRemove);
                    m_ClustersToRemove.Clear();
                }

                DateTime now = DateTime.Now;
                List<ClusterRequest> reqs = new List<ClusterRequest>();
                Dictionary<string, ClientCluster> clustersDict = new Dictionary<string, ClientCluster>();
                Int32 actClusters = 0;

                foreach (string remCluster in clustersToRemove)
                {
                    try
                    {
                        // Placeholder ids were never known to the core, so they are not deleted
                        // there.
                        if (remCluster.StartsWith("nocluster"))
                        {
                            continue;
                        }

                        ClusterRequest req = new ClusterRequest();
                        req.ClusterId = "del:" + remCluster;
                        // The -1 count makes deletions sort ahead of every poll request in the
                        // ordering below.
                        req.UpdatesCount = -1;
                        reqs.Add(req);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e, "error getting cluster data for removal. cluster=" + remCluster);
                    }
                }

                foreach (ClientCluster cluster in clusters)
                {
                    try
                    {
                        if (!cluster.Enabled)
                        {
                            continue;
                        }

                        // A cluster that never had a query is skipped, as is one still holding a
                        // placeholder id.
                        if (cluster.Query == "" && cluster.PrevQuery == "")
                        {
                            continue;    
                        }

                        if (cluster.ClusterId.StartsWith("nocluster"))
                        {
                            continue;
                        }

                        // Each cluster has its own minimum interval: with 1000 ms, a cluster last
                        // updated at 10:00:00.0 is skipped at 10:00:00.6.
                        if (cluster.LastUpdate > DateTime.MinValue)
                        {
                            if (cluster.LastUpdate.AddMilliseconds(cluster.UpdatesInterval) > now)
                            {
                                continue;
                            }
                        }
                        ++actClusters;
                        ClusterRequest req = new ClusterRequest();
                        req.ClusterId = cluster.ClusterId;
                        cluster.GetBounds(out req.RowStart, out req.RowEnd, out req.ColumnStart, out req.ColumnEnd);
                        req.UpdatesCount = cluster.LastUpdatesCount;
                        reqs.Add(req);
                        clustersDict.Add(cluster.ClusterId, cluster);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e, "error getting cluster data for updates. cluster=" + cluster.ClusterId);
                    }
                }
                // Ascending order sends deletions first, then the clusters that changed fewest
                // cells in their last update.
                reqs = reqs.OrderBy(x => x.UpdatesCount).ToList();
                ActiveClustersCount = actClusters;
                // The next due time is computed from the pass start, before the core call, so a
                // slow call shortens the following wait.
                m_NextClustersUpdate = now.AddMilliseconds(UpdatesInterval);

                if (DEBUG)
                {
                    Logger.WriteVerbose("DoClusterUpdates() - getting updates for {0} clusters", reqs.Count);
                }
                MultiClusterResponse res = GetMultiClusterUpdatesInternal(reqs);

                // A batch-level error drops the whole pass, and the deletions taken above go with
                // it. The next pass waits at the top until the due time.
                if (res.Error != "")
                {
                    continue;
                }
                if (DEBUG)
                {
                    Logger.WriteVerbose("DoClusterUpdates() - updates received");
                }

                foreach (ClusterResponse cresp in res.Response)
                {
                    try
                    {
                        ProcessClusterResponse(cresp, clustersDict);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e, "failed processing cluster response. cluster=" + cresp.ClusterId);
                    }
                }
                // Logs and resets the count of updated cells once an hour.
                if (m_LastUpdStatsReset.AddHours(1) < DateTime.Now)
                {
                    Logger.WriteInfo("{0} Cells were updated in the past hour", m_UpdatedCells);
                    m_UpdatedCells = 0;
                    m_LastUpdStatsReset = DateTime.Now;
                }

                // Waits until the next due time, at least 5 ms; a wake-up event ends the wait
                // early.
                int sleepTime = (int)(m_NextClustersUpdate - DateTime.Now).TotalMilliseconds;
                if (sleepTime < 5)
                {
                    sleepTime = 5;
                }
                ClustersUpdatesEvent.WaitOne(sleepTime);
            }      
        }

        /// <summary>
        /// Must run under SyncObject. Enabled clusters are returned for id fetching. Disabled ones
        /// stay queued if they have an owner or a non-empty query, and the rest are dropped from
        /// the queue.
        /// </summary>
        private List<ClientCluster> GetClustersToRefresh()
        {
            List<ClientCluster> clusters = new List<ClientCluster>();
            Queue<ClientCluster> q = new Queue<ClientCluster>();
            while (m_ClustersToRefreshQueue.Count > 0)
            {
                ClientCluster c = m_ClustersToRefreshQueue.Dequeue();
                if (c.Enabled)
                {
                    clusters.Add(c);
                }
                else if(c.Owner != null || c.Query != "")
                {
                    q.Enqueue(c);
                }
            }
            m_ClustersToRefreshQueue = q;
            return clusters;
        }

        /// <summary>
        /// Gets core ids for queued clusters. Clusters with no current or previous query get a new
        /// placeholder and leave the queue. The rest are sent as their ToString text, in one batch
        /// on cores of 2.48 and later, otherwise one request each. Results are matched by index: a
        /// usable id is assigned and reported to the owner, and anything else queues the cluster
        /// again.
        /// </summary>
        private void GetIdForClusters(List<ClientCluster> clustersNoId)
        {
            List<ClientCluster> clustersToRemove = new List<ClientCluster>();

            foreach (ClientCluster cluster in clustersNoId)
            {
                if (String.IsNullOrEmpty(cluster.Query) && String.IsNullOrEmpty(cluster.PrevQuery))
                {
                    //still being set up. don't request core until ready
                    clustersToRemove.Add(cluster);
                }
            }

            foreach (ClientCluster cluster in clustersToRemove)
            {
                clustersNoId.Remove(cluster);
                cluster.ClusterId = GetNoClusterId();
            }

            if (clustersNoId.Count == 0)
            {
                return;
            }
            string[] clusters = new string[clustersNoId.Count];
            for (int i = 0; i < clusters.Length; i++)
            {
                // A disabled cluster leaves a null entry in the request, so indexes still line up
                // with clustersNoId.
                if(clustersNoId[i].Enabled)
                {
                    clusters[i] = clustersNoId[i].ToString();
                    if (DEBUG)
                    {
                        Logger.WriteVerbose("GetIdForClusters() - cluster {0} = {1}", i, clusters[i]);
                    }
                }
            }
            // Starts as all nulls. When not Online, or when a call fails partway, the missing
            // entries queue their clusters again below.
            string[] ids = new string[clusters.Length];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    if (IsRequiredVersion(2.48))
                    {
                        ids = m_LanralinRT.GetMultiClusterId(SessionId, new MultiClusterIdRequest(clusters));
                    }
                    else
                    {
                        for (int i = 0; i < clusters.Length; i++)
                        {
                            ids[i] = m_LanralinRT.GetClusterId(SessionId, clusters[i]);
                        }
                    }
                    if (DEBUG && ids.Length > 0)
                    {
                        Logger.WriteVerbose("GetIdForClusters() - got result");
                    }
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                SetNeedReinit();
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
            }

        	lock(SyncObject)
        	{
				for(int i = 0; i < ids.Length; i++)
				{
					string id = ids[i];
					ClientCluster c = clustersNoId[i];
					if(string.IsNullOrEmpty(id) || id.Contains("error") || ClusterIdExists(id))
					{//core experiences: empty result; non valid message; same ClusterId used for two different queries
						m_ClustersToRefreshQueue.Enqueue(c);
					}
					else
					{
						++ClusterRefreshCount;
						c.ClusterId = id;
						if(c.Owner != null)
						{
							c.Owner.OnClusterId(id);
						}
					}
				}
			}
            if (DEBUG && ids.Length > 0)
            {
                Logger.WriteVerbose("GetIdForClusters() - done");
            }
        }

        /// <summary>
        /// Applies one cluster's response. The query is marked as sent first. An error is passed to
        /// the cluster, and an error starting with "!error!nof!" also makes it ask for a new id.
        /// Cells are applied only if the cluster still has the id the request was sent under. The
        /// cell count is kept for the next pass's ordering.
        /// </summary>
        private void ProcessClusterResponse(ClusterResponse cresp, Dictionary<string, ClientCluster> clustersDict)
        {
            ClientCluster cluster;
            if (!clustersDict.TryGetValue(cresp.ClusterId, out cluster))
            {
                Logger.WriteError("Clusters Updates: Response for unknown cluster {0}", cresp.ClusterId);
                return;
            }
            CellArrayResponse cells = cresp.Response;
            cluster.PrevQuery = cluster.Query;
            if (cells == null || cells.Error != "")
            {
                if (cells != null && cells.Error != null && cells.Error.StartsWith("!error!nof!", StringComparison.OrdinalIgnoreCase))
                {
                    cluster.GetNewClusterId(false);
                }
                cluster.OnError(cells == null || cells.Error == null ? "" : cells.Error);
                return;
            }
            // RefreshAllClusters or a new-id request can change the id on another thread between
            // the request and this response; such stale responses are dropped.
            if (cresp.ClusterId != cluster.ClusterId)
            {
                Logger.WriteError("Cluster Id mismatch in cluster upd response: {0} vs {1}", cresp.ClusterId, cluster.ClusterId);
                return;
            }
            cluster.OnUpdate(cells);
            if (cells.Cells != null)
            {
                cluster.LastUpdatesCount = cells.Cells.Length;
            }
            else
            {
                cluster.LastUpdatesCount = 0;
            }
            m_UpdatedCells += cluster.LastUpdatesCount;
        }

        /// <summary>
        /// Returns a response whose Error is NoCommErr when not Online or on a communication or
        /// timeout error.
        /// </summary>
        public CellArrayResponse GetClusterValues(string cluster)
        {
            CellArrayResponse ret = new CellArrayResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterValues(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);                
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);                
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns -1 on cores older than 2.12, when not Online or when the call fails.
        /// </summary>
        public int GetClusterRowsCount(string cluster)
        {
            int ret = -1;
            if (!IsRequiredVersion(2.12))
            {
                return ret;
            }
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetClusterRowsCount(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Same fetch without progress reporting.
        /// </summary>
        public CellArrayResponse GetClusterValuesInChunks(string cluster, int chunk = 100, int timeout_secs = 5)
        {
            return GetClusterValuesInChunks(delegate(string text) { }, cluster, chunk, timeout_secs);
        }

        public delegate void GetClusterValuesProgress(string text);

        /// <summary>
        /// Reads a whole cluster in one go. It opens a temporary cluster for the query on the
        /// second RT client, reads its columns and waits for its filter to finish within
        /// timeout_secs. It then fetches row windows, merging cells by column and row, and goes
        /// back to the first row whose value is not yet in cache. It returns once every row is
        /// read, and finally deletes the temporary cluster. Every failure returns early with the
        /// error set in the response.
        /// </summary>
        public CellArrayResponse GetClusterValuesInChunks(GetClusterValuesProgress progress, string cluster, int chunk = 100, int timeout_secs = 5)
        {
            CellArrayResponse ret = new CellArrayResponse();
            ret.Error = NoCommErr;
            string clusterId = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    clusterId = m_LanralinRT2.GetClusterId(SessionId, cluster);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                ret.Error = "!error!COM!Communication Exception";
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                ret.Error = "!error!COM!Timeout Exception";
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            if (clusterId == null)
            {
                return ret;
            }
            // The core answers an id request with an error string when it fails, so that string
            // becomes the result's error.
            if (CoreResult.IsCoreError(clusterId))
            {
                ret.Error = clusterId;
                return ret;
            }
            FieldInfo[] columns = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    columns = m_LanralinRT2.GetClusterColumns(SessionId, clusterId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                ret.Error = "!error!COM!Communication Exception";
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                ret.Error = "!error!COM!Timeout Exception";
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            if (columns == null)
            {
                return ret;
            }

            // The width is taken as one more than the number of columns returned.
            int colCount = columns.Length + 1;
            int rowStart = 1;
            int rowCount = -1;

            List<RTCell> retCells = new List<RTCell>();
            DateTime end = DateTime.Now.Add(new TimeSpan(0, 0, timeout_secs));
            // Polls every 10 ms until the filter is done. Going offline falls through to the
            // return with the NoCommErr already set, and a call error returns at once with its
            // message.
            while (true)
            {
                if (DateTime.Now >= end)
                {
                    ret.Error = CoreResult.Timeout.ToString();
                    return ret;
                }
                try
                {
                    if (m_ConnectionStatus == ConnectionStatus.Online)
                    {
                        if (m_LanralinRT2.IsClusterFilterDone(SessionId, clusterId))
                        {
                            break;
                        }
                        Thread.Sleep(10);
                        continue;
                    }
                }
                catch (CommunicationException e)
                {
                    Logger.WriteException(e);
                    ret.Error = "!error!COM!Communication Exception";
                }
                catch (TimeoutException e)
                {
                    Logger.WriteException(e);
                    ret.Error = "!error!COM!Timeout Exception";
                }
                catch (Exception e)
                {
                    Logger.WriteException(e);
                    throw;
                }
                return ret;
            }

            Dictionary<Tuple<int, int>, RTCell> dict = new Dictionary<Tuple<int,int>, RTCell>();

            int rowsPerChunk = chunk;
            // Keeps each window under the cluster update limit. With a limit of 1000 and 11
            // columns, 100 rows × 11 = 1100, so rows per chunk becomes 1000/11 − 1 = 89.
            if (rowsPerChunk * colCount >= Cluster.MaxClusterUpdates)
            {
                rowsPerChunk = (Cluster.MaxClusterUpdates / colCount) - 1;
            }

            // Happens when the column count alone reaches the limit.
            if(rowsPerChunk < 1)
            {
                ret.Error = "!error!INT!Too many columns";
                return ret;
            }

            progress(string.Format("Filtering Done. Getting values for {0} rows and {1} columns in chunks of {2} rows", rowCount, colCount, rowsPerChunk));
            // rowCount is -1 until the first response reports it, so the first window is always
            // rowsPerChunk rows. With 89 rows per chunk and 200 rows the windows are 1–89, 90–178
            // and 179–200, after which rowStart is 201 and the loop ends.
            while (rowStart <= rowCount || rowCount == -1)
            {
                int rowEnd = -1;
                if (rowCount != -1)
                {
                    rowEnd = rowCount;
                }
                if (rowEnd == -1 || rowEnd - rowStart >= rowsPerChunk)
                {
                    rowEnd = rowStart + rowsPerChunk - 1;
                }

                CellArrayResponse resp = GetClusterUpdatesInternal(clusterId, rowStart, rowEnd, 0, 0);
                if (resp.Error != "")
                {
                    ret.Error = resp.Error;
                    return ret;
                }
                if (DateTime.Now >= end)
                {
                    ret.Error = CoreResult.Timeout.ToString();
                    return ret;
                }
                if (resp.RowsCount != rowCount)
                {
                    progress(string.Format("Rows Count = {0}", resp.RowsCount));
                }
                rowCount = resp.RowsCount;
                // Cells already seen have their value and state overwritten in place; new cells
                // are appended, so retCells keeps first-seen order.
                foreach (RTCell cell in resp.Cells)
                {
                    Tuple<int,int> t = Tuple.Create(cell.Column, cell.Row);
                    RTCell oldCell;
                    if (dict.TryGetValue(t, out oldCell))
                    {
                        oldCell.Value = cell.Value;
                        oldCell.Stance = cell.Stance;
                    }
                    else
                    {
                        retCells.Add(cell);
                        dict.Add(t, cell);
                    }
                }
                // Checks all cells gathered so far. A not-in-cache cell moves the next window back
                // to its row; if that row is the current start, the same window is fetched again
                // after 10 ms. Only the overall timeout limits these repeats.
                int nicRow = NotInCacheRow(retCells);
                if (nicRow == -1)
                {
                    rowStart = rowEnd + 1;
                    progress(string.Format("Getting values from row {0}", rowStart));
                }
                else if (nicRow != rowStart)
                {
                    progress(string.Format("Getting values from row {0}", nicRow));
                    rowStart = nicRow;
                }
                Thread.Sleep(10);
            }
            ret.Error = "";
            ret.RowsCount = rowCount;
            ret.Cells = retCells.ToArray();

            // Deletes the temporary cluster through the same update call with a "del:" id; its
            // result is not checked.
            GetClusterUpdatesInternal("del:" + clusterId, 0, 0, 0, 0);
            return ret;
        }

        /// <summary>
        /// Returns the row of the first data cell, with row and column both above 0, whose value is
        /// not yet in cache, or -1 if there is none.
        /// </summary>
        private int NotInCacheRow(IEnumerable<RTCell> cells)
        {
            foreach (RTCell cell in cells)
            {
                if (cell.Row > 0 && cell.Column > 0 && CoreResult.IsNic(cell.Value))
                {
                    return cell.Row;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sends the cluster ids as one comma-separated string. The default result carries
        /// NoCommErr and -1, which is also returned on cores older than 2.1.
        /// </summary>
        public ClusterSearchResponse FindItemInClusters(List<string> clusters, string itemSymbol)
        {
            string clust = string.Join(",", clusters);
            ClusterSearchResponse ret = new ClusterSearchResponse(NoCommErr, -1);
            if (!IsRequiredVersion(2.1))
            {
                return ret;
            }
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.FindItemInClusters(SessionId, clust, itemSymbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// False when not Online or on a communication or timeout error, so callers polling it
        /// cannot tell a slow filter from a lost connection.
        /// </summary>
        public bool IsClusterFilterDone(string clusterId)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("IsClusterFilterDone", "RT");
            }

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    return m_LanralinRT.IsClusterFilterDone(SessionId, clusterId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
                return false;
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
                return false;
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return false;
        }
        #endregion Cluster Service
        #region RT Service

        public Lanralin.Core.ChainNode GetCoreChain(string symbol)
        {
            return GetChain(symbol);
        }

        /// <summary>
        /// Empty array when not Online or on cores older than 2.46; results are capped by
        /// MaxItemSearchResult.
        /// </summary>
        public Lanralin.Core.ItemSearchInfo[] SearchItemEx(string searchPattern, Lanralin.Core.ItemSearchOptions itemSearchOptions, string typesToSearch)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchItemEx", "RT");
            }

            Lanralin.Core.ItemSearchInfo[] ret = new Lanralin.Core.ItemSearchInfo[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online && IsRequiredVersion(2.46))
                {
                    ret = m_LanralinRT.SearchItemEx(SessionId, searchPattern, itemSearchOptions, typesToSearch, MaxItemSearchResult);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public Lanralin.Core.ItemSearchInfo[] SearchItem(string searchPattern)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SearchItem", "RT");
            }

            Lanralin.Core.ItemSearchInfo[] ret = new Lanralin.Core.ItemSearchInfo[0];
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online && IsRequiredVersion(2.46))
                {
                    ret = m_LanralinRT.SearchItem(SessionId, searchPattern, MaxItemSearchResult);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }        

        /// <summary>
        /// Returns null on any error, including not Online, because the default response carries
        /// NoCommErr. Returns an empty array when the core sends no values.
        /// </summary>
        public AceExecution[] GetItemSimulationTrades(string itemid, string context)
        {
            ExecutionResponse resp = new ExecutionResponse();
            resp.Error = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    resp = m_LanralinRT.GetItemSimulationTrades(SessionId, itemid, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            if (!string.IsNullOrEmpty(resp.Error))
            {
                Logger.WriteError("GetItemSimulationTrades returned error {0}", resp.Error);
                return null;
            }

            if (resp.Values == null)
            {
                return new AceExecution[0];
            }

            return resp.Values.ToArray();
        }

        /// <summary>
        /// The core's reply, or NoCommErr, is logged and returned.
        /// </summary>
        public string AddSimulation(string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.AddSimulation(SessionId, itemid, amount, price, commission, time, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            Logger.WriteVerbose("AddSimulation: {0}", ret);

            return ret;
        }

        /// <summary>
        /// The reply is only logged; the caller gets no result. The two delete calls below do the
        /// same.
        /// </summary>
        public void DeleteSimulation(string tradeid, string context)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.DeleteSimulation(SessionId, tradeid, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            Logger.WriteVerbose("DeleteSimulation: {0}", ret);
        }

        public void DeleteSimulationsForItem(string itemid, string context)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.DeleteSimulationsForItem(SessionId, itemid, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            Logger.WriteVerbose("DeleteSimulationsForItem: {0}", ret);
        }

        public void DeleteAllAccountSimulations(string context)
        {
            string ret = NoCommErr;

            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.DeleteAllAccountSimulations(SessionId, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            Logger.WriteVerbose("DeleteAllAccountSimulation: {0}", ret);
        }

        #endregion RT Service

        #region LanralinHist Service
        /// <summary>
        /// Returns a response with Error set to NoCommErr when not Online or on a communication or
        /// timeout error; GetHistDataTimeout below works the same way.
        /// </summary>
        public HistDataResponse GetHistData(string seccode, string datakind, string cycle,
                                            string tradestage, DateTime startdt, DateTime enddt)
        {  
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetHistData", "LanralinHist");
            }

            HistDataResponse ret = new HistDataResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetHistData(SessionId, seccode, datakind, cycle, tradestage, startdt, enddt);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public HistDataResponse GetHistDataTimeout(string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt)
        { 
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetHistDataTimeout", "LanralinHist");
            }

            HistDataResponse ret = new HistDataResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetHistDataTimeout(SessionId, seccode, datakind, cycle, tradestage, startdt, enddt);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Batch history request used by DoLanralinHistData; same error contract as GetHistData.
        /// </summary>
        public MultiHistDataResponse MultiGetHistData(MultiHistDataRequest reqs)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("MultiGetHistData", "LanralinHist");
            }

            MultiHistDataResponse ret = new MultiHistDataResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.MultiGetHistData(SessionId, reqs);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e, "MultiGetHistData");
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e, "MultiGetHistData");
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Same pattern as MultiGetHistData, for aggregated trades.
        /// </summary>
        public MultiAggTradesResponse MultiGetAggTrades(MultiHistDataRequest reqs)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("MultiGetHistData", "LanralinHist");
            }
            MultiAggTradesResponse ret = new MultiAggTradesResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.MultiGetAggTrades(SessionId, reqs);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e, "MultiGetHistData");
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e, "MultiGetHistData");
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string GetKnownRate(string seccode, DateTime date)
        {
            if (LanralinHist == null)
            {
                throw new NoServiceException("GetKnownRate", "LanralinHist");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinHist.GetKnownRate(SessionId, seccode, date);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        #endregion LanralinHist Service

        #region Lanralin Trade

        /// <summary>
        /// Cores older than 4.62 get an error naming their version without a call being made;
        /// otherwise the same error contract as the other calls.
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string seccode, int lastCount)
        {
            if (m_LanralinTrade == null)
            {
                throw new NoServiceException("GetTradesEx", "LanralinTrade");
            }

            LanralinTradeExResponse ret = new LanralinTradeExResponse();
            ret.Error = NoCommErr;
            try
            {
                if (!IsRequiredVersion(4.62))
                {
                    ret.Error = string.Format("Trades - not supported by core ver {0}", CoreVersion);
                    Logger.WriteError("GetTradesEx - not supported by core ver {0}", CoreVersion);
                    return ret;
                }

                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinTrade.GetTradesEx(SessionId, seccode, lastCount);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public MultiLanralinTradeExResponse MultiGetTradesEx(MultiLanralinTradeRequest requests)
        {
            if (m_LanralinTrade == null)
            {
                throw new NoServiceException("MultiGetTradesEx", "LanralinTrade");
            }

            MultiLanralinTradeExResponse ret = new MultiLanralinTradeExResponse();
            ret.Error = NoCommErr;
            try
            {
                if (!IsRequiredVersion(4.62))
                {
                    ret.Error = string.Format("Trades - not supported by core ver {0}", CoreVersion);
                    Logger.WriteError("MultiGetTradesEx - not supported by core ver {0}", CoreVersion);
                    return ret;
                }

                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinTrade.MultiGetTradesEx(SessionId, requests);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e, "MultiGetTradesEx");
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e, "MultiGetTradesEx");
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }
        #endregion

        #region LANRALIN Hist

        /// <summary>
        /// Creates an inactive history user; it takes part in polling only after it is registered
        /// and Active is set.
        /// </summary>
        public ILanralinHistUser CreateLanralinHistUser(Lanralin.Core.Item item, HistSqlDataKind dataKind, String cycle, TradeStage stage, DateTime start, DateTime end)
        {
            ILanralinHistUser ret = new LanralinHistUser(item);
            ret.DataKind = dataKind;
            ret.Cycle = cycle;
            ret.TradeStage = stage;
            ret.StartDate = start;
            ret.EndDate = end;
            ret.Active = false;
            return ret;
        }

        public HistDataResponse GetHistUserUpdates(ILanralinHistUser user)
        {
            return GetHistData(user.Item.Symbol, user.DataKind.ToString(), user.Cycle, user.TradeStage.ToString(), user.StartDate, user.EndDate);
        }

        void StartLanralinHistThread()
        {
            m_LanralinHistDataThread = new Thread(new ThreadStart(DoLanralinHistData));
            m_LanralinHistDataThread.IsBackground = true;
            m_LanralinHistDataThread.Name = "Core LanralinHist Data Manager";
            m_LanralinHistDataThread.Start();
        }

        /// <summary>
        /// Wraps the user with a not-available counter and indexes it by Id; a later registration
        /// with the same Id takes over the map entry.
        /// </summary>
        public void RegisterLanralinHistUser(ILanralinHistUser user)
        {
            LanralinHistUserInfo info;
            lock (m_LanralinHistUsers)
            {
                info = new LanralinHistUserInfo(user);
                m_LanralinHistUsers.Add(info);
                m_HistUserIdToInfo[user.Id] = info;
            }
        }

        /// <summary>
        /// Looks up the wrapper by the user's Id and removes it from both collections.
        /// </summary>
        public void UnRegisterLanralinHistUser(ILanralinHistUser user)
        {
            LanralinHistUserInfo info;
            lock (m_LanralinHistUsers)
            {
                if (m_HistUserIdToInfo.TryGetValue(user.Id, out info))
                {
                    if (m_LanralinHistUsers.Contains(info))
                    {
                        m_LanralinHistUsers.Remove(info);
                    }
                    m_HistUserIdToInfo.Remove(user.Id);
                }
            }
        }

        /// <summary>
        /// Makes the history thread poll now. Remote cores are throttled to once per second; a core
        /// URL containing "localhost" is never throttled.
        /// </summary>
        public void ForceHistUpdatesNow()
        {
            if (!m_CoreUrl.RxIsMatch("localhost"))
            {
                if (m_PrevForceHistUpdates.AddSeconds(1) > DateTime.Now)
                {
                    return;
                }
            }
            m_NextHistUpdate = DateTime.MinValue;
            HistUpdatesEvent.Set();
            m_PrevForceHistUpdates = DateTime.Now;
        }

        /// <summary>
        /// History polling loop. While Online and due, it sends one batch request for every active
        /// registered user and routes each response by ID. Repeated not-available answers count
        /// towards a timeout callback and shorten the next cycle. Data goes to the user's
        /// OnDataUpdate.
        /// </summary>
        private void DoLanralinHistData()
        {
            if (DEBUG)
            {
                int waitFor = 2000;
                Logger.WriteVerbose("CoreClient.DoLanralinHistData called. waiting {0}ms", waitFor);
                Thread.Sleep(waitFor);
                Logger.WriteVerbose("CoreClient.DoLanralinHistData starting");
            }

            int interval = 20;
            // Number of not-available answers tolerated before a timeout callback, at least 1.
            // With a 1000 ms update interval it is 5, so the sixth such answer since the last
            // timeout fires OnDataTimeOut and resets the count.
            int upNaMax = 5000 / LanralinHistUser.CoreUpdateInterval;
            if (upNaMax < 1)
            {
                upNaMax = 1;
            }

            while (!m_EndUpdates)
            {
                if (m_ConnectionStatus != ConnectionStatus.Online || m_NextHistUpdate > DateTime.Now)
                {
                    HistUpdatesEvent.WaitOne(interval);
                    continue;
                }
                LanralinHistUserInfo[] users = null;
                lock (m_LanralinHistUsers)
                {
                    if (m_LanralinHistUsers.Count == 0)
                    {
                        HistUpdatesEvent.WaitOne(interval);
                        continue;
                    }
                    users = new LanralinHistUserInfo[m_LanralinHistUsers.Count];
                    m_LanralinHistUsers.CopyTo(users);
                }

                List<HistDataRequest> reqs = new List<HistDataRequest>();
                Dictionary<string, LanralinHistUserInfo> dict = new Dictionary<string, LanralinHistUserInfo>();
                foreach (LanralinHistUserInfo user in users)
                {
                    ILanralinHistUser hu = user.User;
                    if (!hu.Active || hu.Item == null || string.IsNullOrEmpty(hu.Item.Symbol))
                    {
                        //skip null items like Json/CoreHist
                        continue;
                    }
                    // Each request is built from the user's current settings, so changes to dates
                    // or cycle apply on the next poll.
                    HistDataRequest hdr = user.GetRequest();
                    reqs.Add(hdr);
                    dict.Add(hdr.ID, user);
                }

                DateTime now = DateTime.Now;
                MultiHistDataRequest mhdr = new MultiHistDataRequest(reqs);
                MultiHistDataResponse mhdres = MultiGetHistData(mhdr);

                // A failed batch waits 20 ms and then polls again at once, because the next due
                // time is not moved.
                if (mhdres == null || !string.IsNullOrEmpty(mhdres.Error))
                {
                    Logger.WriteVerbose("DoLanralinHistData: response Error");
                    HistUpdatesEvent.WaitOne(interval);
                    continue;
                }

                bool forceUpdate = false;
                for (int i = 0; i < mhdres.Responses.Length; i++)
                {
                    HistDataResponse resp = mhdres.Responses[i];

                    if (resp == null || resp.DataKind == "")
                    {
                        continue;
                    }

                    HistSqlDataKind dataKind;
                    if (!Enum.TryParse<HistSqlDataKind>(resp.DataKind, out dataKind))
                    {
                        continue;
                    }

                    LanralinHistUserInfo user;
                    if (!dict.TryGetValue(resp.ID, out user))
                    {
                        continue;
                    }
                    // The core's actual data kind and the time are stored on the user even when
                    // the response carries an error.
                    user.User.RealDataKind = dataKind;
                    user.User.LastUpdate = DateTime.Now;

                    if (resp.Error == "!error!NIC!Not In Cache" || resp.Error == "!error!N/A!Data is not available")
                    {
                        user.UpdatesNACount++;
                        if (user.UpdatesNACount > upNaMax)
                        {
                            Logger.WriteInfo("Hist Data Timeout: {0}({2}) {1}", user.User.Item.Symbol, user.UpdatesNACount, user.User.DataKind);
                            user.User.OnDataTimeOut();
                            user.UpdatesNACount = 0;
                        }
                        // Clears LastUpdate and switches to the faster ForceUpdateInterval so the
                        // data is asked for again soon.
                        user.User.LastUpdate = DateTime.MinValue;
                        forceUpdate = true;
                    }
                    else if (!String.IsNullOrEmpty(resp.Error) && resp.Error != "!error!rng!No Data In Range" && resp.Values.Count == 0)
                    {
                        resp.Values.Add(new ChartPointInfo(DateTime.Today, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN));
                    }

                    if (resp.Values.Count > 0)
                    {
                        user.User.OnDataUpdate(resp.Values);
                    }
                }

                int updatescycle = LanralinHistUser.CoreUpdateInterval;
                if (forceUpdate)
                {
                    updatescycle = LanralinHistUser.ForceUpdateInterval;
                }

                m_NextHistUpdate = now.AddMilliseconds(updatescycle);
                // The wait is measured from the time captured before the request, and is never
                // shorter than 20 ms.
                int sleepInt = Math.Max((int)(m_NextHistUpdate - DateTime.Now).TotalMilliseconds, interval);
                HistUpdatesEvent.WaitOne(sleepInt);
            }
        }
        #endregion

        #region Lanralin Trade

        /// <summary>
        /// Clients of the same item symbol share one LanralinItemTradesClient, created on first
        /// use.
        /// </summary>
        public void RegisterLanralinTradeClient(LanralinTradeClient client)
        {
            LanralinItemTradesClient info;
            lock (m_TradeClients)
            {
                if (!m_TradeClients.TryGetValue(client.Item.Symbol, out info))
                {
                    info = new LanralinItemTradesClient(client.Item);
                    m_TradeClients.Add(client.Item.Symbol, info);
                }
                info.RegisterLanralinTradeClient(client);
            }
        }

        /// <summary>
        /// The shared per-symbol entry is removed once its reference count reaches zero.
        /// </summary>
        public void UnRegisterLanralinTradeClient(LanralinTradeClient client)
        {
            LanralinItemTradesClient info;
            lock (m_TradeClients)
            {
                if (!m_TradeClients.TryGetValue(client.Item.Symbol, out info))
                {
                    return;
                }
                info.UnRegisterLanralinTradeClient(client);
                if (info.Refs == 0)
                {
                    m_TradeClients.Remove(info.Item.Symbol);
                }
            }
        }

        void StartTradesThread()
        {
            m_TradesThread = new Thread(new ThreadStart(DoTradesData));
            m_TradesThread.IsBackground = true;
            m_TradesThread.Name = "Core Trades Manager";
            m_TradesThread.Start();
        }


        /// <summary>
        /// Same throttling as ForceHistUpdatesNow, for the trades thread.
        /// </summary>
        public void ForceTradeUpdatesNow()
        {
            if (!m_CoreUrl.RxIsMatch("localhost"))
            {
                if (m_PrevForceTradeUpdates.AddSeconds(1) > DateTime.Now)
                {
                    return;
                }
            }
            m_NextTradeUpdate = DateTime.MinValue;
            TradeUpdatesEvent.Set();
            m_PrevForceTradeUpdates = DateTime.Now;
        }

        /// <summary>
        /// Trade polling loop. While Online and due, it sends one batch request per symbol with
        /// active clients. Each error-free response goes to the aggregated client whose symbol it
        /// names.
        /// </summary>
        private void DoTradesData()
        {
            if (DEBUG)
            {
                int waitFor = 3000;
                Logger.WriteVerbose("CoreClient.DoTradesData called. waiting {0}ms", waitFor);
                Thread.Sleep(waitFor);
                Logger.WriteVerbose("CoreClient.DoTradesData starting");
            }

            int interval = 20;
            while (!m_EndUpdates)
            {
                if (m_ConnectionStatus != ConnectionStatus.Online || m_NextTradeUpdate > DateTime.Now)
                {
                    TradeUpdatesEvent.WaitOne(interval);
                    continue;
                }
                LanralinItemTradesClient[] users = null;
                Dictionary<string, LanralinItemTradesClient> tclients = new Dictionary<string,LanralinItemTradesClient>();
                lock (m_TradeClients)
                {
                    if (m_TradeClients.Count == 0)
                    {
                        TradeUpdatesEvent.WaitOne(interval);
                        continue;
                    }
                    users = m_TradeClients.Values.ToArray();
                }

                List<LanralinTradeRequest> reqs = new List<LanralinTradeRequest>();
                foreach (LanralinItemTradesClient user in users)
                {
                    if (user.Actives == 0 || user.Item == null || string.IsNullOrEmpty(user.Item.Symbol))
                    {
                        //skip null items like Json/CoreHist
                        continue;
                    }
                    LanralinTradeRequest req = user.GetRequest();
                    reqs.Add(req);
                    tclients.Add(req.Symbol, user);
                }

                // The next due time is set before the call, so a slow call shortens the following
                // wait.
                m_NextTradeUpdate = DateTime.Now.AddMilliseconds(LanralinItemTradesClient.CoreUpdateInterval);
                MultiLanralinTradeRequest multiReq = new MultiLanralinTradeRequest(reqs);
                MultiLanralinTradeExResponse multiRes = MultiGetTradesEx(multiReq);

                // A failed batch waits 20 ms; because the due time already moved, the next attempt
                // waits for it.
                if (multiRes == null || multiRes.Responses == null || !string.IsNullOrEmpty(multiRes.Error))
                {
                    Logger.WriteVerbose("DoTradesData: response Error");
                    TradeUpdatesEvent.WaitOne(interval);
                    continue;
                }

                for (int i = 0; i < multiRes.Responses.Length; i++)
                {
                    LanralinTradeExResponse resp = multiRes.Responses[i];
                    if (resp.Error != "")
                    {
                        continue;
                    }
                    LanralinItemTradesClient client;

                    if (tclients.TryGetValue(resp.Symbol, out client))
                    {
                        client.OnDataUpdate(resp.Values, resp.TotalRefresh, resp.TotalTradeInfo);
                    }
                }

                int sleepInt = (int)(m_NextTradeUpdate - DateTime.Now).TotalMilliseconds;
                if (sleepInt < interval)
                {
                    sleepInt = interval;
                }
                TradeUpdatesEvent.WaitOne(sleepInt);
            }
        }

        #endregion Lanralin Trade

        #region AlertService

        /// <summary>
        /// Returns null when not Online or on a communication or timeout error; the alert calls
        /// below that return objects use the same null convention.
        /// </summary>
        public string GetAlertsEnvProperty(string prop)
        {
            string ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetProperty(SessionId, prop);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public AlertsOccurred GetAlertsOccurred(DateTime lastRequest)
        {
            AlertsOccurred ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsOccurred(SessionId, lastRequest);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);                
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// TimeoutException has no handler of its own here, so the general handler logs it and
        /// rethrows it.
        /// </summary>
        public Alert GetAlert(string alertId, bool refreshData)
        {
            Alert ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlert(SessionId, alertId, refreshData);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert[] GetAlerts(string itemId, bool refreshData)
        {
            Alert[] ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlerts(SessionId, itemId, refreshData);
                    
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert ResetAlertData(string alertXml)
        {
            Alert ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.ResetAlertData(SessionId, alertXml);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert RefreshAlertToEdit(string alertXml, bool refreshParams)
        {
            Alert ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.RefreshAlertToEdit(SessionId, alertXml, refreshParams);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public AlertTemplateInfo[] GetAlertsTemplates(string item)
        {
            AlertTemplateInfo[] ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsTemplates(SessionId, item);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert[] GetAlertsToEdit(string item)
        {
            Alert[] ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.GetAlertsToEdit(SessionId, item);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        public Alert CreateAlert(string templateId, string item)
        {
            Alert ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.CreateAlert(SessionId, templateId, item);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Returns NoCommErr when not Online or on a communication or timeout error; DeleteAlert
        /// does the same.
        /// </summary>
        public string ModifyAlert(string alertXml)
        {
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.ModifyAlert(SessionId, alertXml);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string DeleteAlert(int alertId)
        {
            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_AlertClient.DeleteAlert(SessionId, alertId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);

            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }
        #endregion

        #region LanralinDay
        /// <summary>
        /// Returns a response whose Error is NoCommErr when not Online or when the call fails; the
        /// next two day queries follow the same pattern.
        /// </summary>
        public LanralinDayResponse LanralinDayQuery(string query, string symbol = null)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQuery", "LanralinDay");
            }

            LanralinDayResponse ret = new LanralinDayResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinDayService.Query(SessionId, query, symbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public LanralinDayQueryInfoResponse LanralinDayQueryInfo(string query)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQueryInfo", "LanralinDay");
            }

            LanralinDayQueryInfoResponse ret = new LanralinDayQueryInfoResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinDayService.QueryFieldsInfo(SessionId, query);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public LanralinDayScalarResponse LanralinDayScalar(string query)
        {
            if (LanralinDayService == null)
            {
                throw new NoServiceException("LanralinDayQuery", "LanralinDay");
            }

            LanralinDayScalarResponse ret = new LanralinDayScalarResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = LanralinDayService.ExecuteScalar(SessionId, query);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Keep-alive for the day service: it reads the update time once a minute while Online,
        /// ignores any error and always re-arms the timer.
        /// </summary>
        void KeepLanralinDayAlive(object state)
        {
            m_LanralinDayTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    LanralinDayService.GetUpdateTime(SessionId);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_LanralinDayTimer.Change(60000, Timeout.Infinite);
            }
        }
        #endregion

        #region Client Only

        /// <summary>
        /// Always null in this client; GetContextItems below likewise.
        /// </summary>
        public List<Lanralin.Core.Item> GetAccountItems(string userId, Context context)
        {
            return null;
        }

        public List<Lanralin.Core.Item> GetContextItems(string sid, Context context, bool headers = true)
        {
            return null;
        }

        public XElement GetAllAccounts()
        {
            return GetAccountsFromCore();
        }

        /// <summary>
        /// Returns an "error" element holding NoCommErr when not Online. Every exception is logged
        /// and rethrown, so callers see communication failures as exceptions.
        /// </summary>
        public XElement GetAccountsFromCore()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAllAccounts", "RT");
            }

            XElement ret = new XElement("error", NoCommErr);
            
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetAllAccounts(SessionId);
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }
        
        /// <summary>
        /// Answers from the cache when it can. In dealer mode without a Toren server it returns a
        /// fixed Hebrew caption. Otherwise it queues the id, arms the lookup timer for 10 ms and
        /// returns the same caption GetErrorCaption uses offline. Owners are told through
        /// OnAccountName when the real name arrives.
        /// </summary>
        public string GetAccountName(string id)
        {
            if(id == null)
            {
                return null;
            }

            string name;
            if(m_AccountNamesCache.TryGetValue(id, out name))
            {
                return name;
            }

            if(m_TorenUrl == null && !string.IsNullOrEmpty(m_IISUrl))
            {
                return "חסר";
            }

            m_AccountsToGet.TryAdd(id, true);
            m_AccNameTimer.Change(10, Timeout.Infinite);
            return "מתעדכן";
        }

        string GetAccountNameInternal(string id)
        {
            return GetAccountNameFromCore(id);
        }

        /// <summary>
        /// Resolves every queued account id. Each name is cached, keeping a value that is already
        /// present, and the owners are told. A lookup that throws ends the pass; the ids not yet
        /// done stay queued until GetAccountName arms the timer again.
        /// </summary>
        private void GetAccountNameTimer(object state)
        {
            List<string> done = new List<string>();

            if (DEBUG && m_AccountsToGet.Count > 0)
            {
                Logger.WriteVerbose("GetAccountNameTimer - {0} accounts", m_AccountsToGet.Count);
            }
            
            foreach(string s in m_AccountsToGet.Keys)
            {
                string name = null;
                try
                {
                    name = GetAccountNameInternal(s);
                }
                catch(Exception)
                {
                    Logger.WriteError("GetAccountNameTimer() - failed to get name for {0}", s);
                    return;
                }

                m_AccountNamesCache.AddOrUpdate(s, name, (k, v) => v);
                NotifyAccountNameChanged(s);
                done.Add(s);
            }

            // Ids are removed only after the loop, so an id queued during the pass stays for the
            // next one.
            foreach(string s in done)
            {
                bool b;
                m_AccountsToGet.TryRemove(s, out b);
            }
        }

        /// <summary>
        /// Calls OnAccountName on the owner of each enabled cluster while holding SyncObject, so
        /// those handlers run inside the cluster lock.
        /// </summary>
        public void NotifyAccountNameChanged(string context)
        {
            lock (SyncObject)
            {
                foreach(ClientCluster cluster in m_Clusters)
                {
                    if(cluster.Enabled)
                    {
                        IClusterUser owner = cluster.Owner;
                        if(owner != null)
                        {
                            owner.OnAccountName(context);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns NoCommErr when not Online. Any exception is logged and rethrown, which ends the
        /// pass in GetAccountNameTimer.
        /// </summary>
        string GetAccountNameFromCore(string context)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetAccountName", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetAccountName(SessionId, context);
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }
            return ret;
        }
        #endregion Client Only

        /// <summary>
        /// A null srvkind defaults to "generalurlformat". The call is made without checking the
        /// connection status, and any exception is logged and gives "".
        /// </summary>
        public string GetItemUrl(string url, string srvkind)
        {
            if (m_WebMisc == null)
            {
                throw new NoServiceException("LanralinWebMisc", "WebMisc");
            }

            if(srvkind == null)
            {
                srvkind = "generalurlformat";
            }

            try
            {
                return m_WebMisc.ItemUrl(SessionId, url, srvkind, string.Empty);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "GetItemUrl");
            }
            return string.Empty;
        }

        #region CoreHub Service
        /// <summary>
        /// Returns -2 for an empty resource without a call. The first call after start or reconnect
        /// also creates the one-minute downloads keep-alive timer. The core call is not guarded, so
        /// its exceptions reach the caller.
        /// </summary>
        public int StartDownload(string resource)
        {
            if (m_CoreHub == null)
            {
                throw new NoServiceException("StartDownload", "CoreHub");
            }
            if (string.IsNullOrEmpty(resource))
            {
                return -2;
            }
            int ret = m_CoreHub.StartDownload(SessionId, resource);

            if (m_NeedSetDownloadsTimer)
            {
                m_NeedSetDownloadsTimer = false;
                TimerCallback cb = new TimerCallback(DownloadsTimer);
                m_DownloadsKeepAliveTimer = new Timer(cb, null, 60000, Timeout.Infinite);
            }

            return ret;
        }

        /// <summary>
        /// Reads a range of a started download with no status check; exceptions reach the caller.
        /// </summary>
        public Stream ProcessDownload(int id, int pos, int len)
        {
            if (m_CoreHub == null)
            {
                throw new NoServiceException("ProcessDownload", "CoreHub");
            }

            return m_CoreHub.ProcessDownload(SessionId, id, pos, len);
        }

        /// <summary>
        /// Keep-alive for downloads. It reads the download info once a minute, logs a null reply or
        /// an Error attribute, then re-arms.
        /// </summary>
        private void DownloadsTimer(object state)
        {
            if (m_CoreHub == null)
            {
                throw new NoServiceException("DownloadsTimer", "CoreHub");
            }

            m_DownloadsKeepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);

            XElement offlist = m_CoreHub.GetDownloadInfo(SessionId);

            if(offlist == null)
            {
                Logger.WriteError("DownloadsTimer: null response");
            }
            else
            {
                XAttribute att = offlist.Attribute("Error");
                if(att != null && !string.IsNullOrEmpty(att.Value))
                {
                    Logger.WriteError("DownloadsTimer: error {0}", att.Value);
                }
            }

            m_DownloadsKeepAliveTimer.Change(60000, Timeout.Infinite);
        }

        #endregion

        #region LanralinDayService
        /// <summary>
        /// Returns NoCommErr when not Online or on a communication or timeout error. The RT
        /// parameter calls below follow the same pattern.
        /// </summary>
        public string GetBondCalcData(string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetBondCalcData", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetBondCalcData(SessionId, symbol, bondfield, rate, calcDate, nextMontInf, couponPerYear, nextVariableCoupon);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns a response whose Error is NoCommErr when not Online or on a communication or
        /// timeout error.
        /// </summary>
        public ArrayResponse GetManyFields(string seccode, string fieldlist, string context)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetManyFields", "RT");
            }

            ArrayResponse ret = new ArrayResponse();
            ret.Error = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetManyFields(SessionId, seccode, fieldlist, context);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// TimeoutException has no handler of its own here, so the general handler logs it and
        /// rethrows it.
        /// </summary>
        public string GetIntegrateFlow(string symbol, double rate, double capital)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetIntegrateFlow", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetIntegrateFlow(SessionId, symbol, rate, capital);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string GetParams()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetParams", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetParams(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string SetParams(string xml)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetParams", "RT");
            }

            string ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetParams(SessionId, xml);
                }
            }
            catch(CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public object GetParamValue(string itemSymbol, string param)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetParamValue", "RT");
            }

            object ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetParamValue(SessionId, itemSymbol, param);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Returns null on cores older than 3.22, when not Online or on a communication or timeout
        /// error; InflationSetCmd below has the same rules.
        /// </summary>
        public string[] GetInflationSets()
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("GetInflationSets", "RT");
            }

            string[] ret = null;
            try
            {
                if (!IsRequiredVersion(3.22))
                {
                    Logger.WriteError("GetInflationSets - not supported by core ver {0}", CoreVersion);
                    return null;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.GetInflationSets(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string InflationSetCmd(string id, string header, string cmd)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("InflationSetCmd", "RT");
            }

            string ret = null;
            try
            {
                if (!IsRequiredVersion(3.22))
                {
                    Logger.WriteError("InflationSetCmd - not supported by core ver {0}", CoreVersion);
                    return null;
                }
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.InflationSetCmd(SessionId, id, header, cmd);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }        
        #endregion LanralinDayService

        #region NewsService
        /// <summary>
        /// Returns null when not Online or on a communication or timeout error; the other two news
        /// calls do the same.
        /// </summary>
        public InfoPage GetInfoPage(string pageId)
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetInfoPage", "News");
            }

            InfoPage ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetInfoPage(SessionId, pageId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }


        public MsgGroup GetMsgGroup(string pageId)
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetMsgGroup", "News");
            }

            MsgGroup ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetMsgGroup(SessionId, pageId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        public string GetNewsPagesPath()
        {
            if (m_NewsService == null)
            {
                throw new NoServiceException("GetNewsPagesPath", "News");
            }

            string ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_NewsService.GetNewsPagesPath(SessionId);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        
        /// <summary>
        /// Returns NoCommErr when not Online or on a communication or timeout error.
        /// </summary>
        public object SetParamValue(string param, string selKind, string value)
        {
            if (m_LanralinRT == null)
            {
                throw new NoServiceException("SetParamValue", "RT");
            }

            object ret = NoCommErr;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinRT.SetParamValue(SessionId, param, selKind, value);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }
        #endregion NewsService

        /// <summary>
        /// Reads sec_type_code through GetData and returns true only for the listed codes. An
        /// offline NoCommErr, or any value that does not parse, leaves type at 0 and gives false.
        /// </summary>
        public bool isStockForeign(Lanralin.Core.Item item)
        {
            int type;
            object ret = GetData(item.Symbol, "sec_type_code");
            if (ret == null)
            {
                return false;
            }

            Int32.TryParse(ret.ToString(), out type);
            if (type == 23 || type == 24 || (type >= 49 && type <= 55))
            {
                return true;
            }

            return false;
        }
    
        /// <summary>
        /// Returns null when not Online or on a communication or timeout error.
        /// </summary>
        public Lanralin.Core.LanralinDayResponse Hodek(Lanralin.Core.Item item)
        {
            if (m_LanralinDayService == null)
            {
                throw new NoServiceException("Hodek", "LanralinDay");
            }

            LanralinDayResponse ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinDayService.Hodek(SessionId, item.Symbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Runs a day query for the item's symbol; returns null when not Online or on a
        /// communication or timeout error.
        /// </summary>
        public Lanralin.Core.LanralinDayResponse LanralinDayQ(Lanralin.Core.Item item, String query)
        {
            if (m_LanralinDayService == null)
            {
                throw new NoServiceException("Query", "LanralinDay");
            }

            LanralinDayResponse ret = null;
            try
            {
                if (m_ConnectionStatus == ConnectionStatus.Online)
                {
                    ret = m_LanralinDayService.Query(SessionId, query, item.Symbol);
                }
            }
            catch (CommunicationException e)
            {
                Logger.WriteException(e);
            }
            catch (TimeoutException e)
            {
                Logger.WriteException(e);
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
                throw;
            }

            return ret;
        }
        
        /// <summary>
        /// The message names the method and service, for example "CoreClient.GetData() - no
        /// RTService Client?".
        /// </summary>
        class NoServiceException : AceException
        {
            public NoServiceException(string methodName, string serviceName)
                : base("CoreClient." + methodName + "() - no " + serviceName + "Service Client?")
            {
            }
        }

        /// <summary>
        /// Pairs a registered history user with its count of not-available answers for
        /// DoLanralinHistData.
        /// </summary>
        class LanralinHistUserInfo
        {
            public ILanralinHistUser User;
            public LanralinHistUserInfo(ILanralinHistUser user)
            {
                User = user;
                UpdatesNACount = 0;
            }

            public int UpdatesNACount
            {
                get;
                set;
            }

            /// <summary>
            /// Builds a request from the user's current properties. The user's Id becomes the
            /// request ID, which the polling loop uses to route the response back.
            /// </summary>
            public HistDataRequest GetRequest()
            {
                HistDataRequest ret = new HistDataRequest();
                ret.ID = User.Id;
                ret.Seccode = User.Item.Symbol;
                ret.DataKind = User.DataKind.ToString();
                ret.Cycle = User.Cycle;
                ret.TradeStage = User.TradeStage.ToString();
                ret.StartDt = User.StartDate;
                ret.EndDt = User.EndDate;
                return ret;
            }
        }
    }
}
