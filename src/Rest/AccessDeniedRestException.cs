using System;
using System.Net;
using System.ServiceModel.Channels;

namespace Pulse.Services.Rest
{
	/// <summary>
	/// Indicates that a request should be met with a 401 - Unauthorized HTTP response.
	/// </summary>
	[Serializable()]
	public class AccessDeniedRestException : RestException
	{
		/// <summary>
		/// Builds the 401 reply body and attaches the status through the HTTP response property, so
		/// the host writes the code instead of a SOAP fault.
		/// </summary>
		public override Message GetMessage()
		{
			var message = CreateTextMessage("Unauthorized");
			message.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty
			{
				StatusCode = HttpStatusCode.Unauthorized,
				StatusDescription = "Unauthorized"
			});
			return message;
		}
	}
}
