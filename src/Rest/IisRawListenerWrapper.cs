/*
 * Turns an ASP.NET request into a raw WCF Message for an IRawHttpListener and copies the
 * listener's reply back to the HTTP response. The request body, method, query and headers are
 * packed into the message. A RestOperationContext is set as the current context before the
 * listener runs. The reply's own HTTP property, if it has one, supplies the status, headers and
 * content type. The reply body is streamed out as base64-decoded bytes, and the response is then
 * ended.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Security;
using System.Web;
using System.Web.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Compilation;
using System.Web.Configuration;
using System.Web.UI;
using System.Net.Mail;
using System.Xml.Serialization;

namespace Pulse.Services.Rest {
  public class IisRawListenerWrapper : IHttpHandler {
    IRawHttpListener _listener;
    public IisRawListenerWrapper(IRawHttpListener listener) {
      _listener = listener;
    }

    //
    // returns true if the instance can be recycled
    //
    public bool IsReusable {
      get { return true; }
    }

    //
    // runs the service
    //
    public void ProcessRequest(HttpContext context) {
      // The request stream becomes the body and is marked Raw, so the listener gets unparsed bytes
      // rather than XML or JSON content.
      using (Message message = Message.CreateMessage(MessageVersion.None, "", new StreamBodyWriter(context.Request.InputStream))) {
        message.Properties.Add("WebBodyFormatMessageProperty", new WebBodyFormatMessageProperty(WebContentFormat.Raw));
        HttpRequestMessageProperty requestProps = new HttpRequestMessageProperty();
        {
          requestProps.Method = context.Request.HttpMethod;
          requestProps.QueryString = context.Request.Url.Query;
					foreach(string s in context.Request.Headers.Keys) {
						requestProps.Headers.Add(s, context.Request.Headers[s]);
					}

          message.Properties.Add(HttpRequestMessageProperty.Name, requestProps);

          // set the To header from the current request url
          message.Headers.To = HttpContext.Current.Request.Url;
        }

        //
        // build the response
        //
        HttpResponseMessageProperty responseProps = new HttpResponseMessageProperty { StatusCode = System.Net.HttpStatusCode.OK };
        {
          string uri = context.Request.Url.Scheme + "://" + context.Request.Url.Host + VirtualPathUtility.ToAbsolute("~/");
          //
          // execute the request
          //
          RestOperationContext.Current = new RestOperationContext(new Uri(uri), new NameValueCollection(), requestProps, responseProps);
          using (Message responseMsg = _listener.Request(message)) {

            //
            // is output specified
						//
						if(responseMsg.Properties.ContainsKey("chunk-output") && (bool)responseMsg.Properties["chunk-output"]) {
              // This line is reached only when chunk-output is true, so it always turns buffering
              // off and output is sent as it is written.
              context.Response.BufferOutput = !(bool)responseMsg.Properties["chunk-output"];
            }
            //
            // is http level set
            //
            if (responseMsg.Properties.ContainsKey(HttpResponseMessageProperty.Name)) {
              // A reply without its own HTTP property keeps the default 200 OK property created
              // above.
              responseProps = (HttpResponseMessageProperty)responseMsg.Properties[HttpResponseMessageProperty.Name];
            }

            context.Response.ContentType = responseProps.GetContentType();
            foreach(string s in responseProps.Headers.Keys) {
              context.Response.Headers.Add(s, responseProps.Headers[s]);
            }
            context.Response.StatusCode = (int)responseProps.StatusCode;
            if (responseProps.StatusDescription != null) {
              context.Response.StatusDescription = responseProps.StatusDescription;
            }

            if (!responseMsg.IsEmpty) {
              using (var reader = responseMsg.GetReaderAtBodyContents()) {
                // The body is read as base64 content after moving to its first node.
                // ReadContentAsBase64 returns 0 at the end of the content, which stops the 8 KB
                // copy loop.
                if (reader.Read()) {
                  byte[] buffer = new byte[8192];
                  int read;
                  while ((read = reader.ReadContentAsBase64(buffer, 0, buffer.Length)) > 0) {
                    context.Response.OutputStream.Write(buffer, 0, read);
                  }
                }
              }
            }
            context.Response.OutputStream.Flush();

            // if the status code is 401, tell the SuppressFormsAuthenticationRedirectModule not to redirect to the login page.
            if (context.Response.StatusCode == 401){
              Pulse.Web.Modules.SuppressFormsAuthenticationRedirectModule.SuppressAuthenticationRedirect(context);
            }
            context.Response.End();
          };
        };
      };
    }
  }
}
