// STAND-IN: the Core's alerts (see Program.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        /// <summary>
        /// Keeps alerts in memory in m_Alerts, under a lock on that dictionary, and numbers new
        /// alerts from m_AlertCount. CheckAlerts sets Occurred on each unfired alert whose
        /// condition ("&gt;", "&lt;" or "=") the item's current value meets. GetAlertsOccurred
        /// returns the alerts fired after lastRequest, and ResetAlertData clears Occurred so the
        /// alert can fire again.
        /// </summary>
        readonly Dictionary<int, Alert> m_Alerts = new Dictionary<int, Alert>();
        int m_AlertCount;

        /// <summary>
        /// An alert as it travels: &lt;Alert Id TemplateId Item Field Condition Value /&gt;; null for
        /// text that is no XML.
        /// </summary>
        static Alert ReadAlert(string xml)
        {
            string err;
            XElement e = ParseXml(xml, out err);
            if (e == null)
                return null;
            int id;
            int.TryParse(Attr(e, "Id"), out id);
            return new Alert
            {
                Id = id, TemplateId = Attr(e, "TemplateId"), Item = Attr(e, "Item"), Field = Attr(e, "Field"),
                Condition = Attr(e, "Condition"), Value = Number(e, "Value")
            };
        }

        static bool Meets(Alert a, string value)
        {
            double v;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return false;
            return a.Condition == ">" ? v > a.Value : a.Condition == "<" ? v < a.Value : a.Condition == "=" && v == a.Value;
        }

        /// <summary>
        /// Fires the alerts on an item's field that its new value meets.
        /// </summary>
        void CheckAlerts(string item, string field)
        {
            lock (m_Alerts)
            {
                foreach (Alert a in m_Alerts.Values.Where(a => NoCase.Equals(a.Item, item) && NoCase.Equals(a.Field, field) && a.Occurred == DateTime.MinValue))
                {
                    if (Meets(a, Value(a.Item, a.Field, "")))
                        a.Occurred = DateTime.Now;
                }
            }
        }

        Alert Stored(int id)
        {
            Alert a;
            lock (m_Alerts)
            {
                return m_Alerts.TryGetValue(id, out a) ? a : null;
            }
        }

        public string GetProperty(string sid, string prop)
        {
            return SidError(sid) ?? Attr(m_Data.Elements("AlertProperty").FirstOrDefault(p => Attr(p, "Name") == prop), "Value");
        }

        public AlertTemplateInfo[] GetAlertsTemplates(string sid, string item)
        {
            return SidError(sid) != null ? new AlertTemplateInfo[0] : m_Data.Elements("AlertTemplate").Select(t => new AlertTemplateInfo
            {
                Id = Attr(t, "Id"), Name = Attr(t, "Name"), Field = Attr(t, "Field"), Condition = Attr(t, "Condition")
            }).ToArray();
        }

        /// <summary>
        /// Makes and keeps an alert of the template on the item, at the item's value now.
        /// </summary>
        public Alert CreateAlert(string sid, string templateId, string item)
        {
            AlertTemplateInfo t = GetAlertsTemplates(sid, item).FirstOrDefault(x => x.Id == templateId);
            double v;
            if (t == null || !double.TryParse(Value(item, t.Field, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return null;
            lock (m_Alerts)
            {
                Alert a = new Alert { Id = ++m_AlertCount, TemplateId = t.Id, Item = item, Field = t.Field, Condition = t.Condition, Value = v };
                m_Alerts[a.Id] = a;
                return a;
            }
        }

        /// <summary>
        /// Keeps the alert the XML gives, a new one where its Id is unknown.
        /// </summary>
        public string ModifyAlert(string sid, string alertXml)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            Alert a = ReadAlert(alertXml);
            if (a == null)
                return "!error!XML!Bad alert";
            lock (m_Alerts)
            {
                if (!m_Alerts.ContainsKey(a.Id))
                    a.Id = ++m_AlertCount;
                m_Alerts[a.Id] = a;
            }
            CheckAlerts(a.Item, a.Field);
            return "";
        }

        /// <summary>
        /// The kept alert the XML names, made ready to fire again.
        /// </summary>
        public Alert ResetAlertData(string sid, string alertXml)
        {
            Alert a = SidError(sid) == null ? ReadAlert(alertXml) : null;
            a = a == null ? null : Stored(a.Id);
            if (a != null)
                a.Occurred = DateTime.MinValue;
            return a;
        }

        /// <summary>
        /// The alert the XML gives; with refreshParams, at its item's value now.
        /// </summary>
        public Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams)
        {
            Alert a = SidError(sid) == null ? ReadAlert(alertXml) : null;
            double v;
            if (a != null && refreshParams && double.TryParse(Value(a.Item, a.Field, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                a.Value = v;
            return a;
        }

        public Alert GetAlert(string sid, string alertId, bool refreshData)
        {
            int id;
            return SidError(sid) == null && int.TryParse(alertId, out id) ? Stored(id) : null;
        }

        public Alert[] GetAlerts(string sid, string item, bool refreshData)
        {
            lock (m_Alerts)
            {
                return SidError(sid) != null ? new Alert[0] : m_Alerts.Values.Where(a => NoCase.Equals(a.Item, item)).ToArray();
            }
        }

        public Alert[] GetAlertsToEdit(string sid, string item)
        {
            return GetAlerts(sid, item, false);
        }

        /// <summary>
        /// The alerts fired since lastRequest, and the time to ask from next.
        /// </summary>
        public AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest)
        {
            lock (m_Alerts)
            {
                return new AlertsOccurred
                {
                    Error = SidError(sid) ?? "", Time = DateTime.Now,
                    Alerts = m_Alerts.Values.Where(a => a.Occurred != DateTime.MinValue && a.Occurred > lastRequest).ToArray()
                };
            }
        }

        public string DeleteAlert(string sid, int alertId)
        {
            lock (m_Alerts)
            {
                return SidError(sid) ?? (m_Alerts.Remove(alertId) ? "" : "!error!ALR!No alert " + alertId);
            }
        }
    }
}
