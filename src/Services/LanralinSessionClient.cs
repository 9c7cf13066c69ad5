/*
 * WCF proxy for ILanralinSession. Login absorbs its own failures, while the other calls forward to
 * Channel and let exceptions propagate.
 */
using System;
using System.ServiceModel;
using Lanralin.Core;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    internal class LanralinSessionClient : ClientBase<ILanralinSession>, ILanralinSession
    {
        public LanralinSessionClient(Binding binding, EndpointAddress remoteAddress) : base (binding, remoteAddress) { }
       
        #region ILanralinSession Members

        public string Login(string userid, string token)
        {
            // Any exception is logged and turned into a null return, so callers must check for
            // null rather than catch.
            try
            {
                return Channel.Login(userid, token);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "LanralinSessionClient Login");
            }
            return null;
        }

        public Lanralin.Core.SessionUser[] GetSessions()
        {
            return Channel.GetSessions();
        }

        public string RenewToken(string sid, string token)
        {
            return Channel.RenewToken(sid, token);
        }

        public string Disconnect(string sid)
        {
            return Channel.Disconnect(sid);
        }

        #endregion
    }
}
