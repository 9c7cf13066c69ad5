using Lanralin.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
    /// <summary>
    /// WCF client proxy for the web misc service; calls forward to the channel, and faults reach the
    /// caller.
    /// </summary>
    internal class WebMiscClient : ClientBase<IWebMiscService>, IWebMiscService
    {
        public WebMiscClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public string ItemUrl(string sid, string url, string srvkind, string args)
        {
            return Channel.ItemUrl(sid, url, srvkind, args);
        }
    }
}
