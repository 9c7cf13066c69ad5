// STAND-IN: the Core's services over in-memory state seeded from the data file (see Program.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Lanralin.Core;
using Lanralin.Misc;
using LanralinSecure;

namespace Lanralin.CoreServer
{
    /// <summary>
    /// Every service takes as sid a logged-in session (the hash of its token), a valid token, or ""
    /// where the data file allows anonymous use; any other sid is answered with an "!error!" text.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    partial class CoreService : ILanralinInfo, ILanralinSession, IRTService, ISpreadService, ILanralinHistService, ILanralinDayService,
        IWebMiscService, ILanralinTradeService, IAlertService, ICoreHubService, INewsService
    {
        public readonly ManualResetEvent Exit = new ManualResetEvent(false);

        readonly XElement m_Data;
        readonly string m_Dir;
        readonly int m_Port;
        readonly object m_Lock = new object();
        readonly Dictionary<string, string> m_Sessions = new Dictionary<string, string>();

        string m_Perms;
        DateTime m_HierChanged, m_UdfLoaded, m_AccountsUpdate, m_ParamsUpdate;

        public CoreService(string dataFile, int port)
        {
            m_Data = XElement.Load(dataFile);
            m_Dir = Path.GetDirectoryName(dataFile);
            m_Port = port;
            m_Perms = Attr(m_Data, "Perms");
            DateTime written = File.GetLastWriteTime(dataFile);
            m_HierChanged = m_UdfLoaded = m_AccountsUpdate = m_ParamsUpdate = written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond));
            LoadRT();
            LoadHist();
            LoadAccounts();
        }

        static string Attr(XElement e, string name)
        {
            XAttribute a = e == null ? null : e.Attribute(name);
            return a == null ? "" : a.Value;
        }

        /// <summary>
        /// The XML text read, or null and the reason in err where it is no XML.
        /// </summary>
        static XElement ParseXml(string xml, out string err)
        {
            err = null;
            try
            {
                return XElement.Parse(xml);
            }
            catch (XmlException e)
            {
                err = "!error!XML!" + e.Message;
                return null;
            }
        }

        /// <summary>
        /// A list that came in a request; one sent empty may arrive as null.
        /// </summary>
        static IEnumerable<T> All<T>(IEnumerable<T> list)
        {
            return list ?? Enumerable.Empty<T>();
        }

        static string Text(DateTime t)
        {
            return t.ToString(DateTimeParser.Format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The user a sid stands for ("" when anonymous), or null when it is refused.
        /// </summary>
        string UserOf(string sid)
        {
            if (sid == "")
                return Attr(m_Data, "Anonymous") == "true" ? "" : null;
            string user;
            lock (m_Lock)
            {
                if (sid != null && m_Sessions.TryGetValue(sid, out user))
                    return user;
            }
            return TokenUser(sid);
        }

        string TokenUser(string token)
        {
            CoreToken t;
            if (!CoreToken.TryParse(token, out t, true) || !m_Data.Elements("User").Any(u => Attr(u, "Id") == t.UserId))
                return null;
            return t.UserId;
        }

        string SidError(string sid)
        {
            return UserOf(sid) == null ? "!error!SID!Bad session" : null;
        }

        #region LanralinInfo

        public LanralinCoreStatus GetStatus()
        {
            return LanralinCoreStatus.OK;
        }

        public XElement GetCoreInfo(string sid)
        {
            string err = SidError(sid);
            if (err != null)
                return new XElement("Error", err);

            XElement files = null;
            string dir = Path.Combine(m_Dir, Attr(m_Data, "Files"));
            if (Attr(m_Data, "Files") != "" && Directory.Exists(dir))
            {
                files = new XElement("FilesInfo", new XAttribute("Dir", dir),
                    new DirectoryInfo(dir).GetFiles().Select(f => new XElement("File", new XAttribute("Name", f.Name),
                        new XAttribute("Length", f.Length), new XAttribute("Time", Text(f.LastWriteTime)))));
            }

            // In this stub the m2k, Upgrade and LanralinHist parts are fixed texts, not read from
            // any live connection. The change times start at the data file's write time and move
            // only through ProviderCommand.
            return new XElement("CoreInfo", new XAttribute("Version", Attr(m_Data, "Version")),
                new XElement("Services", new XElement("LanralinRT", new XAttribute("Http", string.Format("http://*:{0}/", m_Port + 1)))),
                new XElement("m2k", new XAttribute("M2kDataConnected", "true"), new XAttribute("M2kConnectionMode", "thub_tcp"), new XAttribute("M2kTcpServer", "")),
                new XElement("Upgrade", new XAttribute("OnUpgrade", "false")),
                new XElement("hier", new XAttribute("HierarchyChanged", Text(m_HierChanged))),
                new XElement("userformula", new XAttribute("LoadedAt", Text(m_UdfLoaded))),
                new XElement("Account", new XAttribute("Update", Text(m_AccountsUpdate))),
                new XElement("perms", new XAttribute("Allowed", m_Perms)),
                new XElement("LanralinHist", new XAttribute("Connectiontype", "memory"), new XAttribute("UseNetConnection", "false")),
                new XElement("ParamsTree", new XAttribute("UpdateTime", Text(m_ParamsUpdate))),
                files);
        }

        public string GetCoreProperty(string sid, string pname)
        {
            return SidError(sid) ?? Property(m_Data, pname);
        }

        public string GetUserProperty(string sid, string pname)
        {
            string user = UserOf(sid);
            if (user == null)
                return SidError(sid);
            return Property(m_Data.Elements("User").FirstOrDefault(u => Attr(u, "Id") == user), pname);
        }

        static string Property(XElement owner, string name)
        {
            return owner == null ? "" : Attr(owner.Elements("Property").FirstOrDefault(p => Attr(p, "Name") == name), "Value");
        }

        #endregion LanralinInfo

        #region LanralinSession

        public string Login(string userid, string token)
        {
            string user = TokenUser(token);
            if (user == null || user != userid)
                return string.Format("!error!LOG!User {0} is not allowed on this Core", userid);
            lock (m_Lock)
            {
                m_Sessions[Security.CalcTokenHash(token).ToString()] = user;
            }
            return "ok";
        }

        public SessionUser[] GetSessions()
        {
            lock (m_Lock)
            {
                return m_Sessions.Select(s => new SessionUser { SessionId = s.Key, UserId = s.Value }).ToArray();
            }
        }

        public string RenewToken(string sid, string token)
        {
            string user = UserOf(sid);
            if (user == null || TokenUser(token) != user)
                return "!error!TOK!no token";
            lock (m_Lock)
            {
                m_Sessions[Security.CalcTokenHash(token).ToString()] = user;
            }
            return "";
        }

        public string Disconnect(string sid)
        {
            lock (m_Lock)
            {
                bool removed = m_Sessions.Remove(sid) | m_Sessions.Remove(Security.CalcTokenHash(sid).ToString());
                return removed ? "" : "!error!SID!No such session";
            }
        }

        #endregion LanralinSession

        /// <summary>
        /// Commands (others are ignored): "exit" stops the Core; "perms a;b" sets the allowed permissions; "hier",
        /// "userformula" and "accounts" mark the hierarchy, the user formulas or the accounts changed.
        /// </summary>
        public void ProviderCommand(string cmd)
        {
            string[] words = (cmd ?? "").Split(new[] { ' ' }, 2);
            switch (words[0])
            {
                case "exit": Exit.Set(); break;
                case "perms": m_Perms = words.Length > 1 ? words[1] : ""; break;
                case "hier": m_HierChanged = DateTime.Now; break;
                case "userformula": m_UdfLoaded = DateTime.Now; break;
                case "accounts": m_AccountsUpdate = DateTime.Now; break;
            }
        }
    }
}
