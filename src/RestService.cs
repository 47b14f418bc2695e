/*
 * Base class for the REST operations, giving each one the current RestOperationContext, its HTTP
 * request and response, builders for RestException errors, and an Abort helper that ends a request
 * by throwing.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Pulse.Services.Rest;

namespace Pulse.Services {
  public abstract class RestService {
    /// <summary>
    /// One shared instance is enough because AbortOperations holds no state.
    /// </summary>
    private static AbortOperations _operations = new AbortOperations();

    public RestOperationContext RestContext {
      // Read from RestOperationContext.Current on each access, so it reflects the request being
      // served.
      get { return RestOperationContext.Current; }
    }

    /// <summary>
    /// Only builds the exception, so callers must throw it themselves; the overloads without a
    /// status code use 500.
    /// </summary>
    public RestException CreateException(string message) {
      return ResponseRestException.Create(new ErrorDetails(message), HttpStatusCode.InternalServerError, null);
    }

    public RestException CreateException(string message, Exception innerException) {
      return ResponseRestException.Create(new ErrorDetails(message), HttpStatusCode.InternalServerError, innerException);
    }

    public RestException CreateException(string message, HttpStatusCode statusCode) {
      return ResponseRestException.Create(new ErrorDetails(message), statusCode, null);
    }

    public RestException CreateException(string message, HttpStatusCode statusCode, Exception innerException) {
      return ResponseRestException.Create(new ErrorDetails(message), statusCode, innerException);
    }

    public HttpRequestMessageProperty Request {
      get { return RestContext.Request; }
    }

    public HttpResponseMessageProperty Response {
      get { return RestContext.Response; }
    }
    
    protected AbortOperations Abort {
      get { return _operations; }
    }

    /// <summary>
    /// Every method here throws, so none of them returns; callers add return null only for the
    /// compiler.
    /// </summary>
    protected class AbortOperations {
      public void AccessDenied() {
        throw new AccessDeniedRestException();
      }

      public void NotFound() {
        throw new NotFoundRestException();
      }

      public void Redirect(string to) {
        throw new RedirectRestException(to);
      }

      public void NotModified() {
        throw new NotModifiedRestException();
      }

      public void Forbidden() {
        throw new ForbiddenRestException();
      }

      internal void BadRequest() {
        throw new BadRequestRestException();
      }
    }
  }
}
