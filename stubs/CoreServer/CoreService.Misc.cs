// STAND-IN: the Core's daily data, news, downloads and item links (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        readonly Dictionary<int, string> m_Downloads = new Dictionary<int, string>();
        readonly DateTime m_Loaded = DateTime.Now;
        int m_DownloadCount;

        #region LanralinDay

        /// <summary>
        /// The daily rows (Day elements) of the symbol, of every item when none, with the columns the
        /// query lists (comma-separated attribute names).
        /// </summary>
        public LanralinDayResponse Query(string sid, string query, string symbol)
        {
            string[] columns = (query ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
            IEnumerable<XElement> rows = m_Data.Elements("Day").Where(d => string.IsNullOrEmpty(symbol) || NoCase.Equals(Attr(d, "Item"), symbol));
            return new LanralinDayResponse
            {
                Error = SidError(sid) ?? "", Columns = columns,
                Rows = SidError(sid) != null ? new string[0][] : rows.Select(d => columns.Select(c => Attr(d, c)).ToArray()).ToArray()
            };
        }

        public LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query)
        {
            return new LanralinDayQueryInfoResponse
            {
                Error = SidError(sid) ?? "",
                Fields = Query(sid, query, null).Columns.Select(c => m_Fields.ContainsKey(c) ? m_Fields[c] : new FieldInfo(c, c)).ToArray()
            };
        }

        public LanralinDayScalarResponse ExecuteScalar(string sid, string query)
        {
            LanralinDayResponse r = Query(sid, query, null);
            bool any = r.Rows.Length > 0 && r.Columns.Length > 0;
            return new LanralinDayScalarResponse { Error = r.Error != "" ? r.Error : any ? "" : "!error!rng!No Data", Value = any ? r.Rows[0][0] : "" };
        }

        /// <summary>
        /// The item's latest daily row, with all its columns.
        /// </summary>
        public LanralinDayResponse Hodek(string sid, string symbol)
        {
            XElement last = m_Data.Elements("Day").Where(d => NoCase.Equals(Attr(d, "Item"), symbol)).OrderBy(d => Attr(d, "Date")).LastOrDefault();
            if (SidError(sid) != null || last == null)
                return new LanralinDayResponse { Error = SidError(sid) ?? "!error!rng!No Data", Columns = new string[0], Rows = new string[0][] };
            string[] columns = last.Attributes().Select(a => a.Name.LocalName).ToArray();
            return new LanralinDayResponse { Error = "", Columns = columns, Rows = new[] { columns.Select(c => Attr(last, c)).ToArray() } };
        }

        public DateTime GetUpdateTime(string sid)
        {
            return m_Loaded;
        }

        #endregion LanralinDay

        #region news

        XElement News
        {
            get { return m_Data.Element("News") ?? new XElement("News"); }
        }

        public string GetNewsPagesPath(string sid)
        {
            return SidError(sid) ?? Attr(News, "Path");
        }

        public InfoPage GetInfoPage(string sid, string pageId)
        {
            XElement p = News.Elements("Page").FirstOrDefault(e => Attr(e, "Id") == pageId);
            return SidError(sid) != null || p == null ? null : new InfoPage { PageId = pageId, Title = Attr(p, "Title"), Text = Attr(p, "Text") };
        }

        public MsgGroup GetMsgGroup(string sid, string pageId)
        {
            return SidError(sid) != null ? null : new MsgGroup
            {
                PageId = pageId, Messages = News.Elements("Msg").Where(m => Attr(m, "Page") == pageId).Select(m => Attr(m, "Text")).ToArray()
            };
        }

        #endregion news

        #region CoreHub

        /// <summary>
        /// Opens a file under the Core's folder for download and answers its id; -1 for a file that
        /// is not there.
        /// </summary>
        public int StartDownload(string sid, string resource)
        {
            string path = Path.GetFullPath(Path.Combine(m_Dir, resource ?? ""));
            if (SidError(sid) != null || !path.StartsWith(m_Dir + Path.DirectorySeparatorChar) || !File.Exists(path))
                return -1;
            lock (m_Downloads)
            {
                m_Downloads[++m_DownloadCount] = path;
                return m_DownloadCount;
            }
        }

        /// <summary>
        /// The bytes of a download from pos, at most len of them; none past its end.
        /// </summary>
        public Stream ProcessDownload(string sid, int id, int pos, int len)
        {
            string path;
            lock (m_Downloads)
            {
                if (SidError(sid) != null || !m_Downloads.TryGetValue(id, out path))
                    return new MemoryStream();
            }
            byte[] all = File.ReadAllBytes(path);
            pos = Math.Min(Math.Max(pos, 0), all.Length);
            return new MemoryStream(all, pos, Math.Min(Math.Max(len, 0), all.Length - pos));
        }

        public XElement GetDownloadInfo(string sid)
        {
            lock (m_Downloads)
            {
                return new XElement("Downloads", new XAttribute("Error", SidError(sid) ?? ""),
                    m_Downloads.Select(d => new XElement("Download", new XAttribute("Id", d.Key), new XAttribute("Resource", Path.GetFileName(d.Value)))));
            }
        }

        #endregion CoreHub

        /// <summary>
        /// The link of a url in the format the data file gives for its kind ({0} the url).
        /// </summary>
        public string ItemUrl(string sid, string url, string srvkind, string args)
        {
            XElement f = m_Data.Elements("UrlFormat").FirstOrDefault(e => Attr(e, "Kind") == srvkind);
            return SidError(sid) ?? (f == null ? "!error!URL!Unknown kind " + srvkind : string.Format(Attr(f, "Format"), Uri.EscapeDataString(url ?? "")));
        }
    }
}
