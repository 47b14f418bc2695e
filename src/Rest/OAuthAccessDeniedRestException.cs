using System;
using System.Net;
using System.ServiceModel.Channels;
using System.Web;

namespace Pulse.Services.Rest
{
	/// <summary>
	/// Indicates that a request should be met with a 401 - Unauthorized HTTP response
	/// that includes information about how the client may authorize the request with OAuth.
	/// </summary>
	[Serializable()]
	public class OAuthAccessDeniedRestException : RestException
	{
		/// <summary>
		/// Unlike the plain 401, this reply tells the client to retry with OAuth for this host.
		/// </summary>
		public override Message GetMessage()
		{
			var message = CreateTextMessage("Unauthorized");

			var responseProperty = new HttpResponseMessageProperty
			{
				StatusCode = HttpStatusCode.Unauthorized,
				StatusDescription = "Unauthorized"
			};
			// The realm is the request host, so this only works while an ASP.NET request is
			// current; HttpContext.Current is read with no null check.
			responseProperty.Headers.Add("WWW-Authenticate", "OAuth realm=\"" + HttpContext.Current.Request.Url.Host + "\"");
			message.Properties.Add(HttpResponseMessageProperty.Name, responseProperty);

			return message;
		}
	}
}
