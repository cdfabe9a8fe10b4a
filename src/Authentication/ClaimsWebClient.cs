/*
 * A WebClient that attaches the cookie container of an MsOnlineClaimsHelper, built once from host
 * and credentials, to its HTTP requests.
 */
using System;
using System.Net;

namespace EPiServer.ConnectForSharePoint.Authentication
{
	public class ClaimsWebClient : WebClient
	{
		readonly MsOnlineClaimsHelper _claimsHelper;

		public ClaimsWebClient(Uri host, string username, string password)
		{
			_claimsHelper = new MsOnlineClaimsHelper(host, username, password);
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			// Requests that are not HttpWebRequest instances pass through without cookies.
			if (request is HttpWebRequest)
				(request as HttpWebRequest).CookieContainer = _claimsHelper.CookieContainer;
			return request;
		}
	}
};
