// STAND-IN: the Core's spreadsheet functions (see Program.cs).
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;

namespace Lanralin.CoreServer
{
    partial class CoreService
    {
        readonly HashSet<SpreadFuncInfo> m_SpreadAsked = new HashSet<SpreadFuncInfo>();

        /// <summary>
        /// A function's value: RT(item, field[, context]) is the item's real-time value. A function
        /// is not in the cache the first time it is asked, as the Core then starts to get it.
        /// </summary>
        string Evaluate(SpreadFuncInfo f)
        {
            string[] args = f.Args ?? new string[0];
            if (f.Func != "RT" || args.Length < 2)
                return "!error!FNC!Unknown function " + f.Func;
            lock (m_SpreadAsked)
            {
                if (m_SpreadAsked.Add(f))
                    return CoreResult.NotInCache.ToString();
            }
            return Value(args[0], args[1], args.Length > 2 ? args[2] : "");
        }

        public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
        {
            string err = SidError(sid);
            return All(funcs).Select(f => err ?? Evaluate(f)).ToArray();
        }

        public string Rtd(string sid, string topic, string cellContext, string[] args)
        {
            return SidError(sid) ?? Evaluate(new SpreadFuncInfo(topic, args, cellContext));
        }

        public string GetStatus(string sid)
        {
            return SidError(sid) ?? "OK";
        }
    }
}
