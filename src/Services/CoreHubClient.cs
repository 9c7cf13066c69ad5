/*
 * WCF client for the hub download calls. Each call forwards to the channel, logs any exception and
 * returns -1 or null instead of throwing, so callers must check the result.
 */
using System;
using System.IO;

using Lanralin.Core;
using System.ServiceModel;
using System.Xml.Linq;

namespace Lanralin.CoreClient.Services
{
	internal class CoreHubClient : ClientBase<ICoreHubService>, ICoreHubService
	{
		public CoreHubClient(System.ServiceModel.Channels.Binding binding,
			EndpointAddress remoteAddress)
			: base(binding, remoteAddress)
		{ }


		public int StartDownload(string sid, string resource)
		{
			try
			{
				return Channel.StartDownload(sid, resource);
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex, "CoreHubClient StartDownload");
			}
			// Reached only after an exception; -1 is the failure marker for StartDownload.
			return -1;
		}

		public Stream ProcessDownload(string sid, int id, int pos, int len)
		{
			try
			{
				return Channel.ProcessDownload(sid, id, pos, len);
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex, "CoreHubClient ProcessDownload");
			}

			return null;
		}

		public XElement GetDownloadInfo(string sid)
		{
			try
			{
				return Channel.GetDownloadInfo(sid);
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex, "CoreHubClient GetDownloadInfo");
			}
			return null;
		}
	}
}
