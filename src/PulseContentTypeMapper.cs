/*
 * Tells WCF to read every request body as raw bytes, whatever its content type.
 */
using System.ServiceModel.Channels;

namespace Pulse.Services
{
    internal class PulseContentTypeMapper : WebContentTypeMapper {
        public override WebContentFormat GetMessageFormatForContentType(string contentType) {
            return WebContentFormat.Raw;
        }
    }
}
