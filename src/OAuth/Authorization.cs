/*
 * Handles the token-returning side of OAuth authorization. AuthorizationRequest is parsed from the
 * incoming query string, and OAuthHandler checks it against the registered client. The outcome is
 * sent back by redirecting the browser to the request's redirect_uri, with the result parameters
 * in the URL fragment. Each response type lists its parameters through GetParameters and shares
 * the fragment building in UrlEncodedResponse. Validation failures travel as
 * OAuthAuthorizationException carrying the error response.
 */
using System;
using System.Linq;
using System.Web;
using System.Runtime.Serialization;

namespace Pulse.Services.OAuth {
  #region Response objects
  public abstract class UrlEncodedResponse {
    protected abstract System.Collections.Specialized.NameValueCollection GetParameters();

    /// <summary>
    /// Appends a hash, then name=value pairs joined by &amp;, escaping both parts and skipping any
    /// null value, in the order GetParameters added them. For example, code abc with a null state
    /// gives the original url plus #code=abc; if every value is null, only the bare hash is added.
    /// </summary>
    public Uri AppendTo( Uri url ) {
      var parameters = GetParameters();
      var result = new System.Text.StringBuilder( url.ToString() );

      result.Append( "#" );
      // Tracks whether a pair has been written yet, so the separator goes only between pairs and a
      // skipped null never leaves a stray &.
      bool isFirst = true;
      foreach( var name in parameters.Keys ) {
        string value = parameters[(string)name];

        if( value != null ) {
          if( !isFirst ) {
            result.Append( "&" );
          }

          result.Append( Uri.EscapeDataString( (string)name ) );
          result.Append( "=" );
          result.Append( Uri.EscapeDataString( value ) );
          isFirst = false;
        }
      }

      return new Uri( result.ToString() );
    }
  }

  public class AccessTokenErrorResponse : UrlEncodedResponse {
    public string error;
    public string error_description;
    public string error_uri;

    protected override System.Collections.Specialized.NameValueCollection GetParameters() {
      return new System.Collections.Specialized.NameValueCollection {
        { "error", error },
        { "error_description", error_description },
        { "error_uri", error_uri }
      };
    }

    /// <summary>
    /// Values placed in the error field of this response.
    /// </summary>
    public static class Errors {
      public const string InvalidRequest = "invalid_request";
      public const string InvalidClient = "invalid_client";
      public const string InvalidGrant = "invalid_grant";
      public const string UnauthorizedClient = "unauthorized_client";
      public const string UnsupportedGrantType = "unsupported_grant_type";
      public const string InvalidScope = "invalid_scope";
    }
  }

  public class AccessTokenRefreshRequest {
    public string grant_type;
    public string refresh_token;
    public string scope;
  }

  public class AccessTokenRequest {
    public string grant_type;
    public string code;
    public string redirect_uri;
  }

  public class AccessTokenSuccessResponse : UrlEncodedResponse {
    public string access_token;
    public string token_type;
    public int? expires_in;
    public string refresh_token;
    public string scope;
    public string state;

    protected override System.Collections.Specialized.NameValueCollection GetParameters() {
      var result = new System.Collections.Specialized.NameValueCollection();
      result.Add( "access_token", this.access_token );
      result.Add( "token_type", this.token_type );
      // Added only when set, since ToString on an empty nullable gives an empty string rather than
      // null and would otherwise be written as an empty expires_in pair.
      if( this.expires_in.HasValue ) {
        result.Add( "expires_in", this.expires_in.ToString() );
      }
      result.Add( "refresh_token", this.refresh_token );
      result.Add( "scope", this.scope );
      result.Add( "state", this.state );
      return result;
    }
  }

  public class AuthorizationRequest {
    public string response_type;
    public string client_id;
    public string redirect_uri;
    public string[] scope;
    public string state;

    /// <summary>
    /// Reads the five parameters from the query part of the uri, decoded by ParseQueryString; a
    /// missing parameter stays null. scope is split on commas, so read,write gives two entries, and
    /// an absent scope leaves the array null, which clientCanAccessScope treats as asking for
    /// nothing.
    /// </summary>
    public static AuthorizationRequest CreateFrom( Uri uri ) {
      var query = new AuthorizationRequest();
      var nvc = HttpUtility.ParseQueryString( uri.Query );

      query.response_type = nvc["response_type"];
      query.client_id = nvc["client_id"];
      query.redirect_uri = nvc["redirect_uri"];
      var scope = nvc["scope"];
      if( scope != null ) {
        query.scope = scope.Split( ',' );
      }
      query.state = nvc["state"];

      return query;
    }
  }

  public class AuthorizationResponse : UrlEncodedResponse {
    public string code;
    public string state;

    protected override System.Collections.Specialized.NameValueCollection GetParameters() {
      return new System.Collections.Specialized.NameValueCollection {
        { "code", code },
        { "state", state }
      };
    }
  }

  public class AuthorizationErrorResponse : UrlEncodedResponse {
    public string error;
    public string error_description;
    public string error_uri;
    public string state;

    protected override System.Collections.Specialized.NameValueCollection GetParameters() {
      return new System.Collections.Specialized.NameValueCollection {
        { "error", error },
        { "error_description", error_description },
        { "error_uri", error_uri },
        { "state", state }
      };
    }

    public static class Errors {
      public const string InvalidRequest = "invalid_request";
      public const string UnauthorizedClient = "unauthorized_client";
      public const string AccessDenied = "access_denied";
      public const string UnsupportedResponseType = "unsupported_response_type";
      public const string InvalidScope = "invalid_scope";
      public const string ServerError = "server_error";
      public const string TemporarilyUnavailable = "temporarily_unavailable";
    }
  }
  #endregion
  #region Implementation
  public class OAuthHandler {
    /// <summary>
    /// A client counts as enabled whenever the backend returns a record for its id.
    /// </summary>
    private bool clientIsEnabled( String clientId ) {
      return Backend.Current.Access.GetClient( clientId ) != null;
    }

    /// <summary>
    /// A null scope always passes. Otherwise every requested entry must appear in the client's
    /// Scopes: with client scopes read and write, a request for read passes and one for read and
    /// offline_access fails. It reads client.Scopes directly, so callers run clientIsEnabled first.
    /// </summary>
    private bool clientCanAccessScope( String clientId, String[] scope ) {
      var client = Backend.Current.Access.GetClient( clientId );
      return scope == null || ( client.Scopes != null && scope.All( client.Scopes.Contains ) );
    }

    private bool isAuthorizationTokenValid( String code ) {
      return true;
    }

    /// <summary>
    /// The redirect must fall under the client's registered Url as decided by Uri.IsBaseOf, so a
    /// different scheme or host is rejected; an unknown client gives false.
    /// </summary>
    private bool isRedirectUrlValid( String clientId, Uri redirectUrl ) {
      var client = Backend.Current.Access.GetClient( clientId );
      if( client == null ) {
        return false;
      }
      Uri uri = new Uri( client.Url );
      return uri.IsBaseOf( redirectUrl );
    }

    private bool hasValidRedirectUri( AuthorizationRequest request ) {
      // The well-formed check runs first and short-circuits, so a null or relative redirect_uri
      // returns false instead of making new Uri throw.
      return Uri.IsWellFormedUriString( request.redirect_uri, UriKind.Absolute ) &&
        isRedirectUrlValid( request.client_id, new Uri( request.redirect_uri ) );
    }

    private bool isScopeValid( String scope ) {
      return true;
    }

    private string generateAuthorizationCode( String clientId, String scope ) {
      return Guid.NewGuid().ToString();
    }

    private void redirect( Uri uri ) {
      // Passing true ends the current response, so nothing after a send call in the same request
      // runs.
      HttpContext.Current.Response.Redirect( uri.ToString(), true );
    }

    private Uri getRedirectUri( AuthorizationRequest request ) {
      return new Uri( request.redirect_uri );
    }

    /// <summary>
    /// The three overloads differ only in response type; each writes its parameters into the
    /// fragment of the request's redirect_uri.
    /// </summary>
    private void sendResponse( AuthorizationRequest request, AccessTokenSuccessResponse response ) {
      redirect( response.AppendTo( getRedirectUri( request ) ) );
    }

    private void sendResponse( AuthorizationRequest request, AuthorizationErrorResponse response ) {
      redirect( response.AppendTo( getRedirectUri( request ) ) );
    }

    private void sendResponse( AuthorizationRequest request, AccessTokenErrorResponse response ) {
      redirect( response.AppendTo( getRedirectUri( request ) ) );
    }

    /// <summary>
    /// Checks in a fixed order and stops at the first failure: response_type must be token, the
    /// client must exist, the scope must be allowed, and then the redirect URI must be valid. The
    /// client check precedes the scope check because the latter reads the client record. On success
    /// it returns without sending anything, leaving the caller to continue.
    /// </summary>
    public void ValidateAuthorization( AuthorizationRequest request ) {
      try {
        if( request.response_type != "token" ) {
          throw new OAuthAuthorizationException {
            Response = new AuthorizationErrorResponse {
              error = AuthorizationErrorResponse.Errors.UnsupportedResponseType
            }
          };
        }

        if( !clientIsEnabled( request.client_id ) ) {
          throw new OAuthAuthorizationException {
            Response = new AuthorizationErrorResponse {
              error = AuthorizationErrorResponse.Errors.UnauthorizedClient
            }
          };
        }

        if( !clientCanAccessScope( request.client_id, request.scope ) ) {
          throw new OAuthAuthorizationException {
            Response = new AuthorizationErrorResponse {
              error = AuthorizationErrorResponse.Errors.AccessDenied
            }
          };
        }

        if( !hasValidRedirectUri( request ) ) {
          throw new OAuthAuthorizationException {
            Response = new AuthorizationErrorResponse {
              error = AuthorizationErrorResponse.Errors.InvalidRequest
            }
          };
        }
      } catch( OAuthAuthorizationException ex ) {
        // An error is redirected only to a URI that passes validation; otherwise the exception
        // goes back to the caller, so no error is sent to an unchecked address. When it is
        // redirected, state is copied so the reply matches the request.
        if( !hasValidRedirectUri( request ) ) {
          throw;
        }
        ex.Response.state = request.state;
        DenyAccessToken( request, ex.Response );
      }
    }

    /// <summary>
    /// True when the current user's permission for this client includes the Grant flag, tested by a
    /// bitwise AND that must not leave AppPermission.None.
    /// </summary>
    public bool IsAccessGranted( AuthorizationRequest request ) {
      ClientInfo clientInfo = Backend.Current.Access.GetClient( request.client_id );
      if( ( Backend.Current.Access.GetMyPermission( clientInfo ) & AppPermission.Grant ) != AppPermission.None ) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Records the Grant permission for the client, asks the backend for a token and redirects with
    /// its value and expiration. Including offline_access in scope requests an offline token, and
    /// state is echoed back unchanged.
    /// </summary>
    public void GrantAccessToken( AuthorizationRequest request, UserAccount user ) {
      ClientInfo clientInfo = Backend.Current.Access.GetClient( request.client_id );
      Backend.Current.Access.SetMyPermission( clientInfo, AppPermission.Grant );

      var response = new AccessTokenSuccessResponse();
      bool isOfflineAccess = false;
      if( request.scope != null && request.scope.Contains( "offline_access" ) ) {
        isOfflineAccess = true;
      }
      AccessToken token = Backend.Current.Access.GetAccessToken( request.client_id, user, isOfflineAccess, null );
      response.access_token = token.Value;
      response.token_type = "token";
      response.expires_in = token.Expiration;
      response.state = request.state;

      this.sendResponse( request, response );
    }

    public void DenyAccessToken( AuthorizationRequest request, AccessTokenErrorResponse response ) {
      this.sendResponse( request, response );
    }

    public void DenyAccessToken( AuthorizationRequest request, AuthorizationErrorResponse response ) {
      this.sendResponse( request, response );
    }
  }
  #endregion
  #region Exceptions
  [Serializable]
  public class OAuthException : Exception {
    public OAuthException() { }
    public OAuthException( string message ) : base( message ) { }
    public OAuthException( string message, Exception inner ) : base( message, inner ) { }
    protected OAuthException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context )
      : base( info, context ) { }
  }

  /// <summary>
  /// Carries the error response that ValidateAuthorization fills with state and sends to the
  /// redirect URI.
  /// </summary>
  [Serializable]
  public class OAuthAuthorizationException : OAuthException {
    public AuthorizationErrorResponse Response { get; set; }

    public OAuthAuthorizationException() { }
    public OAuthAuthorizationException( string message ) : base( message ) { }
    public OAuthAuthorizationException( string message, Exception inner ) : base( message, inner ) { }
    protected OAuthAuthorizationException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context )
      : base( info, context ) { }
  }

  /// <summary>
  /// Derives from Exception directly rather than OAuthException, so a catch for OAuthException does
  /// not catch it; it carries an access-token error response.
  /// </summary>
  [Serializable]
  public class OAuthAccessException : Exception {
    public AccessTokenErrorResponse Response { get; set; }

    public OAuthAccessException() { }
    public OAuthAccessException( string message ) : base( message ) { }
    public OAuthAccessException( string message, Exception inner ) : base( message, inner ) { }
    protected OAuthAccessException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context )
      : base( info, context ) { }
  }
  #endregion
}
