// STAND-IN: a plain replacement for the client of the dealer sign-in service, which is not here.
// It signs in no one for real: GetToken issues a CoreToken for the user it is given, and names the
// Core at the sign-in url's host and port; the Core itself checks the user when the token logs in.
using System;
using System.Collections.Generic;
using LanralinSecure;

namespace Lanralin.Web
{
    public class LanralinDealerHelper
    {
        public static TimeSpan TokenDuration = new TimeSpan(0, 5, 0);

        public LanralinDealerHelper(string proxyMode)
        {
            ConnectionError = "";
        }

        public string ConnectionError { get; set; }

        public string GetToken(string iisUrl, string userId, string password, string software, string machine, ref Dictionary<string, string> dict)
        {
            Uri uri;
            if (!Uri.TryCreate(iisUrl, UriKind.Absolute, out uri))
            {
                ConnectionError = "bad sign-in url " + iisUrl;
                return null;
            }

            string core = string.Format("net.tcp://{0}:{1}", uri.Host, uri.Port);
            string http = string.Format("http://{0}:{1}/", uri.Host, uri.Port + 1);
            dict["CoreUrl"] = core;
            dict["TorenUrl"] = core;
            dict["corehttp"] = http;
            dict["chat"] = http + "chat";
            dict["rss"] = http + "rss";
            dict["downloads"] = http + "downloads";

            ConnectionError = "";
            return new CoreToken("dealer", userId, core, software, "", machine, DateTime.Now.Add(TokenDuration)).ToString(false);
        }

        public string RenewToken(string iisUrl, string oldToken)
        {
            CoreToken old;
            if (!CoreToken.TryParse(oldToken, out old, true))
            {
                ConnectionError = "no token";
                return "!error!TOK!no token";
            }

            ConnectionError = "";
            return new CoreToken(old.Kind, old.UserId, old.Url, old.Software, old.Version, old.Machine, DateTime.Now.Add(TokenDuration)).ToString(false);
        }

        public void StartDownloads(string downloads, string userId, string clientDownDir) { }

        public void EndDownloads() { }
    }
}
