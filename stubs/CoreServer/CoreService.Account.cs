// STAND-IN: the Core's accounts, simulated trades, user metadata, parameters and calculators (see Program.cs).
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
        readonly Dictionary<string, List<AceExecution>> m_Simulations = new Dictionary<string, List<AceExecution>>();
        readonly Dictionary<string, List<XElement>> m_Metadata = new Dictionary<string, List<XElement>>();
        XElement m_Params;
        int m_SimulationCount;

        void LoadAccounts()
        {
            m_Params = new XElement(m_Data.Element("Params") ?? new XElement("Params"));
        }

        #region accounts

        public XElement GetAllAccounts(string sid)
        {
            string err = SidError(sid);
            return err != null ? new XElement("Error", err) : new XElement("Accounts", m_Data.Elements("Account"));
        }

        public string GetAccountName(string sid, string context)
        {
            XElement acc = m_Data.Elements("Account").FirstOrDefault(a => Attr(a, "Id") == context);
            return SidError(sid) ?? (acc == null ? "!error!ACC!Unknown account " + context : Attr(acc, "Name"));
        }

        #endregion accounts

        #region simulations

        List<AceExecution> Simulations(string context)
        {
            List<AceExecution> list;
            if (!m_Simulations.TryGetValue(context ?? "", out list))
                m_Simulations[context ?? ""] = list = new List<AceExecution>();
            return list;
        }

        public string AddSimulation(string sid, string itemid, decimal amount, decimal price, decimal commission, DateTime time, string context)
        {
            string err = SidError(sid) ?? (m_Items.ContainsKey(itemid ?? "") ? null : "!error!ITM!Unknown item " + itemid);
            if (err != null)
                return err;
            lock (m_Simulations)
            {
                string id = (++m_SimulationCount).ToString();
                Simulations(context).Add(new AceExecution { Id = id, Symbol = itemid, Amount = amount, Price = price, Commission = commission, Time = time });
                return id;
            }
        }

        public ExecutionResponse GetItemSimulationTrades(string sid, string itemid, string context)
        {
            lock (m_Simulations)
            {
                return new ExecutionResponse { Error = SidError(sid) ?? "", Values = Simulations(context).Where(e => NoCase.Equals(e.Symbol, itemid)).ToList() };
            }
        }

        string DeleteSimulations(string sid, string context, Predicate<AceExecution> which)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            lock (m_Simulations)
            {
                return Simulations(context).RemoveAll(which) > 0 ? "" : "!error!SIM!No such simulated trade";
            }
        }

        public string DeleteSimulation(string sid, string tradeid, string context)
        {
            return DeleteSimulations(sid, context, e => e.Id == tradeid);
        }

        public string DeleteSimulationsForItem(string sid, string itemid, string context)
        {
            return DeleteSimulations(sid, context, e => NoCase.Equals(e.Symbol, itemid));
        }

        public string DeleteAllAccountSimulations(string sid, string context)
        {
            return DeleteSimulations(sid, context, e => true);
        }

        #endregion simulations

        #region metadata

        /// <summary>
        /// Keeps a user's metadata element (one per Symbol attribute) under its kind and action.
        /// </summary>
        public string SetUserMetadata(string sid, string kind, UserActionType action, string metadata)
        {
            string user = UserOf(sid);
            if (user == null)
                return SidError(sid);
            string err;
            XElement elm = ParseXml(metadata, out err);
            if (elm == null)
                return err;
            lock (m_Metadata)
            {
                string key = user + "\n" + kind + "\n" + action;
                if (!m_Metadata.ContainsKey(key))
                    m_Metadata[key] = new List<XElement>();
                m_Metadata[key].RemoveAll(e => Attr(e, "Symbol") == Attr(elm, "Symbol"));
                m_Metadata[key].Add(elm);
            }
            return "";
        }

        public XElement GetUserMetadata(string sid, string kind, string symbol, UserActionType actionType)
        {
            string user = UserOf(sid);
            if (user == null)
                return new XElement("Error", SidError(sid));
            List<XElement> list;
            lock (m_Metadata)
            {
                m_Metadata.TryGetValue(user + "\n" + kind + "\n" + actionType, out list);
                return new XElement("Metadata", new XAttribute("Kind", kind), new XAttribute("Action", actionType),
                    (list ?? new List<XElement>()).Where(e => string.IsNullOrEmpty(symbol) || Attr(e, "Symbol") == symbol));
            }
        }

        #endregion metadata

        #region params

        public string GetParams(string sid)
        {
            lock (m_Params)
            {
                return SidError(sid) ?? m_Params.ToString();
            }
        }

        public string SetParams(string sid, string xml)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            XElement p = ParseXml(xml, out err);
            if (p == null)
                return err;
            lock (m_Params)
            {
                m_Params.ReplaceAll(p.Nodes());
                m_ParamsUpdate = DateTime.Now;
            }
            return "";
        }

        /// <summary>
        /// A parameter's value for an item, its general value (one with no Item) where the item has
        /// none; a number where it reads as one.
        /// </summary>
        public object GetParamValue(string sid, string itemSymbol, string param)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            lock (m_Params)
            {
                XElement p = m_Params.Elements("Param").Where(e => Attr(e, "Name") == param)
                    .OrderBy(e => Attr(e, "Item") == itemSymbol ? 0 : 1).FirstOrDefault(e => Attr(e, "Item") == itemSymbol || Attr(e, "Item") == "");
                if (p == null)
                    return "!error!PRM!Unknown parameter " + param;
                double d;
                return double.TryParse(Attr(p, "Value"), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : Attr(p, "Value");
            }
        }

        /// <summary>
        /// Sets a parameter for the items selKind names ("" for all).
        /// </summary>
        public object SetParamValue(string sid, string param, string selKind, string value)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            lock (m_Params)
            {
                XElement p = m_Params.Elements("Param").FirstOrDefault(e => Attr(e, "Name") == param && Attr(e, "Item") == (selKind ?? ""));
                if (p == null)
                {
                    m_Params.Add(p = new XElement("Param", new XAttribute("Name", param)));
                    if (!string.IsNullOrEmpty(selKind))
                        p.SetAttributeValue("Item", selKind);
                }
                p.SetAttributeValue("Value", value);
                m_ParamsUpdate = DateTime.Now;
            }
            return GetParamValue(sid, selKind, param);
        }

        public string[] GetInflationSets(string sid)
        {
            lock (m_Params)
            {
                return SidError(sid) != null ? new string[0] : m_Data.Elements("InflationSet").Select(s => Attr(s, "Id") + ":" + Attr(s, "Header")).ToArray();
            }
        }

        /// <summary>
        /// Commands: "add" a set, "update" its header, "delete" it.
        /// </summary>
        public string InflationSetCmd(string sid, string id, string header, string cmd)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            lock (m_Params)
            {
                XElement set = m_Data.Elements("InflationSet").FirstOrDefault(s => Attr(s, "Id") == id);
                if (cmd == "add" && set == null)
                    m_Data.Add(new XElement("InflationSet", new XAttribute("Id", id), new XAttribute("Header", header)));
                else if (cmd == "update" && set != null)
                    set.SetAttributeValue("Header", header);
                else if (cmd == "delete" && set != null)
                    set.Remove();
                else
                    return string.Format("!error!INF!Cannot {0} set {1}", cmd, id);
            }
            return "";
        }

        #endregion params

        #region calculators

        /// <summary>
        /// A bond's payments per 100 of face value after a date: coupon/perYear at each coupon date
        /// back from its maturity, the first at the next variable coupon where one is given, the last
        /// with the face value, all raised by the next month's inflation.
        /// </summary>
        List<Tuple<DateTime, double>> Flows(string symbol, DateTime from, double couponPerYear, double nextMontInf, double nextVariableCoupon, out string err)
        {
            double coupon;
            DateTime maturity;
            err = null;
            if (!double.TryParse(Value(symbol, "coupon", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out coupon)
                || !DateTime.TryParseExact(Value(symbol, "maturity", ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out maturity))
            {
                err = "!error!BND!No bond data for " + symbol;
                return null;
            }
            int months = (int)Math.Max(1, Math.Round(12 / Math.Max(1, couponPerYear)));
            List<DateTime> dates = new List<DateTime>();
            for (DateTime d = maturity; d > from; d = d.AddMonths(-months))
                dates.Insert(0, d);
            double perYear = 12.0 / months;
            return dates.Select((d, i) => Tuple.Create(d, (1 + nextMontInf / 100) *
                ((i == 0 && nextVariableCoupon > 0 ? nextVariableCoupon : coupon) / perYear + (i == dates.Count - 1 ? 100 : 0)))).ToList();
        }

        static double Discount(DateTime from, DateTime to, double rate)
        {
            return Math.Pow(1 + rate / 100, -(to - from).TotalDays / 365.0);
        }

        /// <summary>
        /// "price": the bond's payments discounted at the yearly rate; "duration": their mean time in
        /// years, weighted by discounted payment.
        /// </summary>
        public string GetBondCalcData(string sid, string symbol, string bondfield, double rate, DateTime calcDate, double nextMontInf, double couponPerYear, double nextVariableCoupon)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            List<Tuple<DateTime, double>> flows = Flows(symbol, calcDate, couponPerYear, nextMontInf, nextVariableCoupon, out err);
            if (err != null)
                return err;
            double price = flows.Sum(f => f.Item2 * Discount(calcDate, f.Item1, rate));
            if (bondfield == "price")
                return price.ToString("0.0000", CultureInfo.InvariantCulture);
            if (bondfield == "duration")
                return (flows.Sum(f => (f.Item1 - calcDate).TotalDays / 365.0 * f.Item2 * Discount(calcDate, f.Item1, rate)) / price).ToString("0.0000", CultureInfo.InvariantCulture);
            return "!error!BND!Unknown bond field " + bondfield;
        }

        /// <summary>
        /// The yearly payments of the bond on a capital from today: "date amount present-value" items
        /// joined by ";", discounted at the yearly rate.
        /// </summary>
        public string GetIntegrateFlow(string sid, string symbol, double rate, double capital)
        {
            string err = SidError(sid);
            if (err != null)
                return err;
            List<Tuple<DateTime, double>> flows = Flows(symbol, DateTime.Today, 1, 0, 0, out err);
            return err ?? string.Join(";", flows.Select(f => string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd} {1:0.00} {2:0.00}",
                f.Item1, capital * f.Item2 / 100, capital * f.Item2 / 100 * Discount(DateTime.Today, f.Item1, rate))));
        }

        #endregion calculators
    }
}
