/*
 * Defines exceptions that carry a ready-made HTTP reply. Each RestException subclass builds its
 * own WCF Message in GetMessage, with a status code and a raw body. RawHttpListener catches these
 * exceptions and returns that message in place of an operation result. CreateTextMessage and the
 * nested TextBodyWriter turn a string into a raw UTF-8 body. ResponseRestException.Create
 * serializes ErrorDetails as JSON or XML, chosen from the current request's headers, so
 * RestOperationContext.Current must already be set when it is called. The other subclasses give
 * fixed 404, 302 and 304 replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Pulse.Data;
using Pulse.IO;
using Pulse.Services.Rest;

namespace Pulse.Services.Rest {
    [Serializable]
    public abstract class RestException : Exception {
        public abstract Message GetMessage();
    
        /// <summary>
        /// Writes a string as a raw body; base(true) declares the writer buffered, which holds
        /// because the same string can be written any number of times.
        /// </summary>
        public class TextBodyWriter : BodyWriter {

            private string _text;
            public TextBodyWriter(string text) : base(true) {
                _text = text;
            }
            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) {
                // The text is encoded as UTF-8 and written as one base64 block, which the raw
                // message format sends as the body's bytes unchanged.
                byte[] textBytes = UTF8Encoding.UTF8.GetBytes(_text);
                writer.WriteBase64(textBytes, 0, textBytes.Length);
            }
        }
        public RestException() : base() {
        }
        public RestException(string message) : base(message) {
        }
        public RestException(string message, Exception inner) : base(message, inner) {
        }
        protected RestException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// Builds a versionless message with no action whose body is the text. The Raw body format
        /// property makes WCF send the bytes as they are, not as XML. Callers add their own status
        /// through an HttpResponseMessageProperty.
        /// </summary>
        protected Message CreateTextMessage(string text) {
            var msg = System.ServiceModel.Channels.Message.CreateMessage(MessageVersion.None, String.Empty, new RestException.TextBodyWriter(text));
            msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
            return msg;
        }
    }

    [Serializable]
    public class ResponseRestException : RestException {
        /// <summary>
        /// Keeps the already serialized body and its media type; GetMessage sends both without
        /// further processing.
        /// </summary>
        protected ResponseRestException(HttpStatusCode statusCode, string statusDescription, string data,
             string contentType, Exception innerException)
            : base("A rest exception was thrown.", innerException) {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
            ResponseText = data;
            ContentType = contentType;
        }

        /// <summary>
        /// Same as above without an inner exception; the implicit base() leaves Exception's default
        /// message.
        /// </summary>
        protected ResponseRestException(HttpStatusCode statusCode, string statusDescription, string data,
            string contentType) {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
            ResponseText = data;
            ContentType = contentType;
        }

        /// <summary>
        /// One XmlSerializer for ErrorResponse, built once when the type is initialized and shared
        /// by every call of Create.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ErrorResponse));
        /// <summary>
        /// Chooses the reply format from the current request, serializes the details into
        /// ResponseText and also records them on the exception. Example: Content-Type 'text/xml;
        /// charset=utf-8' with no JSON Accept gives media type text/xml and an XML body.
        /// Content-Type 'text/plain' is replaced by application/xml. Accept exactly
        /// 'application/json' gives JSON whatever the body was. The status description is 'Server
        /// Error' whatever statusCode is passed.
        /// </summary>
        public static ResponseRestException Create(ErrorDetails errorDetails,
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError, Exception innerException = null) {
            var errorResponse = new ErrorResponse { Error = errorDetails };

            string contentType;
            if ( String.IsNullOrEmpty(RestOperationContext.Current.Request.GetContentType()) )
                contentType = "application/xml";
            else {
                // ContentType parses the header, and MediaType drops parameters such as charset.
                var ct = new System.Net.Mime.ContentType(RestOperationContext.Current.Request.GetContentType());
                contentType = ct.MediaType;
            }
            var accept = RestOperationContext.Current.Request.GetAccept();
            // Only an exact match counts; an Accept that lists several types or adds a q value
            // keeps the body's type.
            if ( accept == "application/json" ) {
                contentType = "application/json";
            }

            string responseData;
            if ( contentType == "application/json" ) {
                responseData = Newtonsoft.Json.JsonConvert.SerializeObject(errorResponse);
            }
            else {
                // The error is XML, whatever the media type of the request body.
                if ( !contentType.EndsWith("xml") )
                    contentType = "application/xml";
                var sb = new StringWriter();
                using ( var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }) ) {
                    var ns = new XmlSerializerNamespaces();

                    // remove default namespaces:
                    ns.Add("", "");

                    _serializer.Serialize(writer, errorResponse, ns);
                    writer.Flush();
                    responseData = sb.ToString();
                }
            }
            if ( innerException != null )
                return new ResponseRestException(statusCode, "Server Error", responseData, contentType, innerException) { ErrorDetails = errorDetails };
            else
                return new ResponseRestException(statusCode, "Server Error", responseData, contentType) { ErrorDetails = errorDetails };
        }

        public ErrorDetails ErrorDetails { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }
        public string StatusDescription { get; set; }
        public string ResponseText { get; set; }

        /// <summary>
        /// Sends ResponseText with the stored status code, status description and Content-Type
        /// header.
        /// </summary>
        public override Message GetMessage() {

            var msg = CreateTextMessage(ResponseText);
            var response = new HttpResponseMessageProperty { StatusCode = StatusCode, StatusDescription = StatusDescription };

            response.Headers.Add("Content-Type", ContentType);
            msg.Properties.Add(HttpResponseMessageProperty.Name, response);
            return msg;
        }

        /// <summary>
        /// Gives only the error message when details are set, otherwise the usual exception text
        /// with its stack trace.
        /// </summary>
        public override string ToString() {
            if ( this.ErrorDetails != null )
                return this.ErrorDetails.Message;
            else
                return base.ToString();
        }
    }

    [Serializable]
    public class NotFoundRestException : RestException {
        public NotFoundRestException() : base() {
        }
        /// <summary>
        /// A 404 reply with the plain text 'Not Found' as body.
        /// </summary>
        public override Message GetMessage() {

            var msg = CreateTextMessage("Not Found");
            msg.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = System.Net.HttpStatusCode.NotFound, StatusDescription = "Not Found" });
            return msg;
        }
    }

    [Serializable]
    public class RedirectRestException : RestException {
        public RedirectRestException(string to)
            : base() {
            To = to;
        }

        public string To {
            get;
            private set;
        }

        /// <summary>
        /// A 302 reply whose Location header is To; the message is created without a body.
        /// </summary>
        public override Message GetMessage() {
            var msg = System.ServiceModel.Channels.Message.CreateMessage(MessageVersion.None, null);
            msg.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = System.Net.HttpStatusCode.Found, StatusDescription = "Moved" });
            ((HttpResponseMessageProperty)msg.Properties[HttpResponseMessageProperty.Name]).Headers.Add("Location", To);
            return msg;
        }
    }

    [Serializable]
    public class NotModifiedRestException : RestException {
        /// <summary>
        /// A 304 reply carrying the text 'Not Modified'.
        /// </summary>
        public override Message GetMessage() {
            var msg = CreateTextMessage("Not Modified");
            msg.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = System.Net.HttpStatusCode.NotModified, StatusDescription = "Not Modified" });
            return msg;
        }
    }
}
