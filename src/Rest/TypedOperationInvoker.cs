/*
 * Runs one service method by reflection for the listener. It reads the raw request body into the
 * method's single parameter, invokes the method and writes its result back as a raw reply. The
 * body is decoded according to its Content-Type (stream, JSON, XML or form fields). The reply
 * format follows X-Accept and Accept and may be refined by a ContentTypeAttribute on the result
 * type. Exceptions from the method are mapped to RestException subclasses that the listener turns
 * into HTTP replies. ContractBinder limits JSON type names to this assembly, and the two body
 * writers turn strings and streams into raw bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Formatters;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Pulse.Data;

namespace Pulse.Services.Rest {
    public class TypedOperationInvoker : OperationInvoker {
        /// <summary>
        /// Set by TypedJsonFormatAttribute; it makes JSON both read and write $type names for
        /// objects.
        /// </summary>
        private bool _typed;
        /// <summary>
        /// Taken from the first AuthenticationRequirementAttribute on the method; without one it
        /// keeps the enum's default value.
        /// </summary>
        private AuthenticationRequirement _authenticationRequirement;
        private object _target;
        private MethodInfo _method;
        /// <summary>
        /// Stays null for a method with no parameter, in which case no body is read.
        /// </summary>
        private Type _requestType;
        private Type _responseType;
        /// <summary>
        /// One lock guards the creation of both serializers.
        /// </summary>
        private object serializerLock = new object();
        private XmlSerializer __requestSerializer;
        private XmlSerializer __responseSerializer;

        /// <summary>
        /// Reads the method's shape once: at most one parameter, its return type and its
        /// attributes. A method with more than one parameter throws NotSupportedException.
        /// </summary>
        public TypedOperationInvoker(MethodInfo method, object target) {
            _method = method;
            var parameters = _method.GetParameters();
            if (parameters.Length == 1) {
                _requestType = parameters[0].ParameterType;
            }
            else if (parameters.Length > 1) {
                throw new System.NotSupportedException("Request cannot have more than one parameter.");
            }
            _responseType = _method.ReturnType;
            _target = target;

            if (_method.GetCustomAttributes(typeof(TypedJsonFormatAttribute), false).Length > 0) {
                _typed = true;
            }
            
            // Get security attributes
            var attrs = _method.GetCustomAttributes(typeof(AuthenticationRequirementAttribute), false);
            if ( attrs.Length > 0 )
                _authenticationRequirement = ( (AuthenticationRequirementAttribute) attrs[0] ).Requirement;
        }

        /// <summary>
        /// Built on first use with double-checked locking, so a serializer is created only for
        /// types that actually meet XML, and only once even under concurrent calls.
        /// </summary>
        private XmlSerializer _requestSerializer {
            get {
                if (__requestSerializer == null) {
                    lock (serializerLock) {
                        if (__requestSerializer == null) {
                            __requestSerializer = new XmlSerializer(_requestType);
                        }
                    }
                }
                return __requestSerializer;
            }
        }

        private XmlSerializer _responseSerializer {
            get {
                if (__responseSerializer == null) {
                    lock (serializerLock) {
                        if (__responseSerializer == null) {
                            __responseSerializer = new XmlSerializer(_responseType);
                        }
                    }
                }
                return __responseSerializer;
            }
        }

        /// <summary>
        /// The steps run in order: permission check, media types, body decoding, invocation, then
        /// reply serialization. The body is not read before the permission check.
        /// </summary>
        public override Message Invoke(Message requestMessage) {
            // Ensure permission
            if ( _authenticationRequirement == AuthenticationRequirement.Required ) {
                // Required means a real account: a missing context, a null account or an anonymous
                // context is refused.
                if ( (PulseContext.Current == null || PulseContext.Current.SecurityContext == null || 
                      PulseContext.Current.SecurityContext.Account == null ||
                      PulseContext.Current.SecurityContext.IsAnonymous ) ) {
                    throw new AccessDeniedRestException();
                }
            }

            // A missing Content-Type counts as application/xml, and parameters are stripped, so
            // 'application/json; charset=utf-8' becomes 'application/json'. A header that is
            // present but empty stays empty, and the body is then read as binary.
            string contentType = ((HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name]).Headers["content-type"] ?? "application/xml";
            if (!string.IsNullOrEmpty(contentType)) {
                var ct = new System.Net.Mime.ContentType(contentType);
                contentType = ct.MediaType;
            }
            // The body is read in its own media type; X-Accept and Accept choose only the reply's.
            string bodyType = contentType;
            var accept = ((HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name]).Headers["X-Accept"];
            // X-Accept applies unconditionally, while Accept below applies only when a
            // Content-Type is known. Both need the exact string 'application/json'.
            if (accept == "application/json") {
                contentType = "application/json";
            }
            accept = ((HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name]).Headers["Accept"];
            if (accept == "application/json" &&
                !string.IsNullOrEmpty(contentType)) {
                contentType = "application/json";
            }
            object request = null, response = null;

            string responseContentType = null;
            if (_responseType != null) {
                // Media type from a ContentTypeAttribute on the result type or its base types;
                // null when there is none.
                responseContentType = _responseType.GetCustomAttributes(typeof(ContentTypeAttribute), true).OfType<ContentTypeAttribute>().Select(x => x.ContentType).FirstOrDefault();
            }

            // Determine type of request, we may expect a base64-encoded string of JSON/XML or a byte-stream (image POST, etc.).

            if (_requestType != null) {
                // A Stream parameter always gets the raw bytes, whatever the Content-Type.
                if (typeof(Stream).IsAssignableFrom(_requestType)) {
                    request = getBinaryContent(requestMessage);
                }
                else if (bodyType == "application/json") {
                    var jsonString = getTextContent(requestMessage);
                    if (_requestType != null) {
                        JsonSerializerSettings settings = new JsonSerializerSettings();
                        // With _typed, $type names in the body pick the concrete object types, and
                        // ContractBinder restricts them to this assembly. Dates are read in the
                        // given format with a literal Z.
                        settings.TypeNameHandling = _typed ? TypeNameHandling.Objects : TypeNameHandling.None;
                        settings.TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple;
                        settings.SerializationBinder = new ContractBinder();
                        settings.Converters.Add(new IsoDateTimeConverter() { DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" });
                        request = JsonConvert.DeserializeObject(jsonString, _requestType, settings);
                    }
                }
                else if (bodyType == "text/xml" || bodyType == "application/xml") {
                    var xmlString = getTextContent(requestMessage);
                    if (_requestType != null) {
                        request = _requestSerializer.Deserialize(XmlReader.Create(new StringReader(xmlString)));
                    }
                }
                else if (bodyType == "application/x-www-form-urlencoded") {
                    // Form bodies need a request type with a public parameterless constructor and
                    // a public field named Fields that accepts a Dictionary<string,string>. Values
                    // are URL-decoded, and repeated keys are joined with commas, so 'a=1&a=2'
                    // gives Fields['a'] = '1,2'.
                    var contentStream = getBinaryContent(requestMessage);
                    var reader = new StreamReader(contentStream);
                    var body = reader.ReadToEnd();
                    var col = System.Web.HttpUtility.ParseQueryString(body);
                    var obj = Activator.CreateInstance(_requestType);
                    var values = new Dictionary<string, string>();
                    foreach (var key in col.AllKeys) {
                        values[key] = col[key];
                    }
                    _requestType.GetField("Fields").SetValue(obj, values);
                    request = obj;
                }
                else {
                    // Any other media type is passed to the method as a stream.
                    request = getBinaryContent(requestMessage);
                }
            }
            // Invoke method
            try {
                if (_requestType != null) {
                    response = _method.Invoke(_target, new object[] { request });
                }
                else {
                    response = _method.Invoke(_target, new object[] { });
                }
            }
            catch (TargetInvocationException t) {
                // Unwraps the method's own exception. A RestException passes through,
                // ForbiddenPulseException and AccessDeniedPulseException become their REST forms,
                // and any other PulseException becomes a 500 carrying its message. If those two
                // types derive from PulseException, moving the PulseException branch above them
                // would change which branch they reach.
                if (t.InnerException is RestException) {
                        throw (RestException) t.InnerException;
                }
                else if ( t.InnerException is ForbiddenPulseException ) {
                        throw new ForbiddenRestException();
                }
                else if ( t.InnerException is AccessDeniedPulseException ) {
                        throw new AccessDeniedRestException();
                }
                else if ( t.InnerException is PulseException ) {
                        throw ResponseRestException.Create(new ErrorDetails(t.InnerException.Message), HttpStatusCode.InternalServerError, t.InnerException);
                }
                else {
                    // Anything else is traced, and the TargetInvocationException is rethrown; the
                    // listener's general handler turns it into a 500.
                    Diag.Utility.Trace(System.Diagnostics.TraceEventType.Error, 0, t.InnerException, null, t.InnerException.ToString());
                    throw;
                }
            }

            // The reply is JSON or XML, whatever the media type of the request body.
            if (!contentType.EndsWith("json") && !contentType.EndsWith("xml")) {
                // Example: Content-Type text/plain with no JSON Accept ends up here as
                // application/xml.
                contentType = "application/xml";
            }

            // Handle response.
            if (responseContentType != null) {
                // Example: attribute type 'application/foo' with a negotiated application/json
                // gives 'application/foo+json'. A Content-Type the operation already set on the
                // response is kept.
                contentType = string.Format("{0}+{1}", responseContentType, contentType.Split('/')[1]);
                if (RestOperationContext.Current.Response.GetContentType() == null) {
                    RestOperationContext.Current.Response.SetContentType(contentType);
                }
            }
            // The reply is serialized in the type the response already declares, falling back to
            // the negotiated one.
            var responseMimeType = RestOperationContext.Current.Response.GetContentType() ?? contentType;

            // Deal with string
            if (response is string) {
                // String results go out as their UTF-8 bytes without serialization; the
                // Content-Type is whatever was set before this point.
                var msg = Message.CreateMessage(MessageVersion.None, "", 
                                                   new StreamBodyWriter(new MemoryStream(UTF8Encoding.UTF8.GetBytes((string)response), false)));

                msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                return msg;
            }
            else if (response is Stream) {
                var msg = Message.CreateMessage(MessageVersion.None, "", new StreamBodyWriter((Stream)response));
                // Stream results are flagged 'chunk-output', and StreamBodyWriter copies them to
                // the body in blocks.
                msg.Properties.Add("chunk-output", true);
                msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                return msg;
            }
            
            // JSON is chosen for application/json or any '+json' type, such as one built from the
            // attribute above.
            if (responseMimeType == "application/json" || responseMimeType.EndsWith("+json")) {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.TypeNameHandling = _typed ? TypeNameHandling.Objects : TypeNameHandling.None;
                settings.TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple;
                var isoDate = new IsoDateTimeConverter();
                isoDate.DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
                settings.Converters.Add(isoDate);
                // Output is indented, and $type names are written only when _typed is set.
                var str = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented, settings);
                var msg = Message.CreateMessage(MessageVersion.None, "", new StringBodyWriter(str));
                msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                RestOperationContext.Current.Response.SetContentType(responseMimeType);
                return msg;
            }
            else {
                var sb = new StringWriter();
                string str;
                // The XML omits the declaration and the default namespace declarations, as
                // ResponseRestException does.
                using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true })) {
                    var ns = new XmlSerializerNamespaces();

                    // remove default namespaces:
                    ns.Add("", "");

                    // serialize response
                    _responseSerializer.Serialize(writer, response, ns);
                    writer.Flush();
                    str = sb.ToString();
                }
                RestOperationContext.Current.Response.SetContentType(responseMimeType);
                var msg = Message.CreateMessage(MessageVersion.None, "", new StringBodyWriter(str));
                msg.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                return msg;
            }

        }

        /// <summary>
        /// A raw request body arrives as one base64-encoded element; its bytes are returned as a
        /// read-only stream. An empty message gives an empty stream, not null.
        /// </summary>
        private Stream getBinaryContent(Message requestMessage) {
            if (!requestMessage.IsEmpty) {
                using (XmlDictionaryReader reader = requestMessage.GetReaderAtBodyContents()) {
                    if (reader.Read()) {
                        byte[] data = reader.ReadContentAsBase64();
                        return new MemoryStream(data, false /*writable*/);
                    }
                }
            }
            return new MemoryStream(new byte[0], false);
        }

        /// <summary>
        /// Decodes like getBinaryContent, then reads text with StreamReader, which uses UTF-8
        /// unless a byte order mark says otherwise. An empty message gives null.
        /// </summary>
        private string getTextContent(Message requestMessage) {
            string result = null;
            if (!requestMessage.IsEmpty) {
                using (XmlDictionaryReader reader = requestMessage.GetReaderAtBodyContents()) {
                    if (reader.Read()) {
                        byte[] data = reader.ReadContentAsBase64();
                        using (MemoryStream stream = new MemoryStream(data, false /*writable*/)) {
                        using (StreamReader sreader = new StreamReader(stream)) {
                            result = sreader.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Binds the type names of a request body to the types of this assembly only.
    /// </summary>
    class ContractBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder {
        /// <summary>
        /// Resolves the name as usual, then refuses types from other assemblies and generic types,
        /// so a request body can name only this assembly's non-generic types.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName) {
            var type = base.BindToType(assemblyName, typeName);
            if (type.Assembly != typeof(ContractBinder).Assembly || type.IsGenericType)
                throw new JsonSerializationException("Type " + typeName + " is not a type of the service.");
            return type;
        }
    }

    /// <summary>
    /// Writes a fixed string as a UTF-8 raw body; base(false) declares the writer unbuffered.
    /// </summary>
    class StringBodyWriter : BodyWriter {
        string _data;

        public StringBodyWriter(string data) : base (false) {
            _data = data;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) {
            var bytes = UTF8Encoding.UTF8.GetBytes(_data);
            writer.WriteBase64(bytes, 0, bytes.Length);
        }
    }

    class StreamBodyWriter : BodyWriter {
        Stream _data;

        public StreamBodyWriter(Stream data) : base(false) {
            _data = data;
        }

        /// <summary>
        /// Copies the stream in 1024-byte blocks until Read returns 0, then disposes it. The body
        /// can therefore be written only once, which matches base(false).
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer) {
            byte[] buf = new byte[1024];
            int read;
            while ((read = _data.Read(buf, 0, buf.Length)) != 0) {
                writer.WriteBase64(buf, 0, read);
            }
            _data.Dispose();
        }
    }
}
