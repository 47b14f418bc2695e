/*
 * Empty result for an unsubscribe call, serialized as a bare result element.
 */
using System.Xml.Serialization;

namespace Pulse.Services
{
	[XmlRoot("result")]
	public class UnsubscribeResponse
	{
	}
}
