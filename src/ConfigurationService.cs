/*
 * Serves the administrative REST endpoints that set up and maintain the system: database and
 * message queue connections, entity types, file sources, the root certificate, authentication and
 * domain security providers, authentication keys, general settings and CDN configurations. Most
 * operations first call canEditConfiguration. It lets any caller through while either the database
 * or the queue connection string is missing, and otherwise requires an administrator, so
 * first-time setup can run before accounts exist. Data goes through Backend.Current, and
 * settings-based operations load the Settings object, change it in memory and write the whole
 * object back with Settings.Update. Order matters: ConfigureQueue refuses to run before a database
 * connection string exists, and creating a database clears the queue connection string, so the
 * queue is configured after the database. After connection strings change, Backend.Refresh is
 * called so later calls see the new stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Nordetra.Data;
using Nordetra.Video.Service.Interface;
using Pulse.Apps.Tasks;
using Pulse.Data;
using Pulse.IO;
using Pulse.Import;
using Pulse.Services.Rest;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using ContextOptions = System.DirectoryServices.AccountManagement.ContextOptions;

namespace Pulse.Services
{
    /// <summary>
    /// Routes come from the RestOperation attribute on each operation. Route values such as {id}
    /// and query values are read from RestContext.Parameters, and a request body arrives as the
    /// method parameter. Where a resource is created, the status and Location header are set on
    /// Response and the body is an empty response object.
    /// </summary>
    [AdminOnly]
    public class ConfigurationService : RestService
    {
        /// <summary>
        /// Matches a path ending in /services/public or /services/private, ignoring case, and
        /// captures that ending as tail. With a greedy prefix and the $ anchor, tail is the final
        /// segment pair: in "/app/services/Public", tail starts at index 4.
        /// </summary>
        private static Regex servicesRegex = new Regex(".*(?<tail>/services/(public|private))$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Gets a log entry from the audit log.
        /// </summary>
        [RestOperation("GET", "/log-entry/{id}")]
        public LogEntry GetLogEntry()
        {
            // new Guid throws FormatException when the id segment is not a GUID, so a malformed id
            // fails before the log store is queried.
            Guid id = new Guid(RestContext.Parameters["id"]);
            var entry = Backend.Current.Logs.GetLogEntry(id);
            // An unknown id aborts with 404, and the return null that follows ends the method
            // there.
            if (entry == null) { Abort.NotFound(); return null; }
            return entry;
        }

        /// <summary>
        /// Bulk creates user REST endpoint.
        /// </summary>
        /// <returns>The bulk user add response, which only contains messages if user exceptions exist.</returns>
        [RestOperation("POST", "/import-users")]
        public ImportUsersResponse ImportUsers(Stream data)
        {
            // A failure while parsing the CSV or while importing is rethrown through
            // CreateException with the original message. The inner exception passed on is
            // ex.InnerException, not ex itself.
            try
            {
                // read the CSV data from the request stream
                DataTable dt = CsvData.ReadFrom(data);

                // The whole table parsed from the request body goes to the account store in a
                // single call.
                Backend.Current.Accounts.ImportUsers(dt, false);
                // On success the response carries no messages.
                return new ImportUsersResponse();
            }
            catch (Exception ex)
            {
                throw CreateException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Lists entity types.
        /// </summary>
        [RestOperation("GET", "/entity-types")]
        public ListEntityTypesResponse ListEntityTypes()
        {
            // Each EntityType from the feed store is converted to its transport form and returned
            // as an array, in the order the store lists them. Unlike the write operations, this
            // read does not call canEditConfiguration.
            List<EntityTypeInfo> infos = new List<EntityTypeInfo>();
            foreach (EntityType entityType in Backend.Current.Feeds.ListEntityTypes())
            {
                infos.Add(EntityTypeInfo.CreateFrom(entityType));
            }

            return new ListEntityTypesResponse() { Items = infos.ToArray() };
        }

        /// <summary>
        /// Gets an entity type.
        /// </summary>
        [RestOperation("GET", "/entity-types/{id}")]
        public GetEntityTypeResponse GetEntityType()
        {
            // Parses the route id and fetches the single entity type. A malformed id throws before
            // the lookup.
            EntityType entityType = Backend.Current.Feeds.GetEntityType(new Guid(RestContext.Parameters["id"]));
            if (entityType == null)
            {
                Abort.NotFound(); return null;
            }

            return new GetEntityTypeResponse() { Item = EntityTypeInfo.CreateFrom(entityType) };
        }

        /// <summary>
        /// Creates an entity type.
        /// </summary>
        [RestOperation("POST", "/entity-types")]
        public CreateEntityTypeResponse CreateEntityType(CreateEntityTypeRequest request)
        {
            // Writes are gated by canEditConfiguration. During setup, with either connection
            // string unset, any caller passes; after that only administrators do. Other callers
            // get 403 before the store is touched.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // create the entity type
            Guid entityTypeId = Backend.Current.Feeds.CreateEntityType(request.Name, request.PluralName, request.Code);

            // Update our response information.
            Response.StatusCode = HttpStatusCode.Created;
            // Location is BaseUrl plus the collection path and the new id, paired with the 201
            // status set just above.
            Response.Headers["Location"] = RestContext.BaseUrl + "/entity-types/" + entityTypeId;
            return new CreateEntityTypeResponse();
        }

        /// <summary>
        /// Updates an entity type.
        /// </summary>
        [RestOperation("POST", "/entity-types/{id}")]
        public UpdateEntityTypeResponse UpdateEntityTypes(UpdateEntityTypeRequest request)
        {
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // Get entity type
            EntityType entityType = Backend.Current.Feeds.GetEntityType(new Guid(RestContext.Parameters["id"]));
            // A missing type aborts with 404 before any field is changed.
            if (entityType == null) { Abort.NotFound(); return null; }

            // All three fields are overwritten from the request with no null checks. A field left
            // out of the body is stored as null rather than kept.
            entityType.Name = request.Name;
            entityType.PluralName = request.PluralName;
            entityType.Code = request.Code;

            // update the entity type
            Backend.Current.Feeds.UpdateEntityType(entityType);

            // return the response
            return new UpdateEntityTypeResponse();
        }

        /// <summary>
        /// Deletes an entity type.
        /// </summary>
        [RestOperation("DELETE", "/entity-types/{id}")]
        public DeleteEntityTypeResponse DeleteEntityTypes()
        {
            // Existence is checked first, so deleting an unknown id gives 404 instead of passing
            // null to DeleteEntityType.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // Get entity type
            EntityType entityType = Backend.Current.Feeds.GetEntityType(new Guid(RestContext.Parameters["id"]));
            if (entityType == null) { Abort.NotFound(); return null; }

            // delete the entity type
            Backend.Current.Feeds.DeleteEntityType(entityType);

            // return the response
            return new DeleteEntityTypeResponse();
        }   

        /// <summary>
        /// Lists file sources.
        /// </summary>
        [RestOperation("GET", "/file-sources")]
        public ListFileSourcesResponse ListFileSources()
        {
            // Same conversion as ListEntityTypes, applied to file sources. No edit gate applies to
            // this read.
            List<FileSourceInfo> infos = new List<FileSourceInfo>();
            foreach (FileSource fileSource in Backend.Current.Feeds.ListFileSources())
            {
                infos.Add(FileSourceInfo.CreateFrom(fileSource));
            }

            return new ListFileSourcesResponse() { Items = infos.ToArray() };
        }

        /// <summary>
        /// Gets a file source.
        /// </summary>
        [RestOperation("GET", "/file-sources/{id}")]
        public GetFileSourceResponse GetFileSource()
        {
            // A malformed id throws FormatException, and an unknown one aborts with 404.
            FileSource fileSource = Backend.Current.Feeds.GetFileSource(new Guid(RestContext.Parameters["id"]));
            if (fileSource == null)
            {
                Abort.NotFound(); return null;
            }

            return new GetFileSourceResponse() { Item = FileSourceInfo.CreateFrom(fileSource) };
        }

        /// <summary>
        /// Creates a file source.
        /// </summary>
        [RestOperation("POST", "/file-sources")]
        public CreateFileSourceResponse CreateFileSource(CreateFileSourceRequest request)
        {
            // After the edit gate, the new source's EntityTypes list is normalized by
            // sanitizeDelimitedValue. " a, ,b " is saved as "a,b", and a list of only blanks is
            // saved as null.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // create the file source
            Guid fileSourceId = Backend.Current.Feeds.CreateFileSource(request.Name, request.Url, sanitizeDelimitedValue(request.EntityTypes));

            // Update our response information.
            Response.StatusCode = HttpStatusCode.Created;
            // The new id returned by CreateFileSource forms the Location header alongside the 201
            // status.
            Response.Headers["Location"] = RestContext.BaseUrl + "/file-sources/" + fileSourceId;
            return new CreateFileSourceResponse();
        }

        /// <summary>
        /// Updates a file source.
        /// </summary>
        [RestOperation("POST", "/file-sources/{id}")]
        public UpdateFileSourceResponse UpdateFileSources(UpdateFileSourceRequest request)
        {
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // Get our file source
            FileSource fileSource = Backend.Current.Feeds.GetFileSource(new Guid(RestContext.Parameters["id"]));
            // An unknown id aborts with 404 before any field is overwritten.
            if (fileSource == null) { Abort.NotFound(); return null; }
            
            // Update file source
            fileSource.Name = request.Name;
            fileSource.Url = request.Url;
            // Name and Url are copied exactly as given, while EntityTypes is normalized. A list of
            // only blanks clears the stored value to null.
            fileSource.EntityTypes = sanitizeDelimitedValue(request.EntityTypes);
            
            // update the file source
            Backend.Current.Feeds.UpdateFileSource(fileSource);

            // return the response
            return new UpdateFileSourceResponse();
        }

        /// <summary>
        /// Trims each value of a delimited string and drops the empty ones.
        /// </summary>
        /// <returns>The cleaned delimited string, or null when no values remain.</returns>
        private string sanitizeDelimitedValue(string delimitedValue, char delimiter = ',')
        {
            // Null, empty or whitespace-only input returns null at once, before any splitting.
            if (string.IsNullOrWhiteSpace(delimitedValue))
                return null;

            string separator = delimiter.ToString();
            string[] values = delimitedValue.Split(delimiter);
            // Splits on the delimiter, trims every piece and drops the empty ones before
            // rejoining. " a, ,b ," splits into " a", " ", "b ", "", trims to "a", "", "b", "" and
            // rejoins as "a,b".
            string result = string.Join(separator, values.Select(x => x.Trim()).Where(x => x != string.Empty));
            // Input made only of delimiters and blanks, such as " , ,", joins to an empty string
            // and falls through to null. The method therefore never returns an empty string.
            if (result != string.Empty)
                return result;

            return null;
        }

        /// <summary>
        /// Deletes a file source.
        /// </summary>
        [RestOperation("DELETE", "/file-sources/{id}")]
        public DeleteFileSourceResponse DeleteFileSources()
        {
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // get our file source
            FileSource fileSource = Backend.Current.Feeds.GetFileSource(new Guid(RestContext.Parameters["id"]));
            // An unknown id aborts with 404, so DeleteFileSource only receives a source that was
            // just loaded.
            if (fileSource == null) { Abort.NotFound(); return null; }

            // Delete our file source
            Backend.Current.Feeds.DeleteFileSource(fileSource);

            // return the response
            return new DeleteFileSourceResponse();
        }

        #region Certificate

        /// <summary>
        /// Gets the certificate configured for the account store.
        /// </summary>
        [RestOperation("GET", "/certificate?password={password}")]
        public Stream GetRootCertificate()
        {
            // Exporting passes through the edit gate and then requires a non-empty password query
            // parameter. Without one the answer is 400 and the certificate is not read.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }
            string password = RestContext.Parameters["password"];
            if (string.IsNullOrEmpty(password)) { Abort.BadRequest(); return null; }

            // A null certificate from the account store means none is configured, answered with
            // 404.
            var cert = Backend.Current.Accounts.GetRootCertificate();
            if (cert == null)
            {
                Abort.NotFound();
                return null;
            }

            // The response is marked as a binary attachment named certificate.pfx, so a browser
            // saves it as a file instead of showing it.
            Response.SetContentType("application/octet-stream");
            Response.Headers.Add("content-disposition", "attachment; filename=certificate.pfx");
            // The PFX export is protected by the password the administrator gives.
            return new MemoryStream(cert.Export(X509ContentType.Pfx, password));
        }

        /// <summary>
        /// Sets the certificate configured for the account store.
        /// </summary>
        /// <param name="request">The set root certificate request object.</param>
        /// <returns>The set root certificate response object.</returns>
        [RestOperation("POST", "/certificate")]
        public SetRootCertificateResponse SetRootCertificate(SetRootCertificateRequest request)
        {
            // Each successful call generates a new root certificate and installs it in the account
            // store, replacing the one configured before.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // generate a root certificate and set it in the account store
            Backend.Current.Accounts.GenerateAndSetRootCertificate();

            return new SetRootCertificateResponse();
        }

        #endregion

        #region ADFS

        /// <summary>
        /// Creates an authentication provider.
        /// </summary>
        /// <param name="request">The create authentication provider request object.</param>
        /// <returns>The crate authentication provider response object.</returns>
        [RestOperation("POST", "/authentication-providers")]
        [TypedJsonFormat]
        public CreateAuthenticationProviderResponse CreateAuthenticationProvider(
            CreateAuthenticationProviderRequest request)
        {
            // Checks run in a set order: the edit gate, then the duplicate id check (an error, not
            // 404), then validateAuthenticationProvider. The settings object is changed and saved
            // only after all three pass.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // The provider keeps the Id supplied in the body. That Id drives both the duplicate
            // check and the Location header.
            AuthenticationProviderDescription provider = request.Provider;

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // error if provider Id already exists
            if (settings.AuthenticationProviders.Any(x => x.Id.Equals(provider.Id)))
                throw CreateException("Authentication provider ID already exists.");

            validateAuthenticationProvider(provider, settings);

            // add the provider
            List<AuthenticationProviderDescription> items = settings.AuthenticationProviders.ToList();
            // The stored array is copied to a list so the new provider can be appended at the end
            // before the array is written back.
            items.Add(provider);

            // update settings
            settings.AuthenticationProviders = items.ToArray();
            // The whole settings object is written, not just the provider list, and the feed store
            // is passed along to Update.
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            // set our response info
            Response.StatusCode = HttpStatusCode.Created;
            Response.Headers["Location"] = RestContext.BaseUrl + "/authentication-providers/" + provider.Id;
            return new CreateAuthenticationProviderResponse();
        }

        /// <summary>
        /// Updates an authentication provider.
        /// </summary>
        /// <returns>The update authentication provider response object.</returns>
        [RestOperation("POST", "/authentication-providers/{id}")]
        [TypedJsonFormat]
        public UpdateAuthenticationProviderResponse UpdateAuthenticationProvider(
            UpdateAuthenticationProviderRequest request)
        {
            // Same edit gate as creation. An update needs an existing provider, so a new id here
            // gives 404 instead of creating one.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            AuthenticationProviderDescription provider = request.Provider;
            // The route id overrides any Id the body carried, so the URL decides which provider is
            // replaced.
            provider.Id = new Guid(RestContext.Parameters["id"]);

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // 404 if provider Id doesn't exist
            if (!settings.AuthenticationProviders.Any(x => x.Id.Equals(provider.Id)))
            { Abort.NotFound(); return null; }

            // Validation runs after the existence check. Its ADFS uniqueness test ignores the
            // provider's own id, so updating the single ADFS provider passes.
            validateAuthenticationProvider(provider, settings);

            // update the provider
            List<AuthenticationProviderDescription> items = settings.AuthenticationProviders.Where(
                x => !x.Id.Equals(provider.Id)).ToList();
            // The old entry is filtered out and the new one appended, so an updated provider moves
            // to the end of the array. With providers A, B and C, updating A gives B, C, A.
            items.Add(provider);

            // update settings
            settings.AuthenticationProviders = items.ToArray();
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            // return the response
            return new UpdateAuthenticationProviderResponse();
        }

        /// <summary>
        /// Throws a REST exception when a provider can't be used: a second federated (ADFS)
        /// provider, Windows domain credentials that fail to authenticate, or an account-sync
        /// provider whose account provider can't be built. Otherwise it returns normally and
        /// changes nothing.
        /// </summary>
        private void validateAuthenticationProvider(AuthenticationProviderDescription provider, Settings settings)
        {
            // error if this is an ADFS authentication provider and an existing ADFS authentication provider exists
            if (provider is FederatedAuthenticationProviderDescription &&
                settings.AuthenticationProviders.Any(
                    x => x is FederatedAuthenticationProviderDescription && !x.Id.Equals(provider.Id)))
                throw CreateException("Cannot configure more than one ADFS 2.0 authentication provider.");

            // Domain providers are checked by binding to the named domain and validating the
            // stored user name and password. The same Negotiate, Sealing and Signing options are
            // used for the context and for the check.
            if (provider is DomainWindowsAuthenticationProviderDescription)
            {
                // Validate our Windows credentials
                bool isValid = false;
                var windowsProvider = (DomainWindowsAuthenticationProviderDescription) provider;
                try
                {
                    // The container argument is null, so the context is not tied to a particular
                    // container. The using block disposes the context right after the single
                    // credential check.
                    using (var context = new PrincipalContext(ContextType.Domain, windowsProvider.Domain, null,
                                                              ContextOptions.Negotiate |
                                                              ContextOptions.Sealing |
                                                              ContextOptions.Signing))
                    {
                        isValid = context.ValidateCredentials(windowsProvider.UserName, windowsProvider.Password,
                                                              ContextOptions.Negotiate |
                                                              ContextOptions.Sealing |
                                                              ContextOptions.Signing);
                    }
                }
                catch (PrincipalServerDownException)
                {
                    // An unreachable domain server becomes a 400 with a fixed message instead of
                    // surfacing PrincipalServerDownException.
                    throw CreateException("Domain server cannot be contacted.", HttpStatusCode.BadRequest, null);
                }

                // isValid stays false unless ValidateCredentials returned true, so rejected
                // credentials also give 400.
                if (!isValid)
                    throw CreateException("Active Directory Credential is invalid.", HttpStatusCode.BadRequest, null);
            }

            // error if this is an account sync provider that is misconfigured
            if (provider.SupportsAccountSync)
            {
                try
                {
                    // Building the account provider is a trial run whose result is discarded. An
                    // exception it throws becomes an error whose text starts with "Authentication
                    // provider is invalid." followed by the original message.
                    provider.CreateAccountProvider();
                }
                catch (Exception ex)
                {
                    throw CreateException("Authentication provider is invalid. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes an authentication provider.
        /// </summary>
        /// <returns>The delete authentication provider response object.</returns>
        [RestOperation("DELETE", "/authentication-providers/{id}")]
        public DeleteAuthenticationProviderResponse DeleteAuthenticationProvider()
        {
            // Deletion rebuilds the provider array without the matching id and saves the whole
            // settings object. An unknown id gives 404 and nothing is written.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // get the provider Id from the request
            var providerId = new Guid(RestContext.Parameters["id"]);

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // 404 if provider Id doesn't exist
            if (!settings.AuthenticationProviders.Any(x => x.Id.Equals(providerId)))
            { Abort.NotFound(); return null; }

            // create the new array of providers with the one having the given ID removed
            settings.AuthenticationProviders = settings.AuthenticationProviders.Where(
                x => !x.Id.Equals(providerId)).ToArray();

            // update settings
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            // return the response
            return new DeleteAuthenticationProviderResponse();
        }

        /// <summary>
        /// Gets an authentication provider.
        /// </summary>
        [TypedJsonFormat]
        [RestOperation("GET", "/authentication-providers/{id}")]
        public GetAuthenticationProviderResponse GetAuthenticationProvider()
        {
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // get the provider Id from the request
            var providerId = new Guid(RestContext.Parameters["id"]);

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // return the provider, 404 if it doesn't exist
            var provider = settings.AuthenticationProviders.FirstOrDefault(x => x.Id.Equals(providerId));
            // FirstOrDefault yields null when no provider has the id, which maps to 404.
            if (provider == null) { Abort.NotFound(); return null; }
            return new GetAuthenticationProviderResponse() { Provider = provider };
        }

        /// <summary>
        /// Lists all authentication providers.
        /// </summary>
        [RestOperation("GET", "/authentication-providers")]
        [TypedJsonFormat]
        public ListAuthenticationProvidersResponse ListAuthenticationProviders()
        {
            // A null provider array in the settings is returned as an empty array, so clients
            // receive an empty list rather than null.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // return the provider list, substituting an emply one if the settings don't contain on
            return new ListAuthenticationProvidersResponse()
                       {
                           Providers = settings.AuthenticationProviders ?? new AuthenticationProviderDescription[0]
                       };
        }

        /// <summary>
        /// Configures authentication keys.
        /// </summary>
        /// <param name="request">The configure authentication keys request object.</param>
        /// <returns>The configure authentication keys response object.</returns>
        [RestOperation("POST", "/authentication-keys")]
        public ConfigureAuthenticationKeysResponse ConfigureAuthenticationKeys(ConfigureAuthenticationKeysRequest request)
        {
            // Keys are generated only when request.Generate is true. With false the call changes
            // nothing and returns a response with no key.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            var response = new ConfigureAuthenticationKeysResponse();
            if (request.Generate)
            {
                // generate new key pair
                var settings = Backend.Current.Settings.GetSettings();
                string publicKey, privateKey;
                // The access store returns the key pair through out parameters, and both halves
                // are stored in the settings object.
                Backend.Current.Access.GenerateAuthenticationKeys(out publicKey, out privateKey);
                settings.AuthenticationKey = publicKey;
                settings.AuthenticationPrivateKey = privateKey;

                // update settings
                Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

                // Only the public key is echoed back in the response. The private key stays in
                // settings.
                response.AuthenticationKey = publicKey;
            }

            return response;
        }

        #endregion

        #region Domain Security Providers

        /// <summary>
        /// Configures the domain security providers.
        /// </summary>
        /// <param name="request">The configure domain security providers request object.</param>
        /// <returns>The configure domain security providers response object.</returns>
        [TypedJsonFormat]
        [RestOperation("POST", "/domain-security-providers")]
        public ConfigureDomainSecurityProvidersResponse ConfigureDomainSecurityProviders(
            ConfigureDomainSecurityProvidersRequest request)
        {
            // Every submitted provider is built and validated before settings are read. One
            // invalid entry rejects the whole request and leaves the stored list as it was.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            foreach (var provider in request.Providers)
            {
                // create and validate the domain security provider to ensure it is valid
                var domainSecurityProvider = provider.CreateDomainSecurityProvider();
                try
                {
                    // An exception from Validate becomes a 400 with a fixed message, dropping the
                    // original detail. An exception from CreateDomainSecurityProvider is outside
                    // this try and propagates unchanged.
                    domainSecurityProvider.Validate();
                }
                catch
                {
                    throw CreateException(
                        "Domain security provider is invalid.", HttpStatusCode.BadRequest, null);
                }
            }

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // update the settings
            settings.DomainSecurityProviders = request.Providers;
            // The submitted array replaces the stored one wholesale, so providers omitted from the
            // request are removed.
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            return new ConfigureDomainSecurityProvidersResponse();
        }

        /// <summary>
        /// Lists the domain security providers.
        /// </summary>
        [TypedJsonFormat]
        [RestOperation("GET", "/domain-security-providers")]
        public GetDomainSecurityProvidersResponse GetDomainSecurityProviders()
        {
            // Same edit gate as the write. A null stored array is returned as an empty one.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // return the provider list, substituting an empty one if the settings don't contain on
            return new GetDomainSecurityProvidersResponse()
                       {
                           Providers = settings.DomainSecurityProviders ??
                                       new DomainSecurityProviderDescription[0]
                       };
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Configures the queue.
        /// </summary>
        /// <param name="request">The configure queue request object.</param>
        /// <returns>The configure queue response object</returns>
        [AuthenticationRequirement(AuthenticationRequirement.None)]
        [RestOperation("POST", "/queue")]
        public ConfigureQueueResponse ConfigureQueue(ConfigureQueueRequest request)
        {
            // This operation is reachable without authentication. canEditConfiguration still
            // admits anonymous callers only while a connection string is missing, and requires an
            // administrator once both are set.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // The queue step must follow the database step. With a blank database connection
            // string the request is refused before the queue is contacted.
            if (string.IsNullOrWhiteSpace(PulseConfiguration.Current.ConnectionString))
                throw CreateException(
                    "Cannot configure a queue when no database has been configured.  Configure a database first.");

            // create a connection string
            string cs = getQueueConnectionString(request);

            // try to connect to it
            var queue = new AmqpQueue(cs, "pulse_config_test", false, false);
            // A test connection to a queue named pulse_config_test checks that the broker is
            // reachable with these settings. On failure the broker exception is passed as the
            // inner exception and nothing is stored.
            try
            {
                queue.Connect();
                queue.Disconnect();
            }
            catch (Exception ex)
            {
                throw CreateException("Unable to connect to queue.", ex);
            }
            
            try
            {
                // Without Windows credentials, the connection string is stored under the service's
                // own identity.
                if (request.WindowsCredentials == null)
                {
                    PulseConfiguration.Current.SetQueueConnectionString(cs);
                }
                else
                {
                    IntPtr token;
                    // With Windows credentials, the account is logged on using a batch logon and
                    // the string is stored while impersonating it. A failed logon is reported as
                    // an invalid user name or password.
                    if (ProcessUtility.LogonUser(
                        request.WindowsCredentials.UserName,
                        request.WindowsCredentials.Domain,
                        request.WindowsCredentials.Password,
                        ProcessUtility.LogonTypes.Batch,
                        ProcessUtility.LogonProviders.Default,
                        out token))
                    {
                        try
                        {
                            // The impersonation scope is disposed before the identity, which ends
                            // the impersonation even if storing throws.
                            using (var identity = new WindowsIdentity(token))
                            using (identity.Impersonate())
                            {
                                PulseConfiguration.Current.SetQueueConnectionString(cs);
                            }
                        }
                        finally
                        {
                            // The logon token handle is closed in finally, whether or not storing
                            // succeeded.
                            if (token != IntPtr.Zero)
                                ProcessUtility.CloseHandle(token);
                        }
                    }
                    else
                    {
                        throw CreateException("The username or password specified is invalid.");
                    }
                }
            }
            catch (DatabaseException ex)
            {
                // Storage errors of type DatabaseException are reported with their own message.
                // Other exception types, including the logon error above, propagate unchanged.
                throw CreateException(ex.Message, ex);
            }
            
            
            // refresh so the amqp account provider will be set
            Backend.Refresh();

            return new ConfigureQueueResponse();
        }

        /// <summary>
        /// Configures the database.
        /// </summary>
        /// <param name="request">The configure database request object.</param>
        /// <returns>The configure database response object.</returns>
        [RestOperation("POST", "/database")]
        [AuthenticationRequirement(AuthenticationRequirement.None)]
        public ConfigureDatabaseResponse ConfigureDatabase(ConfigureDatabaseRequest request)
        {
            // Same anonymous-during-setup gate as ConfigureQueue.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // The connection string is built before branching, so an unknown DatabaseType fails
            // here before anything is created.
            string cs = getConnectionString(request);
            try
            {
                // Create builds and initializes a new database. Otherwise an existing database is
                // opened and its connection string stored.
                if (request.Create)
                {
                    if (request.WindowsCredentials == null)
                    {
                        initializeDatabase(request, cs, null, null);
                    }
                    else
                    {
                        // get the domain and user name of the current process identity
                        SecurityIdentifier userSid = WindowsIdentity.GetCurrent().User;
                        // The service process account is captured before any impersonation. When
                        // Windows credentials are given without UseCurrentIdentity,
                        // initializeDatabase grants this account permission on the new SQL
                        // database, even though the database is created under the other
                        // credentials.
                        NTAccount account = (NTAccount) userSid.Translate(typeof (NTAccount));
                        string accountName = account.Value;
                        string domainName = accountName.Split('\\')[0];
                        string userName = accountName.Split('\\')[1];

                        IntPtr token = IntPtr.Zero;
                        // UseCurrentIdentity short-circuits the logon. The token stays
                        // IntPtr.Zero, no identity is built, and the database is created as the
                        // service account itself.
                        if (request.UseCurrentIdentity || ProcessUtility.LogonUser(
                                                              request.WindowsCredentials.UserName,
                                                              request.WindowsCredentials.Domain,
                                                              request.WindowsCredentials.Password,
                                                              ProcessUtility.LogonTypes.Batch,
                                                              ProcessUtility.LogonProviders.Default,
                                                              out token))
                        {
                            try
                            {
                                // Create our database
                                WindowsIdentity identity = null;
                                // A WindowsIdentity exists only when a logon produced a token.
                                if (token != IntPtr.Zero)
                                    identity = new WindowsIdentity(token);

                                WindowsImpersonationContext context = null;
                                try
                                {
                                    if (identity != null)
                                        context = identity.Impersonate();

                                    // initializeDatabase runs inside the impersonation, so the
                                    // database is created with the logged-on account's rights.
                                    initializeDatabase(request, cs, domainName, userName);
                                }
                                finally
                                {
                                    // The impersonation context is undone before the identity is
                                    // disposed, even when initialization throws.
                                    if (context != null)
                                        context.Dispose();
                                    if (identity != null)
                                        identity.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Inside a REST request, failures become REST exceptions with the
                                // original as the inner exception. Outside one, with
                                // RestOperationContext.Current null, the exception is rethrown as
                                // is, so non-REST callers get ordinary exceptions.
                                if (RestOperationContext.Current != null)
                                    throw CreateException(ex.Message, ex);
                                throw;
                            }
                            finally
                            {
                                // The logon token handle is closed whether initialization
                                // succeeded or failed.
                                if (token != IntPtr.Zero)
                                    ProcessUtility.CloseHandle(token);
                            }
                        }
                        else
                        {
                            // A failed logon is a REST exception inside a request and a
                            // ValidationPulseException outside one.
                            if (RestOperationContext.Current != null)
                                throw CreateException("The username or password specified is invalid.");
                            throw new ValidationPulseException("The username or password specified is invalid.");
                        }
                    }
                }
                else
                {
                    // An existing database: it must open before its connection string is stored.
                    Database.Open(cs);
                    PulseConfiguration.Current.SetConnectionString(cs);
                }
            }

            catch (DatabaseException ex)
            {
                // A DatabaseException from either branch follows the same rule: a REST exception
                // inside a request, rethrown unchanged otherwise.
                if (RestOperationContext.Current != null)
                    throw CreateException(ex.Message, ex);
                throw;
            }

            // Refresh to ensure differences in database are processed
            Backend.Refresh();

            // The request thread is then held for 10,000 ms, ten seconds, before the response is
            // returned.
            System.Threading.Thread.Sleep(10000);

            // set our response information
            return new ConfigureDatabaseResponse();
        }        

        /// <summary>
        /// Creates the database, stores the connection strings and initializes the new database:
        /// site url, root certificate, PulseAdmin, the Pulse Worker system and the authentication keys.
        /// </summary>
        private void initializeDatabase(ConfigureDatabaseRequest request, string cs, string domainName, string userName)
        {
            // The type string is compared exactly, so "sql" and "mongo" are the accepted values.
            // "SQL" falls through to the unknown-type error.
            if (request.DatabaseType == "sql")
            {
                // On the SQL path the database is created from cs first. Permission grants and the
                // DatabaseFactory schema and scheduling steps follow against it.
                Database.Create(cs); 
                // If using SQL then set our permissions accept using the same credentials as the service.
                if (!request.UseCurrentIdentity)
                {
                    // Without Windows credentials, a SQL login given in the
                    // request gets the permissions.
                    if (request.WindowsCredentials != null)
                        Database.EnsurePermission(cs, domainName, userName);
                    else if (request.DatabaseCredentials != null)
                        Database.EnsurePermissionForSqlLogin(cs,
                                                             request.DatabaseCredentials.
                                                                 UserName);
                }

                // getConnectionString is called again here. For SQL it yields the same string as
                // cs, since none of the builder inputs changed.
                DatabaseFactory.Create(getConnectionString(request)); 
                DatabaseFactory.CreateScheduling(getConnectionString(request));
            }
            else if (request.DatabaseType == "mongo")
            {
                // On the Mongo path MongoDatabase creates the database, then the same two
                // DatabaseFactory steps run, with no permission step.
                MongoDatabase.CreateDatabase(getConnectionString(request));
                DatabaseFactory.Create(getConnectionString(request));
                DatabaseFactory.CreateScheduling(getConnectionString(request));
            }
            else
            {
                // Any other type is rejected before connection strings are stored, using the same
                // REST-or-validation exception choice as ConfigureDatabase.
                if (RestOperationContext.Current != null)
                    throw CreateException("Unknown DatabaseType.");
                throw new ValidationPulseException("Unknown DatabaseType.");
            }

            // Update the configuration once we have validated against the SQL database
            PulseConfiguration.Current.SetConnectionString(cs);
            // The queue connection string is cleared, so a new database needs the queue configured
            // again. canEditConfiguration keeps admitting setup callers until that happens.
            PulseConfiguration.Current.SetQueueConnectionString(null);

            // Update our url in the settings, since we are likely changing it.
            Backend.Refresh();
            // Refresh comes first so Settings reads from the new database. SiteUrl is rebuilt from
            // the URL of the current HTTP request, which requires HttpContext.Current.
            Settings settings = Backend.Current.Settings.GetSettings();
            settings.SiteUrl = GetSiteUrl(HttpContext.Current.Request.Url,
                                          HttpContext.Current.Request.ApplicationPath);
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);


            // Generate a certificate for the site.
            Backend.Current.Accounts.GenerateAndSetRootCertificate();

            // Initialize the database
            new DatabaseInitializer().Initialize(Backend.Current.Database);

            // Switch our context to the admin context
            // We know this will work because we just created the database.
            Account account = Backend.Current.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseAdmin);
            // The current PulseContext is replaced with one for the PulseAdmin account and is not
            // restored here. The Pulse Worker system and the authentication keys created next are
            // made in that context.
            PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, true, true, null, null), new FeedContext(null)));
            // Creates the Pulse Worker system with fixed account and system ids from
            // DatabaseConstants, so those ids are known in advance.
            Backend.Current.Accounts.CreateSystem("Pulse Worker", "", true, null, DatabaseConstants.AccountIds.PulseWorker, DatabaseConstants.SystemIds.PulseWorker);

            // create the authentication keys
            ConfigureAuthenticationKeys(new ConfigureAuthenticationKeysRequest() {Generate = true});
        }

        public static string GetSiteUrl(Uri url, string appPath)
        {
            return string.Format("{0}://{1}{2}", url.Scheme, url.Authority, trimServices(appPath.TrimEnd('/')));
        }

        /// <summary>
        /// Removes a trailing /services/public or /services/private from the path and leaves other
        /// paths unchanged.
        /// </summary>
        private static string trimServices(string url)
        {
            var match = servicesRegex.Match(url);
            if (match.Success)
            {
                var tail = match.Groups["tail"];
                // When the whole path is the services segment, as in "/services/private", tail
                // starts at index 0 and the result is the empty string.
                if (tail.Index == 0)
                    // the services path is the entire string, so there is no more application
                    return string.Empty;
                
                // trim the services off
                return url.Substring(0, tail.Index);
            }
            return url;
        }

        /// <summary>
        /// Node activation is not supported; always responds with not found.
        /// </summary>
        /// <param name="request">The set node activation status request object.</param>
        /// <returns>The set node activation status response object.</returns>
        [RestOperation("POST", "/activate")]
        public ActivateResponse Activate(ActivateRequest request)
        {
            Abort.NotFound(); return null;
        }

        #endregion

        #region UpdateSettings

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="request">The update settings request object.</param>
        /// <returns>The update settings response object.</returns>
        [RestOperation("POST", "/general")]
        public UpdateSettingsResponse UpdateSettings(UpdateSettingsRequest request)
        {
            // The update runs in three stages. First the request is validated as a whole, then
            // supplied fields are copied onto the stored Settings and saved, then the account sync
            // task is set. A validation error or a bad value found while copying aborts before
            // Update, so nothing is saved. An invalid AccountSyncPeriod is only rejected after the
            // save.
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            // validate
            if (!string.IsNullOrWhiteSpace(request.SmtpHost))
            {
                // A non-blank SMTP host requires a port and a notification email configuration in
                // the same request. The port's sign is checked later, while fields are copied.
                if (!request.SmtpPort.HasValue)
                    throw CreateException("SMTP Port is required when an SMTP Host is specified.");
                if (request.NotificationEmailConfig == null)
                    throw CreateException("Notification Email Config is required when an SMTP Host is specified.");
            }

            // Exactly one incoming mail source must be sent. Any pair of EWS, POP3 and SFS is
            // rejected, and so is a request with none of them.
            if (request.EwsSettings != null)
            {
                if (request.Pop3Settings != null)
                    throw CreateException("Cannot specify both EwsSettings and Pop3Settings.");
                if (request.SfsSettings != null)
                    throw CreateException("Cannot specify both EwsSettings and SfsSettings.");
            }
            if (request.Pop3Settings != null && request.SfsSettings != null)
                throw CreateException("Cannot specify both SfsSettings and Pop3Settings.");
            if (request.EwsSettings == null && request.Pop3Settings == null && request.SfsSettings == null)
            {
                throw CreateException("Must specify either EwsSettings, Pop3Settings, or SfsSettings.");
            }

            // EWS connection fields are required only when the polling frequency is above zero. A
            // frequency of 0, or none, lets them be empty.
            if (request.EwsSettings != null && request.EwsSettings.EwsTaskFrequency.HasValue &&
                request.EwsSettings.EwsTaskFrequency.Value > 0)
            {
                if (string.IsNullOrEmpty(request.EwsSettings.EwsUrl))
                    throw CreateException("Must specify a url for Exchange Web Services.");
                if (string.IsNullOrEmpty(request.EwsSettings.EwsDomain))
                    throw CreateException("Must specify a domain for Exchange Web Services.");
                if (string.IsNullOrEmpty(request.EwsSettings.EwsUsername))
                    throw CreateException("Must specify a username for Exchange Web Services.");
                if (string.IsNullOrEmpty(request.EwsSettings.EwsPassword))
                    throw CreateException("Must specify a password for Exchange Web Services.");
            }

            // Same rule for POP3: host, password and user name are required only for a positive
            // frequency, and the host must also be non-whitespace.
            if (request.Pop3Settings != null && request.Pop3Settings.Pop3TaskFrequency.HasValue &&
                  request.Pop3Settings.Pop3TaskFrequency.Value > 0)
            {
                if (string.IsNullOrWhiteSpace(request.Pop3Settings.Pop3Host))
                    throw CreateException("Must specify a host for Pop3.");
                if (string.IsNullOrEmpty(request.Pop3Settings.Pop3Password))
                    throw CreateException("Must specify a password for Pop3.");
                if (string.IsNullOrEmpty(request.Pop3Settings.Pop3Username))
                    throw CreateException("Must specify a username for Pop3.");
            }

            // SFS needs a folder only when its frequency is positive.
            if (request.SfsSettings != null && request.SfsSettings.SfsTaskFrequency.HasValue && request.SfsSettings.SfsTaskFrequency.Value > 0 &&
                    string.IsNullOrEmpty(request.SfsSettings.SfsFolder))
                throw CreateException("Must specify a folder for Sfs.");

            // A request that sets SmtpUseCloudSettings is refused outright.
            if (request.SmtpUseCloudSettings.HasValue)
                throw CreateException("Cannot set SmtpUseCloudSettings.");

            // get the settings out of the database
            Settings settings = Backend.Current.Settings.GetSettings();

            // update the parameters that were specified
            if (request.SsoUrl != null)
                settings.SsoUrl = request.SsoUrl;
            // Fields below are applied only when the request supplies them, so omitted fields keep
            // their stored values. An empty string still counts as supplied and overwrites the
            // stored value.
            if (request.SiteUrl != null)
                settings.SiteUrl = request.SiteUrl;
            if (request.EnableClientAccess.HasValue)
                settings.EnableClientAccess = request.EnableClientAccess.Value;
            if (request.SmtpHost != null)
                settings.SmtpHost = request.SmtpHost;
            if (request.LyncApplicationName != null)
                settings.LyncApplicationName = request.LyncApplicationName;
            if (request.SmtpPort.HasValue)
            {
                // The port must be positive, so 0 and -25 both fail. The check runs mid-copy,
                // after earlier fields changed in memory, but nothing is saved.
                if (request.SmtpPort.Value <= 0)
                    throw CreateException("SMTP Port must be greater than zero.");
                settings.SmtpPort = request.SmtpPort.Value;
            }
			if (request.SmtpEnableSsl.HasValue)
                settings.SmtpEnableSsl = request.SmtpEnableSsl.Value;
            if (request.SmtpUsername != null)
                settings.SmtpUsername = request.SmtpUsername;
            if (request.SmtpPassword != null)
                settings.SmtpPassword = request.SmtpPassword;
            if (request.wordFilter != null)
                settings.WordFilter = request.wordFilter;
            // Video encoding fields move together. When EnableVideoEncoding is sent, the GPU flag,
            // engine and options are read too. Enum.Parse is case-sensitive here and throws on an
            // unknown engine name.
            if (request.EnableVideoEncoding.HasValue)
            {
                settings.EnableVideoEncoding = request.EnableVideoEncoding.Value;
                settings.EnableGpuEncoding = request.EnableGpuEncoding.Value;
                settings.TranscodingEngine =
                    (TranscodingEngine) Enum.Parse(typeof (TranscodingEngine), request.VideoEncodingEngine);
                // Options are joined with commas, so "a", "b", "c" becomes "a,b,c". An empty list
                // stores an empty string.
                string encodingOptions = "";
                foreach (string encodingOption in request.EncodingOptions)
                {
                    if (encodingOptions != "")
                        encodingOptions += ",";
                    encodingOptions += encodingOption;
                }
                settings.EncodingOptions = encodingOptions;
            }

            if (request.DefaultLanguage != null)
                settings.DefaultLanguage = request.DefaultLanguage;

            // Validation allows exactly one mail source, so IncomingMailType is set once.
            // IncomingMailHost holds the POP3 host, the EWS URL or the SFS folder, depending on
            // that type.
            if (request.Pop3Settings != null)
            {
                settings.IncomingMailType = IncomingMailType.Pop3;
                if (request.Pop3Settings.Pop3Host != null)
                    settings.IncomingMailHost = request.Pop3Settings.Pop3Host;
                if (request.Pop3Settings.Pop3Username != null)
                    settings.IncomingMailUsername = request.Pop3Settings.Pop3Username;
                if (request.Pop3Settings.Pop3Password != null)
                    settings.IncomingMailPassword = request.Pop3Settings.Pop3Password;
                if (request.Pop3Settings.Pop3TaskFrequency.HasValue)
                {
                    // Mail frequencies are in minutes, so 15 becomes a 15-minute TimeSpan.
                    // Negative values are rejected, and 0 is stored as a zero interval.
                    if (request.Pop3Settings.Pop3TaskFrequency.Value < 0)
                        throw CreateException("Pop3TaskFrequency cannot be less than zero.");
                    settings.IncomingMailTaskFrequency =
                        TimeSpan.FromMinutes(request.Pop3Settings.Pop3TaskFrequency.Value);
                }

                if (request.Pop3Settings.Pop3EnableSsl.HasValue)
                    settings.Pop3EnableSsl = request.Pop3Settings.Pop3EnableSsl.Value;
            }

            if (request.EwsSettings != null)
            {
                // EWS shares the IncomingMail host, user name, password and frequency fields with
                // POP3, and keeps its domain in a field of its own.
                settings.IncomingMailType = IncomingMailType.Ews;
                if (request.EwsSettings.EwsUrl != null)
                    settings.IncomingMailHost = request.EwsSettings.EwsUrl;
                if (request.EwsSettings.EwsDomain != null)
                    settings.EwsDomain = request.EwsSettings.EwsDomain;
                if (request.EwsSettings.EwsUsername != null)
                    settings.IncomingMailUsername = request.EwsSettings.EwsUsername;
                if (request.EwsSettings.EwsPassword != null)
                    settings.IncomingMailPassword = request.EwsSettings.EwsPassword;
                if (request.EwsSettings.EwsTaskFrequency.HasValue)
                {
                    if (request.EwsSettings.EwsTaskFrequency.Value < 0)
                        throw CreateException("EwsTaskFrequency cannot be less than zero.");
                    settings.IncomingMailTaskFrequency =
                        TimeSpan.FromMinutes(request.EwsSettings.EwsTaskFrequency.Value);
                }
            }

            if (request.SfsSettings != null)
            {
                settings.IncomingMailType = IncomingMailType.Sfs;
                if (request.SfsSettings.SfsFolder != null)
                    settings.IncomingMailHost = request.SfsSettings.SfsFolder;                
                if (request.SfsSettings.SfsTaskFrequency.HasValue)
                {
                    // Same minute-based frequency rule as POP3 and EWS.
                    if (request.SfsSettings.SfsTaskFrequency.Value < 0)
                        throw CreateException("SfsTaskFrequency cannot be less than zero.");
                    settings.IncomingMailTaskFrequency =
                        TimeSpan.FromMinutes(request.SfsSettings.SfsTaskFrequency.Value);
                }
            }

            if(request.NotificationEmailConfig != null)
                settings.NotificationEmailConfig = request.NotificationEmailConfig.Convert();

            // Archive settings are in seconds, unlike the mail frequencies, so 3600 becomes one
            // hour. Negative values are rejected.
            if (request.MessageArchiveTaskFrequencyInSeconds.HasValue)
            {
                if (request.MessageArchiveTaskFrequencyInSeconds.Value < 0)
                    throw CreateException("MessageArchiveTaskFrequencyInSeconds cannot be less than zero.");
                settings.MessageArchiveTaskFrequency = TimeSpan.FromSeconds(request.MessageArchiveTaskFrequencyInSeconds.Value);
            }

            if (request.MessageArchiveTaskMaxAgeInSeconds.HasValue)
            {
                if (request.MessageArchiveTaskMaxAgeInSeconds.Value < 0)
                    throw CreateException("MessageArchiveTaskMaxAgeInSeconds cannot be less than zero.");
                settings.MessageArchiveTaskMaxAge = TimeSpan.FromSeconds(request.MessageArchiveTaskMaxAgeInSeconds.Value);
            }
			
            if (request.SmtpUseCloudSettings.HasValue)
                settings.SmtpUseCloudSettings = request.SmtpUseCloudSettings.Value;
			
			if (request.ForceSsl.HasValue)
			    settings.ForceSsl = request.ForceSsl.Value;

            // Ranges are normalized by getIPRanges, and the message naming the bad entry is
            // appended to a fixed prefix. A blank string yields an empty array, which clears the
            // stored ranges.
            if (request.WindowsAutoLoginIPRanges != null)
            {
                try
                {
                    settings.WindowsAutoLoginIPRanges = getIPRanges(request.WindowsAutoLoginIPRanges);
                }
                catch (FormatException ex)
                {
                    throw CreateException("Windows Auto Login IP Ranges must contain valid IP ranges. " + ex.Message);
                }
            }

            if (request.UserProfileUrl != null)
                settings.UserProfileUrl = request.UserProfileUrl;

            if (request.HostSiteUrl != null)
                settings.HostSiteUrl = request.HostSiteUrl;

            // LogRetentionDays is applied on every call, not only when supplied, and values below
            // 1 are rejected.
            if (request.LogRetentionDays < 1)
                throw CreateException("Log retention days must be greater than or equal to one.");
            settings.LogRetentionDays = request.LogRetentionDays;

            // update settings
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            // set the account sync info
            if (request.AccountSyncPeriod.HasValue)
            {
                // The sync period is in minutes and must lie between 0 and 525,600, which is 365
                // days of 1,440 minutes. These checks run after settings were saved, so an
                // out-of-range period fails the request with the other settings already stored.
                if (request.AccountSyncPeriod.GetValueOrDefault() < 0 &&
                    request.AccountSyncPeriod.HasValue)
                    throw CreateException("Account Sync Period must be greater than or equal to 0.");
                if (request.AccountSyncPeriod.GetValueOrDefault() > 525600 &&
                    request.AccountSyncPeriod.HasValue)
                    throw CreateException("Account Sync Period must be less than or equal to 525,600 minutes.");

                // A non-zero period sets the task period and enables the task, so 60 gives an
                // hourly sync. A period of 0 disables the task and leaves the stored period
                // unchanged.
                if (request.AccountSyncPeriod.GetValueOrDefault() != 0 || !request.AccountSyncPeriod.HasValue)
                {
                    Backend.Current.Accounts.SyncTaskPeriod = TimeSpan.FromMinutes(request.AccountSyncPeriod.Value);
                    Backend.Current.Accounts.EnableSyncTask(true); 
                }
                else
                {
                    Backend.Current.Accounts.EnableSyncTask(false);
                }
            }

            // return the response
            return new UpdateSettingsResponse();
        }

        /// <summary>
        /// Creates or updates a CDN configuration. A null Id marks a new one, which gets a fresh
        /// GUID string before CreateCdn; any other Id goes to UpdateCdn. A name equal to the empty
        /// string is rejected first.
        /// </summary>
        [RestOperation("POST", "/cdn")]
        public UpdateCdnResponse UpdateCdn(UpdateCdnRequest request)
        {
            CdnConfig cdnSettings = request.CdnConfig.Convert();
            if (cdnSettings.Name == "")
                throw CreateException("CDN name is empty.");
            if (cdnSettings.Id == null)
            {
                cdnSettings.Id = Guid.NewGuid().ToString();
                Backend.Current.Settings.CreateCdn(cdnSettings);
            }
            else
            {
                Backend.Current.Settings.UpdateCdn(cdnSettings);
            }
            return new UpdateCdnResponse();
        }

        /// <summary>
        /// Assigns the document and video storage roles among the CDN configurations. A
        /// configuration gets ForDocument when it is enabled and its Id matches DocumentCdnId
        /// ignoring case, and every other configuration has ForDocument cleared. Video works the
        /// same way with VideoCdnId. A null, unknown or disabled id clears that role everywhere.
        /// </summary>
        [RestOperation("POST", "/cdn-setfiletype")]
        public SetCdnFileTypeResponse UpdateCdnFileType(UpdateCdnFileTypeRequest request)
        {
            foreach (var cdnConfig in Backend.Current.Settings.GetCdnConfigs())
            {
                //document storage
                if (!cdnConfig.Disabled && 
                     request.DocumentCdnId != null && 
                     cdnConfig.Id.ToLower() == request.DocumentCdnId.ToLower())
                {
                    // A configuration is saved only when a flag actually changes, so unchanged
                    // ones are not rewritten. One whose two flags both change is saved twice in
                    // the same pass.
                    if (!cdnConfig.ForDocument)
                    {
                        cdnConfig.ForDocument = true;
                        Backend.Current.Settings.UpdateCdn(cdnConfig);
                    }
                }
                else if (cdnConfig.ForDocument)
                {
                    cdnConfig.ForDocument = false;
                    Backend.Current.Settings.UpdateCdn(cdnConfig);
                }

                //Video storage
                if (!cdnConfig.Disabled &&
                    request.VideoCdnId != null &&
                    cdnConfig.Id.ToLower() == request.VideoCdnId.ToLower())
                {
                    if (!cdnConfig.ForVideo)
                    {
                        cdnConfig.ForVideo = true;
                        Backend.Current.Settings.UpdateCdn(cdnConfig);
                    }
                }
                else if (cdnConfig.ForVideo)
                {
                    cdnConfig.ForVideo = false;
                    Backend.Current.Settings.UpdateCdn(cdnConfig);
                }
            }

            return new SetCdnFileTypeResponse();
        }

        /// <summary>
        /// Each stored configuration is converted back to its transport form, disabled ones
        /// included.
        /// </summary>
        [RestOperation("GET", "/cdn")]
        public GetCdnSettingsResponse GetCdnSettings()
        {
            var configs = new List<CdnConfigSettings>();
            foreach (var cdnConfig in Backend.Current.Settings.GetCdnConfigs())
            {
                configs.Add(CdnConfigSettings.ConvertBack(cdnConfig));
            }
            return new GetCdnSettingsResponse() {CdnConfigsettings = configs.ToArray()};
        }

        /// <summary>
        /// The id must parse as a GUID, so a malformed id throws FormatException before DeleteCdn
        /// is called.
        /// </summary>
        [RestOperation("DELETE", "/cdn/{id}")]
        public DeleteCdnResponse DeleteCdn()
        {
            var id = new Guid(RestContext.Parameters["id"]);
            Backend.Current.Settings.DeleteCdn(id);
            return new DeleteCdnResponse();
        }

        #endregion

        private string[] getIPRanges(string delimitedRanges, char delimiter = ',')
        {
            if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

            var ranges = new List<string>();
            if (!string.IsNullOrWhiteSpace(delimitedRanges))
            {
                foreach (string range in delimitedRanges.Split(delimiter))
                {
                    // split the values
                    if (range.IndexOf('-') != -1)
                    {
                        var values = range.Trim().Split('-');

                        // each value must be valid
                        if (values.Length == 2)
                        {
                            string from = values[0].Trim();
                            string to = values[1].Trim();

                            IPAddress fromIP, toIP;
                            if (IPAddress.TryParse(from, out fromIP) && IPAddress.TryParse(to, out toIP))
                            {
                                // The trimmed text is stored rather than the parsed IPAddress
                                // values, so each address keeps the caller's spelling.
                                ranges.Add(string.Format("{0}-{1}", from, to));
                                continue;
                            }
                        }
                    }

                    throw new FormatException(string.Format("IP range '{0}' is not valid.", range));
                }
            }

            return ranges.ToArray();
        }

        /// <summary>
        /// Builds the database connection string from the request for "sql" or "mongo". Other types
        /// throw, as a REST exception inside a request or a ValidationPulseException outside one.
        /// </summary>
        private string getConnectionString(ConfigureDatabaseRequest configuration)
        {
            if (configuration.DatabaseType == "sql")
            {
                if (!canEditConfiguration()) { Abort.Forbidden(); return null; }

                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = configuration.ServerName;
                builder.InitialCatalog = configuration.DatabaseName;

                // Integrated security is used when the current identity is requested, or when
                // Windows credentials come without database credentials. Otherwise a SQL login is
                // written if database credentials are present. With none of these, neither is set.
                if (configuration.UseCurrentIdentity || (configuration.WindowsCredentials != null && configuration.DatabaseCredentials == null))
                {
                    builder.IntegratedSecurity = true;
                }
                else if (configuration.DatabaseCredentials != null)
                {
                    builder.UserID = configuration.DatabaseCredentials.UserName;
                    builder.Password = configuration.DatabaseCredentials.Password;
                }

                return builder.ToString();
            }
            else if (configuration.DatabaseType == "mongo")
            {
                var builder = new MongoUrlBuilder();

                // "(local)" is rewritten to "localhost" on the request object itself, so later
                // calls with the same request see the rewritten name.
                if (configuration.ServerName == "(local)")
                {
                    configuration.ServerName = "localhost";
                }

                builder.Server = new MongoServerAddress(configuration.ServerName);
                builder.DatabaseName = configuration.DatabaseName;

                // Mongo credentials are added only when both the user name and the password are
                // non-blank. A user name alone is ignored.
                if (configuration.DatabaseCredentials != null && !string.IsNullOrWhiteSpace(configuration.DatabaseCredentials.UserName) && !string.IsNullOrWhiteSpace(configuration.DatabaseCredentials.Password))
                {
                    builder.DefaultCredentials = new MongoCredentials(configuration.DatabaseCredentials.UserName, configuration.DatabaseCredentials.Password);
                }

                return builder.ToString();
            }

            if (RestOperationContext.Current != null)
                throw CreateException("Unknown DatabaseType.");
            throw new ValidationPulseException("Unknown DatabaseType.");
        }

        /// <summary>
        /// "none" is refused because a queue is required, "rabbitmq" builds a RabbitMQ URL, and any
        /// other type throws.
        /// </summary>
        private string getQueueConnectionString(ConfigureQueueRequest configuration)
        {
            if (configuration.Type == "none")
            {
                throw CreateException("A queue is required.");
            }
            if (configuration.Type == "rabbitmq")
            {
                var url = new RabbitMQUrlBuilder();

                if (configuration.Server == "(local)")
                {
                    configuration.Server = "localhost";
                }

                url.Host = configuration.Server;

                if (configuration.Mirrored)
                {
                    url.XHaPolicy = XHaPolicy.All;
                }

                // User name and password are set only when non-blank. Otherwise the builder keeps
                // its own values for them.
                if (!string.IsNullOrWhiteSpace(configuration.UserName))
                {
                    url.Username = configuration.UserName;
                }

                if (!string.IsNullOrWhiteSpace(configuration.Password))
                {
                    url.Password = configuration.Password;
                }

                return url.ToString();
            }

            throw CreateException("Unknown QueueDetails.Type.");
        }

        /// <summary>
        /// Returns true while either connection string is null, which lets unauthenticated setup
        /// proceed. Once both are set, only an administrator's security context passes. Because of
        /// the short-circuit order, PulseContext.Current is not consulted during setup.
        /// </summary>
        private bool canEditConfiguration()
        {
            return PulseConfiguration.Current.ConnectionString == null ||
                   PulseConfiguration.Current.QueueConnectionString == null ||
                   PulseContext.Current.SecurityContext.IsAdministrator;
        }
    }
}
