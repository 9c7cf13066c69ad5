/*
 * WCF client for news pages. Each method forwards its arguments unchanged to the service channel,
 * so service and communication exceptions reach the caller.
 */
using Lanralin.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
	public class NewsService : ClientBase<INewsService>, INewsService
	{
		public NewsService(System.ServiceModel.Channels.Binding binding,
			EndpointAddress remoteAddress)
			: base(binding, remoteAddress)
		{ }

		public InfoPage GetInfoPage(string sid, string pageId)
		{
			return Channel.GetInfoPage(sid, pageId);
		}

		public string GetNewsPagesPath(string sid)
		{
			return Channel.GetNewsPagesPath(sid);
		}

		public MsgGroup GetMsgGroup(string sid, string pageId)
		{
			return Channel.GetMsgGroup(sid, pageId);
		}

	}
}
