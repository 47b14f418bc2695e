/*
 * Exposes REST endpoints for account access: an authentication check, administrator-only
 * management of invites and groups, registration from an invite code, cookie login, and issuing
 * access tokens. Each operation reads the ambient PulseContext security context and route
 * parameters from RestContext, hands persistence to Backend.Accounts or Backend.Access, and ends
 * with either a response object or an exception from CreateException or Abort. The multi-step
 * writes in UpdateGroup and Register run inside Retry.SnapshotTransaction so that their account,
 * link and membership changes are committed together. The request and response classes at the end
 * define the XML and JSON shapes of these operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Transactions;
using System.Web.Security;
using System.Xml;
using System.Xml.Serialization;
using Nordetra.Data;
using Nordetra.Identity.Synchronization;
using Nordetra.Licensing;
using Newtonsoft.Json;
using Pulse.Data;
using Pulse.Services.Rest;

namespace Pulse.Services {
  public class AccessService : RestService {
    public AccessService() {
    }

    /// <summary>
    /// Resolved from Pulse.Backend.Current on every access rather than held in a field, so each
    /// call uses whatever backend is current at that moment.
    /// </summary>
    protected Backend Backend {
      get { return Pulse.Backend.Current; }
    }

    [RestOperation("GET", "/check")]
    [AuthenticationRequirement(AuthenticationRequirement.None)]
    public CheckResponse Check() {
      // This operation needs no authentication, so PulseContext.Current may be null; the null test
      // reports anonymous callers as not authenticated instead of throwing.
      return new CheckResponse { IsAuthenticated = PulseContext.Current != null && PulseContext.Current.SecurityContext.Account != null };
    }

    [RestOperation("GET", "/invites?filter={filter}")]
    public GetInvitesResponse GetInvites() {
      // Non-administrators fall through to Abort.Forbidden, which throws, so the trailing return
      // null is only there for the compiler; the other admin operations follow the same pattern.
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        // Only the exact filter values "accepted" and "not accepted" narrow the list; any other
        // value, or none, leaves accepted null and passes it as null to ListInvites.
        bool? accepted = null;
        if (RestContext.Parameters["filter"] == "accepted") {
          accepted = true;
        }
        else if (RestContext.Parameters["filter"] == "not accepted") {
          accepted = false;
        }
        List<Invite> invites = Backend.Accounts.ListInvites(accepted);
        return new GetInvitesResponse {
          Invites = invites.Select(x => new InviteInfo {
            Url = RestContext.BaseUrl + "/invites/" + x.Id,
            Accepted = x.AcceptedUtc == null ? null : (object) x.AcceptedUtc.Value,
            User = x.Account == null
                    ? null
                    : new UserInfo(x.Account.FeedId.ToString(), ((UserAccount) x.Account).FirstName, ((UserAccount) x.Account).LastName, ((UserAccount) x.Account).Title, ((UserAccount) x.Account).Location, ((UserAccount) x.Account).Department, new Uri(RestContext.BaseUrl + "../../streams/" + x.Account.FeedId + "/avatar").ToString(), ((UserAccount) x.Account).EmailAddress, ((UserAccount) x.Account).Phone, ((UserAccount) x.Account).Cell, new Uri(RestContext.BaseUrl + "../../streams/" + x.Account.FeedId).ToString(), !x.Account.Disabled)
          }).ToArray()
        };
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("POST", "/invites")]
    public InviteResponse Invite(InviteRequest request) {
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        try {
          // A license limit hit while inviting is rethrown as a 500 RestException that carries the
          // license message, so the client learns why the invite failed.
          Backend.Accounts.InviteUsers(request.EmailAddresses, request.PersonalMessage);
        }
        catch (LicenseException ex) {
          throw CreateException(ex.Message, ex);
        }
        return new InviteResponse();
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("POST", "/groups")]
    public CreateGroupResponse CreateGroup(CreateGroupRequest request) {
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        if (string.IsNullOrEmpty(request.Name)) {
          throw CreateException("Name cannot be empty");
        }
        // The body of the response is empty; the new group's address reaches the client only
        // through the Location header, built as BaseUrl plus /groups/{id}.
        Group group = Backend.Accounts.CreateGroup(request.Name, request.Description, false, request.CanViewPublicContent);
        Response.Headers["Location"] = RestContext.BaseUrl + "/groups/" + group.Id;
        return new CreateGroupResponse();
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("POST", "/groups/{id}")]
    public UpdateGroupResponse UpdateGroup(UpdateGroupRequest request) {
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        // The name is checked before the id is parsed, so an empty name gives a 500 error even for
        // an unknown group.
        if (string.IsNullOrEmpty(request.Name)) {
          throw CreateException("Name cannot be empty");
        }
        Guid groupId;
        if (Guid.TryParse(RestContext.Parameters["id"], out groupId)) {
          Group group = Backend.Accounts.GetGroup(groupId);
          if (group == null) {
            Abort.NotFound();
            return null;
          } else {
            // Name and description are set on the loaded object before the transaction starts;
            // Update inside the transaction is what persists them.
            group.Name = request.Name;
            group.Description = request.Description;
            // System groups keep their stored CanViewPublicContent, whatever the request sends.
            if (!group.SystemGroup) {
              group.CanViewPublicContent = request.CanViewPublicContent;
            }
            // The group update, the host site setting and the membership replacement are grouped
            // in one snapshot transaction so that they are committed together.
            Retry.SnapshotTransaction(() => {
              Backend.Accounts.Update(group);
              // A null GroupSettings leaves the stored setting as it is; only HostSiteUrl is saved
              // from it.
              if (request.GroupSettings != null) {
                Backend.Accounts.SaveGroupSetting(groupId, request.GroupSettings.HostSiteUrl);
              }
              // A user list replaces the membership outright and also clears the group's external
              // system links, which makes GetGroupMembers list these members rather than external
              // groups. Each entry must be a feed id in Guid form, because new Guid throws on any
              // other text.
              if (request.Users != null) {
                Backend.Accounts.SetMembers(group, request.Users.Select(x => Backend.Accounts.GetAccountByFeed(new Guid(x))).ToArray());
                Backend.Accounts.SetExternalSystemLinksForGroup(groupId, new List<ExternalSystemLink>());
              }
            });
          return new UpdateGroupResponse();
        }
      }
        else {
          Abort.NotFound();
          return null;
        }
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("DELETE", "/groups/{id}")]
    public DeleteGroupResponse DeleteGroup() {
      // Same checks as UpdateGroup: administrators only, and both an unparsable id and an unknown
      // id give 404.
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        Guid groupId;
        if (Guid.TryParse(RestContext.Parameters["id"], out groupId)) {
          Group group = Backend.Accounts.GetGroup(groupId);
          if (group == null) {
            Abort.NotFound();
            return null;
          } else {
            Backend.Accounts.Delete(group);
            return new DeleteGroupResponse();
          }
        } else {
        Abort.NotFound();
        return null;
      }
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("GET", "/groups/{id}/members")]
    public GetGroupMembersResponse GetGroupMembers() {
      // Unlike the operations that write groups, this one does not test IsAdministrator.
      Guid groupId;
      if (Guid.TryParse(RestContext.Parameters["id"], out groupId)) {
        Group group = Backend.Accounts.GetGroup(groupId);
        if (group == null) {
          Abort.NotFound();
          return null;
        }
        GetGroupMembersResponse response = new GetGroupMembersResponse();
        response.CanViewPublicContent = group.CanViewPublicContent;
        response.SystemGroup = group.SystemGroup;
        List<ExternalSystemLink> links = Backend.Accounts.ListExternalSystemLinksForGroup(groupId);
        // Starts as an empty array, so a linked group whose provider is not configured or cannot
        // sync still returns externalGroups as [].
        response.ExternalGroups = new ExternGroup[]{};

        // A group with any external system links is treated as mirrored from an account provider
        // and reports external groups instead of members; in that case Users stays null.
        if (links.Count != 0) {
          var providers = PulseConfiguration.Current.GetSettings().AuthenticationProviders;
          foreach (var ap in providers) {
            // The provider is chosen by the AuthenticationProviderId of the first
            // AccountProviderId link, and First throws if the links hold none of that kind; the
            // provider must also support account sync.
            if (links.Where(x => x.ExternalSystem == DatabaseConstants.ExternalSystems.AccountProviderId).First().AuthenticationProviderId == ap.Id && ap.SupportsAccountSync)
            {
              var accountProvider = ap.CreateAccountProvider();
              // Each AccountProviderId link key is looked up as a group through the provider, one
              // GetGroupById call per link.
              response.ExternalGroups = links.Where(x => x.ExternalSystem == DatabaseConstants.ExternalSystems.AccountProviderId).Select(y => accountProvider.GetGroupById(y.Key)).Select(z => new ExternGroup
              {
                Id = z.Id.ToString(),
                Name = z.Name.ToString(),
                AuthenticationProviderId = accountProvider.Id.ToString()
              }).ToArray();
            }
          }
        }
        else
        {
          // Only UserAccount members are listed, because OfType drops other account types, and the
          // result is sorted by first name.
          List<Account> accounts = Backend.Accounts.ListMembers(group);
          response.Users = accounts.OfType<UserAccount>().Select(x => new UserInfo(
              x.FeedId.ToString(),
              x.FirstName,
              x.LastName,
              x.Title,
              x.Location,
              x.Department,
              new Uri(RestContext.BaseUrl + "../../streams/" + x.FeedId + "/avatar").ToString(),
              x.EmailAddress,
              x.Phone,
              x.Cell,
              new Uri(RestContext.BaseUrl + "../../streams/" + x.FeedId).ToString(),
              !x.Disabled)).OrderBy(x => x.FirstName).ToArray();
        }
        return response;
      }
      Abort.NotFound();
      return null;
    }

    [RestOperation("GET", "/groups/{id}/settings")]
    public GetGroupSettingsResponse GetGroupSettings() {
      if (PulseContext.Current.SecurityContext.IsAdministrator) {
        Guid groupId;
        if (Guid.TryParse(RestContext.Parameters["id"], out groupId)) {
          Group group = Backend.Accounts.GetGroup(groupId);
          if (group == null) {
            Abort.NotFound();
            return null;
          } else {
            // When no setting is stored, a GroupSetting with a fresh id and a null HostSiteUrl is
            // built but not saved, so the response reports a null host site URL.
            GroupSetting groupSetting = Backend.Accounts.GetGroupSettingByGroupId(groupId);
            if (groupSetting == null) {
              groupSetting = new GroupSetting(Guid.NewGuid(), groupId, null);
            }
            return new GetGroupSettingsResponse {
              GroupSettings = new GroupSettings(groupSetting.HostSiteUrl)
            };
          }
        } else {
        Abort.NotFound();
        return null;
      }
      }
      Abort.Forbidden();
      return null;
    }

    [RestOperation("POST", "/registrations")]
    [AuthenticationRequirement(AuthenticationRequirement.None)]
    public RegisterResponse Register(RegisterRequest request) {
      // This operation needs no authentication; the invite code serves as the credential.
      // Accepting the invite, filling in the profile and creating the login run in one snapshot
      // transaction so that they are committed together.
      Retry.SnapshotTransaction(() => {
        // AcceptInvite yields the invited account, or null for an unknown code, which leads to the
        // 404 below.
        UserAccount account = (UserAccount)Backend.Accounts.AcceptInvite(request.InviteCode);
        if (account != null) {
          account.FirstName = request.FirstName;
          account.LastName = request.LastName;
          account.EmailAddress = request.EmailAddress;
          account.Title = request.Title;
          account.Phone = request.Phone;
          account.Location = request.Location;
          account.Cell = request.Cell;
          account.Department = request.Department;
          Backend.Accounts.Update(account);
          // LoginType is either the literal "password", which creates an internal login keyed by
          // the email address just set, or an authentication provider id in Guid form.
          if (request.LoginType == "password") {
            Backend.Accounts.CreateInternalLogin(account.Id, account.EmailAddress, request.LoginValue);
          } else {
            bool registered = false;
            var providers = PulseConfiguration.Current.GetSettings().AuthenticationProviders;
            if (providers != null) {
              // For an external login, LoginValue must be an encrypted forms authentication
              // ticket; its Name is the provider-side user id that gets linked below.
              string loginValue = FormsAuthentication.Decrypt(request.LoginValue).Name;
              // The id is looked up among both the AccountProviderId and the AccountProviderName
              // links of any provider, so an identity already tied to an account is refused.
              var existingAccount = Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderId, loginValue, DatabaseConstants.AuthenticationProviders.Any)
                                      ?? Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderName, loginValue, DatabaseConstants.AuthenticationProviders.Any);

              if (existingAccount == null) {
                Guid authenticationProviderId = new Guid(request.LoginType);
                var links = Backend.Accounts.ListExternalSystemLinksForAccount(account.Id);
                // Four links are added to the account's existing ones: the name and id links both
                // store the login value, the source link records "Invite", and the type link
                // stores the provider's configured name, which First requires to exist for the
                // given provider id.
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderName, loginValue, authenticationProviderId));
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderId, loginValue, authenticationProviderId));
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderSource, "Invite", authenticationProviderId));
                links.Add(new ExternalSystemLink(DatabaseConstants.ExternalSystems.AccountProviderType, PulseConfiguration.Current.GetSettings().AuthenticationProviders.First(x => x.Id == authenticationProviderId).Name, authenticationProviderId));
                Backend.Accounts.SetExternalSystemLinksForAccount(account.Id, links);
                registered = true;
              } else {
                throw CreateException(PublicResourceStrings.GetString("LoginAlreadyRegistered"));
              }
            }
            // registered stays false only when no authentication providers are configured, and
            // that turns an external login attempt into an error.
            if (!registered) {
              throw CreateException("Unable to register");
            }
          }
          // Signs the new user in with a non-persistent cookie named by the account id.
          FormsAuthentication.SetAuthCookie(account.Id.ToString(), false);
        }
        else {
          // NotFound throws, so an unknown invite code leaves the lambda by exception and the
          // method never reaches its return.
          Abort.NotFound();
        }
      });
      return new RegisterResponse();
    }

    [RestOperation("POST", "/login")]
    [AuthenticationRequirement(AuthenticationRequirement.None)]
    public LoginResponse Login(LoginRequest request) {
      LoginResponse response = new LoginResponse();
      string userId;
      // The configured validator checks the userName and password fields and yields an external
      // user id, which is then matched to an account through its AccountProviderId link.
      var userNamePasswordValidator = Backend.Settings.GetSettings().GetUserNamePasswordValidator(Backend.Database);
      if (userNamePasswordValidator.IsValid(request.Fields["userName"], request.Fields["password"], out userId)) {
        var account = Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderId, userId, DatabaseConstants.AuthenticationProviders.Any);
        // Valid credentials for a missing or disabled account set no cookie and leave Success at
        // its default value.
        if (account != null && !account.Disabled) {
          FormsAuthentication.SetAuthCookie(account.Id.ToString(), false);
          response.Success = true;
        }
      }
      else {
        response.Success = false;
      }
      return response;
    }

    [RestOperation("POST", "/authorize")]
    [AuthenticationRequirement(AuthenticationRequirement.None)]
    public AccessTokenResponse GetAccessToken(AccessTokenRequest request) {
      // Any TokenRequirement other than "none", including null, takes the backend token path;
      // "none" instead returns a forms authentication cookie value as the token.
      if (request.TokenRequirement != "none") {
        // A missing ClientVersion counts as 0.0, so an Android client that omits it gets 403.
        // Version.Parse needs at least major.minor, as in "2.1", and new Guid requires ClientKey
        // in Guid form.
        var version = new Version(0, 0);
        if (request.ClientVersion != null) {
          version = Version.Parse(request.ClientVersion);
        }
        if (new Guid(request.ClientKey) == Clients.Android && version.Major == 0 && version.Minor == 0) {
          throw CreateException("Unsupported Client", HttpStatusCode.Forbidden, null);
        }
        try {
          // Any failure from the backend, wrong credentials included, is reported as 401 with the
          // original exception attached.
          var token = Backend.Access.GetAccessToken(request.ClientKey, request.UserName, request.Password);
          return new AccessTokenResponse
          {
            Value = token.Value
          };
        }
        catch (Exception ex) {
          throw CreateException("Unable to authenticate user", HttpStatusCode.Unauthorized, ex);
        }
      }
      var userNamePasswordValidator = PulseConfiguration.Current.GetSettings().GetUserNamePasswordValidator(Backend.Database);
      string userId;
      if (userNamePasswordValidator.IsValid(request.UserName, request.Password, out userId)) {
        // Without For, the caller receives a cookie value for its own account, provided the
        // account is linked and not disabled.
        if (request.For == null) {
          var account = Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderId, userId, DatabaseConstants.AuthenticationProviders.Any);
          if (account != null && !account.Disabled)
            return new AccessTokenResponse
            {
              Value = FormsAuthentication.GetAuthCookie(account.Id.ToString(), false).Value
            };
        } else {
          // With For, the caller obtains a token for another user, found by an AccountProviderName
          // link; only members of the Administrators group may do this, and the token is that
          // user's cookie value.
          var account = Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderId, userId, DatabaseConstants.AuthenticationProviders.Any);
          if (account != null) {
            var delegateTo = Backend.Accounts.GetLinkedAccount(DatabaseConstants.ExternalSystems.AccountProviderName, request.For, DatabaseConstants.AuthenticationProviders.Any);
            if (delegateTo != null) {
              if (Backend.Accounts.IsInGroup(account, Backend.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators))) {
                return new AccessTokenResponse {
                  Value = FormsAuthentication.GetAuthCookie(delegateTo.Id.ToString(), false).Value
                };
              }
              else {
                throw CreateException("Only administrator accounts can create authentication tokens for other users", HttpStatusCode.Forbidden, null);
              }
            }
          }
        }
      }
      // Every remaining path without a token ends here with 403, including bad credentials, an
      // unknown account and an unknown delegate user.
      throw CreateException("Unable to authenticate user", HttpStatusCode.Forbidden, null);
    }
  }

  #pragma warning disable 1591

  /// <summary>
  /// Body of POST /authorize; the same field names serve both XML and JSON.
  /// </summary>
  [XmlRoot("access-token")]
  public class AccessTokenRequest {
    [XmlElement("userName"), JsonProperty("userName")]
    public string UserName;

    [XmlElement("password"), JsonProperty("password")]
    public string Password;

    [XmlElement("provider"), JsonProperty("provider")]
    public string Provider;

    [XmlElement("for"), JsonProperty("for")]
    public string For;

    [XmlElement("tokenRequirement"), JsonProperty("tokenRequirement")]
    public string TokenRequirement;
    
    [XmlElement("clientKey"), JsonProperty("clientKey")]
    public string ClientKey;

    [XmlElement("clientVersion"), JsonProperty("clientVersion")]
    public string ClientVersion;
  }

  [XmlRoot("result")]
  public class AccessTokenResponse {
    /// <summary>
    /// Holds either a backend access token or a forms authentication cookie value, depending on the
    /// request's TokenRequirement.
    /// </summary>
    [JsonProperty("value")]
    public string Value;
  }
    
  /// <summary>
  /// The profile fields are copied onto the invited account, while LoginType and LoginValue select
  /// and carry the credential.
  /// </summary>
  [XmlRoot("registration")]
  public class RegisterRequest {
    [XmlElement("emailAddress"), JsonProperty("emailAddress")]
    public string EmailAddress { get; set; }

    [XmlElement("firstName"), JsonProperty("firstName")]
    public string FirstName { get; set; }

    [XmlElement("lastName"), JsonProperty("lastName")]
    public string LastName { get; set; }

    [XmlElement("cell"), JsonProperty("cell")]
    public string Cell { get; set; }

    [XmlElement("phone"), JsonProperty("phone")]
    public string Phone { get; set; }

    [XmlElement("location"), JsonProperty("location")]
    public string Location { get; set; }

    [XmlElement("title"), JsonProperty("title")]
    public string Title { get; set; }

    [XmlElement("department"), JsonProperty("department")]
    public string Department { get; set; }

    [XmlElement("inviteCode"), JsonProperty("inviteCode")]
    public string InviteCode { get; set; }
    
    [XmlElement("loginType"), JsonProperty("loginType")]
    public string LoginType { get; set; }

    /// <summary>
    /// Holds a password when LoginType is "password", and an encrypted forms authentication ticket
    /// otherwise.
    /// </summary>
    [XmlElement("loginValue"), JsonProperty("loginValue")]
    public string LoginValue { get; set; }
  }

  [XmlRoot("result")]
  public class RegisterResponse {
  }

  [XmlRoot("invite")]
  public class InviteRequest {
    /// <summary>
    /// In XML, this becomes an emailAddresses element that wraps one emailAddress element per
    /// address.
    /// </summary>
    [XmlArray("emailAddresses"), XmlArrayItem("emailAddress", typeof(string)), JsonProperty("emailAddresses")]
    public string[] EmailAddresses { get; set; }

    [XmlElement("personalMessage"), JsonProperty("personalMessage")]
    public string PersonalMessage { get; set; }
  }

  [XmlRoot("result")]
  public class InviteResponse {
  }

  /// <summary>
  /// GetGroupMembers fills either ExternalGroups or Users, depending on whether the group has
  /// external system links.
  /// </summary>
  [XmlRoot("result")]
  public class GetGroupMembersResponse {
    [JsonProperty("canViewPublicContent")]
    public bool CanViewPublicContent;

    [JsonProperty("systemGroup")]
    public bool SystemGroup;

    [XmlArray("externalGroups"), XmlArrayItem("externalGroup", typeof(ExternGroup)), JsonProperty("externalGroups")]
    public ExternGroup[] ExternalGroups;
    
    [XmlArray("users"), XmlArrayItem("user", typeof(UserInfo)), JsonProperty("users")]
    public UserInfo[] Users;
  }

  [XmlRoot("result")]
  public class GetInvitesResponse {
    [XmlArray("invites"), XmlArrayItem("invite"), JsonProperty("invites")]
    public InviteInfo[] Invites;
  }

  public class InviteInfo {
    [XmlElement("url"), JsonProperty("url")]
    public string Url;

    /// <summary>
    /// Typed as object so that it can hold a DateTime or null; the type in XmlElement names what
    /// the member may hold.
    /// </summary>
    [XmlElement("accepted", typeof(DateTime?)), JsonProperty("accepted")]
    public object Accepted;

    [XmlElement("user"), JsonProperty("user")]
    public UserInfo User;
  }

  public class Author {
    public Author() {
    }

    /// <summary>
    /// Feed is optional and defaults to null.
    /// </summary>
    public Author(string id, string type, string url, string name, string image, FeedInfo feed = null) {
      Type = type;
      Url = url;
      Id = id;
      Name = name;
      Image = image;
      Feed = feed;
    }

    [XmlElement("id"), JsonProperty("id")]
    public string Id;

    [XmlElement("url"), JsonProperty("url")]
    public string Url;

    [XmlElement("name"), JsonProperty("name")]
    public string Name;

    [XmlElement("type"), JsonProperty("type")]
    public string Type;

    [XmlElement("image"), JsonProperty("image")]
    public string Image;

    [XmlElement("feed"), JsonProperty("feed")]
    public FeedInfo Feed;
  }

  public class ActivityAssignment {
    [XmlElement("by"), JsonProperty("by")]
    public Author By;

    [XmlElement("to"), JsonProperty("to")]
    public Author To;

    [XmlIgnore, JsonIgnore]
    public bool AcceptedIsSpecified;

    [XmlElement("accepted"), JsonProperty("accepted")]
    public string Accepted;
  }

  #pragma warning restore 1591
}
