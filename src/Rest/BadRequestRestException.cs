using System;
using System.Net;
using System.ServiceModel.Channels;

namespace Pulse.Services.Rest
{
	/// <summary>
	/// Indicates that a request should be met with a 400 - Bad Request HTTP response.
	/// </summary>
	[Serializable()]
	public class BadRequestRestException : RestException
	{
		/// <summary>
		/// Builds the 400 reply; the status travels in the HTTP response property, not in the
		/// message body.
		/// </summary>
		public override Message GetMessage()
		{
			var message = CreateTextMessage("Bad Request");
			message.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty
			{
				StatusCode = HttpStatusCode.BadRequest,
				StatusDescription = "Bad Request"
			});
			return message;
		}
	}
}
