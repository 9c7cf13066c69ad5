/*
 * WCF proxy for ILanralinInfo. Each method forwards to Channel unchanged, and failures propagate
 * to the caller.
 */
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    internal class LanralinInfoClient : ClientBase<ILanralinInfo>, ILanralinInfo
    {
        public LanralinInfoClient(Binding binding, EndpointAddress remoteAddress) : base (binding, remoteAddress) { }

        #region ILanralinInfo Members

        /// <summary>
        /// This is the one call here that takes no sid.
        /// </summary>
        public Lanralin.Core.LanralinCoreStatus GetStatus()
        {
            return Channel.GetStatus();
        }

        public System.Xml.Linq.XElement GetCoreInfo(string sid)
        {
            return Channel.GetCoreInfo(sid);
        }

        public string GetCoreProperty(string sid, string pname)
        {
            return Channel.GetCoreProperty(sid, pname);
        }

        public string GetUserProperty(string sid, string pname)
        {
            return Channel.GetUserProperty(sid, pname);
        }

        #endregion
    }
}
