/*
 * WCF client for the spreadsheet service. Rtd sends one topic with its arguments, RtdList sends an
 * array of SpreadFuncInfo requests, and GetStatus returns a status string; each forwards unchanged
 * to the channel.
 */
using Lanralin.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lanralin.CoreClient.Services
{
	public class SpreadServiceClient : ClientBase<ISpreadService>, ISpreadService
	{
		public SpreadServiceClient(System.ServiceModel.Channels.Binding binding,
			EndpointAddress remoteAddress)
			: base(binding, remoteAddress)
		{ }


		public string Rtd(string sid, string topic, string cellContext, string[] args)
		{
			return Channel.Rtd(sid, topic, cellContext, args);

		}

		public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
		{
			return Channel.RtdList(sid, funcs);
		}

		public string GetStatus(string sid)
		{
			return Channel.GetStatus(sid);
		}
	}
}
