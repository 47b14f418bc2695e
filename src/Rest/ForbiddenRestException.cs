using System;
using System.Net;
using System.ServiceModel.Channels;

namespace Pulse.Services.Rest
{
	/// <summary>
	/// Indicates that a request should be met with a 403 - Forbidden HTTP response.
	/// </summary>
	[Serializable()]
	public class ForbiddenRestException : RestException
	{
		/// <summary>
		/// Builds the 403 reply; the status travels in the HTTP response property, not in the
		/// message body.
		/// </summary>
		public override Message GetMessage()
		{
			var message = CreateTextMessage("Forbidden");
			message.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty
			{
				StatusCode = HttpStatusCode.Forbidden,
				StatusDescription = "Forbidden"
			});
			return message;
		}
	}
}
