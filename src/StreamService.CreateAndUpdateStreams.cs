/*
 * REST endpoints that create and update pages, tags, systems and child entities, manage system
 * certificates, and save a caller's notification and language settings. Each public operation
 * reads route parameters from the rest context and resolves the stream through getEntity or
 * resolveEntityId. Access is checked through Backend.Feeds.CanAccess or the security context.
 * Multi-step writes run inside one Nordetra.Data.Retry.SnapshotTransaction, and creations answer
 * with a Location header built by createUrl. The private helpers near the top shape activity text
 * for clients by the version they send in the Accept-Pulse-Version header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.Linq;
using System.Data;
using Pulse.Data;


namespace Pulse.Services
{
	public partial class StreamService : RestService
	{
		/// <summary>
		/// Appends the mentions and replacements found in text to the caller's lists, then applies
		/// the whole combined list, so entries the caller passed in are applied too.
		/// </summary>
		private void addReplacements( List<Replacement> replacements, List<Mention> mentions, ref string text )
		{
			mentions.AddRange( getMentions( text ) );
			replacements.AddRange( getReplacements( text ) );

			applyReplacements( replacements, mentions, ref text );
		}

		/// <summary>
		/// Runs only for clients below major version 2. For those, each "user" replacement is
		/// turned into a mention unless one with the same Text already exists, and every other
		/// replacement is substituted inline into text. Version 2 and later clients get text and
		/// mentions unchanged.
		/// </summary>
		private void applyReplacements( List<Replacement> replacements, List<Mention> mentions, ref string text )
		{
			// The null check guards the Replace calls; with null text the lists are left untouched
			// as well.
			if( getAcceptVersion().Major < 2 && text != null )
			{
				foreach( Replacement replacement in replacements )
				{
					// Matched ignoring case, so "User" and "USER" also become mentions rather than
					// being replaced inline.
					if( replacement.Type.Equals( "user", StringComparison.InvariantCultureIgnoreCase ) )
					{
						if( !mentions.Any( x => x.Text == replacement.Text ) )
							mentions.Add( new Mention { Text = replacement.Text, Name = replacement.Name, Url = replacement.Url } );
					}
					else
						text = text.Replace( replacement.Text, replacement.Name );
				}
			}
		}

		private Version getAcceptVersion()
		{
			Version v;
			if( !Version.TryParse( Request.Headers[ "Accept-Pulse-Version" ], out v ) )
				v = new Version( "1.0.0.0" );
			return v;
		}

		/// <summary>
		/// Maps a data-layer activity to the service's ActivitySummary, using the activity's target
		/// feed as the source page. Text, like count, comment count and tags are filled only for
		/// top-level activities, and the answer count only for questions. Other activities return
		/// those values as null and an empty tag array.
		/// </summary>
		private ActivitySummary getActivitySummary( Pulse.ActivitySummary activity )
		{
			Author sourcePage = null;
			string sourcePageUrl = null;

			sourcePageUrl = createUrl( string.Format( "/{0}/activities", activity.To.FeedId ) );
			sourcePage = new Author( activity.To.FeedId.ToString(), "page", createUrl( string.Format( "/{0}", activity.To.FeedId ) ), activity.To.FeedName, createUrl( string.Format( "/{0}/avatar", activity.To.FeedId ) ), null );

			string activityType = activity.ActivityType;

			// The id is the target feed's activities URL with a slash and the activity id
			// appended, so it is unique per activity within that feed.
			string id = string.Format( "{0}/{1}", sourcePageUrl, activity.Id );

			string text = null;
			int? totalLikes = null;
			int? totalComments = null;
			int? totalAnswers = null;

			List<List> tagList = new List<List>();

			if( activity is TopLevelActivitySummary )
			{
				var topLevel = ( TopLevelActivitySummary )activity;
				totalLikes = topLevel.TotalLikes;
				totalComments = topLevel.TotalComments;
				text = activity.Text;

				// Each list the activity is tagged with becomes a tag entry that links to that
				// list's feed.
				foreach( var list in topLevel.Lists )
					tagList.Add( new List { Name = list.Name, Url = createUrl( "/" + list.FeedId ) } );

				if( activity is QuestionActivitySummary )
					totalAnswers = ( ( QuestionActivitySummary )activity ).TotalAnswers;
			}

			// Feed info is attached after construction, reusing the page name and the activities
			// URL as the feed link.
			sourcePage.Feed = new FeedInfo( sourcePage.Name, sourcePageUrl );

			return new ActivitySummary( sourcePage, id, activityType, text, totalLikes, totalComments, getAuthor( activity.PostedBy ), activity.PostedUtc, null, tagList.ToArray(), totalAnswers, null, null );
		}

		/// <summary>
		/// Invites one user, and only for administrators. The profile is packed into a single-row
		/// DataTable so it can go through the bulk import path used for user imports.
		/// </summary>
		[RestOperation( "POST", "/invites" )]
		public CreateInviteResponse CreateInvite( CreateInviteRequest request )
		{
			if( !PulseContext.Current.SecurityContext.IsAdministrator )
			{
				Abort.Forbidden();
				return null;
			}

			// Each column is named after the profile field stored in it.
			var dataTable = new DataTable();
			dataTable.Columns.Add( "EmailAddress" );
			dataTable.Columns.Add( "FirstName" );
			dataTable.Columns.Add( "LastName" );
			dataTable.Columns.Add( "Location" );
			dataTable.Columns.Add( "Cell" );
			dataTable.Columns.Add( "Phone" );
			dataTable.Columns.Add( "Title" );
			dataTable.Columns.Add( "Department" );
			dataTable.Columns.Add( "Groups" );

			var dataRow = dataTable.NewRow();
			dataRow[ "EmailAddress" ] = request.Profile.EmailAddress;
			dataRow[ "FirstName" ] = request.Profile.FirstName;
			dataRow[ "LastName" ] = request.Profile.LastName;
			dataRow[ "Location" ] = request.Profile.Location;
			dataRow[ "Cell" ] = request.Profile.Cell;
			dataRow[ "Phone" ] = request.Profile.Phone;
			dataRow[ "Title" ] = request.Profile.Title;
			dataRow[ "Department" ] = request.Profile.Department;
			dataRow[ "Groups" ] = request.Profile.Groups;
			dataTable.Rows.Add( dataRow );

			// The custom message from the request is passed through to the import together with
			// the true flag.
			Backend.Accounts.ImportUsers( dataTable, true, request.CustomMessage );

			return new CreateInviteResponse();
		}
	
		/// <summary>
		/// Creates a top-level entity of the type named by request.Type. The type code is resolved
		/// first, so an unknown code fails with 400 before anything is created.
		/// </summary>
		[RestOperation( "POST", "/entities" )]
		public CreateEntityResponse CreateEntity( CreateEntityRequest request )
		{
			EntityType entityType = Backend.Feeds.GetEntityTypeByCode( request.Type );
			if( entityType == null )
				throw CreateException( "Unknown entity type code", HttpStatusCode.BadRequest, null );

			IFeed entity = Backend.Feeds.CreateEntity( Guid.NewGuid(), request.Name, request.Url, request.ExternalKey, entityType, null );
			// The Location header points at the new entity's feed.
			Response.SetLocation( createUrl( "/" + entity.FeedId ) );

			return new CreateEntityResponse();
		}

		/// <summary>
		/// Creates an entity under an existing stream. The caller needs Post access on the parent;
		/// read-level lookup alone is not enough.
		/// </summary>
		[RestOperation( "POST", "/{stream-id}/entities" )]
		public CreateEntityResponse CreateChildEntity( CreateEntityRequest request )
		{
			EntityType entityType = Backend.Feeds.GetEntityTypeByCode( request.Type );
			if( entityType == null )
				throw CreateException( "Unknown entity type code", HttpStatusCode.BadRequest, null );

			IFeed parent = getEntity( RestOperationContext.Current.Parameters[ "stream-id" ], AccessLevel.ReadPostLikeAndSubscribe );

			if( parent == null )
				Abort.NotFound();

			if( !Backend.Feeds.CanAccess( AccessLevel.Post, parent ) )
				throw new ForbiddenPulseException();

			IFeed entity = Backend.Feeds.CreateEntity( Guid.NewGuid(), request.Name, request.Url, request.ExternalKey, entityType, parent );
			// The Location is built from the stream-id exactly as given in the route, not from the
			// resolved parent id.
			Response.SetLocation( createUrl( "/" + RestOperationContext.Current.Parameters[ "stream-id" ] + "/entities/" + entity.FeedId ) );

			return new CreateEntityResponse();
		}

		/// <summary>
		/// Returns one child entity. It is found only if its ParentFeedId equals the parent's feed
		/// id, so an entity cannot be read through another stream's path. The caller also needs
		/// Subscribe access on the child itself.
		/// </summary>
		[RestOperation( "GET", "/{stream-id}/entities/{entity-id}" )]
		public GetEntityResponse GetChildEntity()
		{
			IFeed parent = getEntity( RestOperationContext.Current.Parameters[ "stream-id" ], AccessLevel.ReadPostLikeAndSubscribe );

			if( parent == null )
				Abort.NotFound();

			IFeed entity = getEntity( RestContext.Parameters[ "entity-id" ], AccessLevel.ReadPostLikeAndSubscribe );
			if( ( ( Feed )entity ).ParentFeedId != parent.FeedId )
				Abort.NotFound();
			if( !Backend.Feeds.CanAccess( AccessLevel.Subscribe, entity ) )
				throw new ForbiddenPulseException();

			return new GetEntityResponse
			{
				Name = entity.Name,
				Url = entity.Url,
				ExternalKey = entity.ExternalKey,
				Type = Backend.Feeds.GetEntityType( entity.EntityTypeId ).Code,
				Id = entity.FeedId.ToString()
			};
		}

		/// <summary>
		/// Deleting a child needs Post access on the parent, the same level required to create one.
		/// The parent check here keeps a child from being deleted through a path that names some
		/// other stream.
		/// </summary>
		[RestOperation( "DELETE", "/{stream-id}/entities/{entity-id}" )]
		public DeleteEntityResponse DeleteChildEntity()
		{
			IFeed parent = getEntity( RestOperationContext.Current.Parameters[ "stream-id" ], AccessLevel.ReadPostLikeAndSubscribe );
			if( !Backend.Feeds.CanAccess( AccessLevel.Post, parent ) )
				throw new ForbiddenPulseException();

			IFeed child = getEntity( RestContext.Parameters[ "entity-id" ], AccessLevel.ReadPostLikeAndSubscribe );
			if( ( ( Feed )child ).ParentFeedId != parent.FeedId )
				Abort.NotFound();
			Backend.Feeds.DeleteEntity( child );

			return new DeleteEntityResponse();
		}

		/// <summary>
		/// Creates a page in one of two ways. With a Url it is a page bound to an external
		/// resource, allowed only for system accounts. Without one it is an ordinary page whose
		/// access defaults when none is sent. Either way the answer is 201 with a Location pointing
		/// at the page's feed.
		/// </summary>
		[RestOperation( "POST", "/pages" )]
		public CreatePageResponse CreatePage( CreatePageRequest request )
		{
			Page result = null;

			// Check for reserved words
			
			if( !string.IsNullOrWhiteSpace( request.EmailAddress ) )
			{
				// The group email address is only the part before '@', so the request must not
				// contain '@'. A '+' is refused as well.
				if( request.EmailAddress.Contains( "@" ) )
					throw CreateException( "Invalid character '@' in group email address." );
				
				if( request.EmailAddress.Contains( "+" ) )
					throw CreateException( "Invalid character '+' in group email address." );

				// Both reserved notification prefixes are compared ignoring case. With a prefix of
				// "notify", for example, "Notify" is refused too.
				if( string.Compare( request.EmailAddress, NotificationEmailConfig.MyPrefix, StringComparison.InvariantCultureIgnoreCase ) == 0 )
					throw CreateException( string.Format( "'{0}' is reserved for notifications sent by Pulse. Please choose another name.", NotificationEmailConfig.MyPrefix ) );

				if( string.Compare( request.EmailAddress, NotificationEmailConfig.NotificationPrefix, StringComparison.InvariantCultureIgnoreCase ) == 0 )
					throw CreateException( string.Format( "'{0}' is reserved for notifications sent by Pulse. Please choose another name.", NotificationEmailConfig.NotificationPrefix ) );
			}

			// if a url is defined, then this page represents an external entity (e.g. uri to a salesforce object)

			if( !string.IsNullOrWhiteSpace( request.Url ) )
			{
				// Any caller that is not a SystemAccount is denied, and no page is created for the
				// URL.
				if( PulseContext.Current.SecurityContext.Account is SystemAccount )
				{
					// The page is attached to the calling system's feed filter, and its entity
					// type is resolved from request.Type.
					result = Backend.Feeds.CreatePageForUrl( Backend.Feeds.GetFeedFilterByStream( PulseContext.Current.SecurityContext.Account, AccessLevel.ReadPostLikeAndSubscribe ).FeedId, request.Url, request.Name, request.Description, request.ExternalKey, Backend.Feeds.GetEntityTypeByCode( request.Type ), true );
				}
				else
				{
					Abort.AccessDenied();
					return null;
				}
			}
			else
			{
				Nordetra.Data.Retry.SnapshotTransaction( () =>
				{
					ExternalAccessLevel ext = ExternalAccessLevel.None;
					// Parsing ignores case. A null value keeps None, and any other string that
					// does not parse aborts the transaction with an error.
					if( request.ExternalAccessLevel != null && !Enum.TryParse( request.ExternalAccessLevel, true, out ext ) )
						throw CreateException( "Invalid external access level" );

					Access access = null;
					// Security counts as absent when it is null or when both access lists are null
					// or empty.
					if( request.Security == null || ( ( request.Security.AccountAccess ?? new PrincipalAccessInfo[0] ).Count() == 0 && ( request.Security.GroupAccess ?? new PrincipalAccessInfo[0] ).Count() == 0 ) )
					{
						// If there are no access settings, then the default is everyone will be able to read and comment, only me will be able to manage

						Dictionary<object, PrincipalAccess> accessDictionary = new Dictionary<object, PrincipalAccess>();

						// By default the Employees group gets Post access and the caller gets
						// Author. Each principal is added once, and the dictionary keys are
						// distinct objects.
						var employees = Backend.Accounts.GetGroup( DatabaseConstants.GroupIds.Employees );
						accessDictionary.Add( employees, new PrincipalAccess( employees, AccessLevel.Post ) );
						accessDictionary.Add( PulseContext.Current.SecurityContext.Account, new PrincipalAccess( PulseContext.Current.SecurityContext.Account, AccessLevel.Author ) );
						access = new Access( accessDictionary.Select( x => new PrincipalAccess( x.Value.Principal, x.Value.Level ) ) );
					}
					else
					{
						// use security info passed in

						access = getAccess( request.Security );
					}

					// IsBrowsable defaults to true when the request omits it.
					result = Backend.Feeds.CreatePage( request.Name, request.Description, request.EmailAddress, request.IsBrowsable ?? true, request.Url, false, ext, request.ExternalKey, null, null, null, true, access );
				} );
			}

			// The created page is re-read as a feed to get the id used in the Location header.
			IFeed page = Backend.Feeds.GetFeedByStream( result, AccessLevel.ReadPostLikeAndSubscribe );

			Response.SetLocation( createUrl( "/" + page.FeedId ) );
			Response.StatusCode = HttpStatusCode.Created;
			return new CreatePageResponse();
		}
		
		/// <summary>
		/// The page-id may be either a feed id or a page id. The feed lookup is tried first, then
		/// the direct page lookup, and anything that resolves to neither gives 404.
		/// </summary>
		[RestOperation( "POST", "/pages/{page-id}" )]
		public UpdateStreamResponse UpdatePage( UpdatePageRequest request )
		{
			Guid page;
			if( resolveEntityId( RestContext.Parameters[ "page-id" ], out page ) )
			{
				Page p = Backend.Feeds.GetStreamByFeed( page ) as Page ?? Backend.Feeds.GetPage( page );
				if( p != null )
					return updatePage( p, request );
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Copies the request onto page, validates the email address and the external access level,
		/// then saves the page and its access in one transaction. If validation throws, the page
		/// object has already been changed in memory but nothing has been saved.
		/// </summary>
		private UpdateStreamResponse updatePage( Page page, ModifyStreamRequest request )
		{
			bool invalidateCache = false;
			// The cache is invalidated only when the name changes, compared case-sensitively. So
			// "Team" to "team" also triggers invalidation.
			if( !page.Name.Equals( request.Name ) )
			{
				invalidateCache = true;
			}

			page.Name = request.Name;
			page.Description = request.Description;
			// An omitted IsBrowsable sets the page browsable again, even if it was hidden before.
			page.IsBrowsable = request.IsBrowsable ?? true;
			page.EmailAddress = request.EmailAddress;

			// These are the same email rules CreatePage applies, so an update cannot give a page
			// an address that creation would refuse.
			if( !string.IsNullOrWhiteSpace( request.EmailAddress ) )
			{
				if( request.EmailAddress.Contains( "@" ) )
					throw CreateException( "Invalid character '@' in group email address." );

				if( request.EmailAddress.Contains( "+" ) )
					throw CreateException( "Invalid character '+' in group email address." );

				if( string.Compare( request.EmailAddress, NotificationEmailConfig.MyPrefix, StringComparison.InvariantCultureIgnoreCase ) == 0 )
					throw CreateException( string.Format( "'{0}' is reserved for notifications sent by Pulse. Please choose another name.", NotificationEmailConfig.MyPrefix ) );

				if( string.Compare( request.EmailAddress, NotificationEmailConfig.NotificationPrefix, StringComparison.InvariantCultureIgnoreCase ) == 0 )
					throw CreateException( string.Format( "'{0}' is reserved for notifications sent by Pulse. Please choose another name.", NotificationEmailConfig.NotificationPrefix ) );
			}

			// Leaving ExternalAccessLevel out resets it to None instead of keeping the stored
			// value.
			ExternalAccessLevel ext = ExternalAccessLevel.None;
			if( request.ExternalAccessLevel != null && !Enum.TryParse( request.ExternalAccessLevel, true, out ext ) )
				throw CreateException( "Invalid external access level" );

			page.ExternalAccessLevel = ext;

			bool isSystemFeed = Pulse.Backend.Current.Feeds.IsSystemFeed( page.FeedId );

			Nordetra.Data.Retry.SnapshotTransaction( () =>
			{
				Backend.Feeds.UpdatePage( page, true, invalidateCache );
				// System feeds keep their existing access; only their page fields are saved.
				if( !isSystemFeed )
					Backend.Feeds.UpdateAccess( page, getAccess( request.Security ) );
			} );
		
			return new UpdateStreamResponse();
		}

		/// <summary>
		/// Creates an empty tag (list) and sets its access in the same transaction, then answers
		/// 201 with a Location pointing at its feed.
		/// </summary>
		[RestOperation( "POST", "/tags" )]
		public CreateListResponse CreateList( CreateListRequest request )
		{
			ListSummary result = null;
			Nordetra.Data.Retry.SnapshotTransaction( () =>
			{
				result = Backend.Feeds.CreateList( request.Name, request.Description, new List<Guid>(), new List<string>(), new List<Pulse.Activity>() );

				Access access = null;
				if( request.Security == null || ( ( request.Security.AccountAccess ?? new PrincipalAccessInfo[0] ).Count() == 0 && ( request.Security.GroupAccess ?? new PrincipalAccessInfo[0] ).Count() == 0 ) )
				{
					Dictionary<object, PrincipalAccess> accessDictionary = new Dictionary<object, PrincipalAccess>();
					// When no security is sent, the AllUsers group gets Author access to the new
					// tag.
					var users = Backend.Accounts.GetGroup( DatabaseConstants.GroupIds.AllUsers );
					accessDictionary.Add( users, new PrincipalAccess( users, AccessLevel.Author ) );
					access = new Access( accessDictionary.Select( x => new PrincipalAccess( x.Value.Principal, x.Value.Level ) ) );
					Backend.Feeds.UpdateAccess( result, access );
				}
				else
				{
					// use security info passed in.

					access = getAccess( request.Security );
				}

				Backend.Feeds.UpdateAccess( result, access );
			} );

			IFeed list = Backend.Feeds.GetFeedByStream( result, AccessLevel.ReadPostLikeAndSubscribe );
			Response.SetLocation( createUrl( "/" + list.FeedId ) );

			Response.StatusCode = HttpStatusCode.Created;
			return new CreateListResponse();
		}

		/// <summary>
		/// Same lookup order as UpdatePage: by feed id first, then by list id, and 404 if both
		/// fail.
		/// </summary>
		[RestOperation( "POST", "/tags/{tag-id}" )]
		public UpdateStreamResponse UpdateList( UpdateListRequest request )
		{
			Guid tag;
			if( resolveEntityId( RestContext.Parameters[ "tag-id" ], out tag ) )
			{
				ListDetail t = Backend.Feeds.GetStreamByFeed( tag ) as ListDetail ?? Backend.Feeds.GetList( tag );
				if( t != null )
					return updateTag( t, request );
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Saves the new name, description and access, then optionally rewires the tag's place in
		/// the hierarchy, all in one transaction.
		/// </summary>
		private UpdateStreamResponse updateTag( ListDetail list, ModifyStreamRequest request )
		{
			list.Name = request.Name;
			list.Description = request.Description;

			Nordetra.Data.Retry.SnapshotTransaction( () =>
			{
				Backend.Feeds.UpdateList( list );
				Backend.Feeds.UpdateAccess( list, getAccess( request.Security ) );

				// A null ParentTag leaves the parent as it is. A blank or whitespace-only value
				// such as "  " trims to length 0 and detaches the tag. Any other name sets it as
				// the parent, and that parent tag is created if it does not exist yet.
				if( request.ParentTag != null )
				{
					if( request.ParentTag.Trim().Length == 0 )
						Backend.Feeds.SetListParent( Backend.Feeds.CreateOrGetList( list.Name ), null );
					else
						Backend.Feeds.SetListParent( Backend.Feeds.CreateOrGetList( list.Name ), Backend.Feeds.CreateOrGetList( request.ParentTag ) );
				}

				if( request.ChildTags != null )
				{
					// The child set is taken from ChildTags, and any name not yet a tag is
					// created. This runs only when ChildTags is non-null.
					Backend.Feeds.SetListChildren( Backend.Feeds.GetListSummary( list.Id ), request.ChildTags.Select( x => Backend.Feeds.CreateOrGetList( x ) ).ToArray() );
				}
			} );

			return new UpdateStreamResponse();
		}

		/// <summary>
		/// Creates a system account and applies the requested access in one transaction.
		/// </summary>
		[RestOperation( "POST", "/systems" )]
		public CreateSystemResponse CreateSystem( CreateSystemRequest request )
		{
			SystemAccount systemAccount = null;
			Nordetra.Data.Retry.SnapshotTransaction( () =>
			{
				// DomainSecurityProviderId must be a valid Guid string when present; new Guid
				// throws on a malformed value.
				systemAccount = Backend.Accounts.CreateSystem( request.Name, request.Description, request.IsBrowsable ?? true, request.DomainSecurityProviderId != null ? new Guid( request.DomainSecurityProviderId ) : ( Guid? )null, null, null, true );
				Backend.Feeds.UpdateAccess( systemAccount, getAccess( request.Security ) );
			} );

			IFeed system = Backend.Feeds.GetFeedByStream( systemAccount, AccessLevel.ReadPostLikeAndSubscribe );

			Response.SetLocation( createUrl( "/" + system.FeedId ) );

			Response.StatusCode = HttpStatusCode.Created;
			return new CreateSystemResponse();
		}

		/// <summary>
		/// The system-id may be a feed id or an account id. The result must be a SystemAccount,
		/// otherwise the request gets 404.
		/// </summary>
		[RestOperation( "POST", "/systems/{system-id}" )]
		public UpdateStreamResponse UpdateSystem( UpdateSystemRequest request )
		{
			Guid system;
			if( resolveEntityId( RestContext.Parameters[ "system-id" ], out system ) )
			{
				SystemAccount s = ( Backend.Feeds.GetStreamByFeed( system ) ?? Backend.Accounts.GetAccount( system ) ) as SystemAccount;
				if( s != null )
					return updateSystem( s, request );
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Updates a system's name, description and signing requirement. Its domain security then
		/// switches to either a provider or explicit access.
		/// </summary>
		private UpdateStreamResponse updateSystem( SystemAccount system, ModifyStreamRequest request )
		{
			system.Name = request.Name;
			system.Description = request.Description;
			system.RequireSigning = request.RequireSigning;

			// The feed and its domain security record are read before the transaction; only the
			// writes run inside it.
			var feed = Backend.Feeds.GetFeed( system.FeedId );
			var domainSecurity = Backend.Feeds.GetDomainSecurity( feed );
			var domainSecurityProviderId = request.DomainSecurityProviderId != null ? new Guid( request.DomainSecurityProviderId ) : ( Guid? )null;

			Nordetra.Data.Retry.SnapshotTransaction( () =>
			{
				Backend.Accounts.Update( system );

				// A provider id takes precedence. Only when none is given is domain security set
				// from request.Security.
				if( domainSecurityProviderId != null )
					Backend.Feeds.UpdateDomainSecurity( domainSecurity.Id, domainSecurityProviderId );
				else
					Backend.Feeds.UpdateDomainSecurity( domainSecurity.Id, getAccess( request.Security ) );
			} );

			return new UpdateStreamResponse();
		}

		/// <summary>
		/// Generic update for any stream id. It dispatches on the kind of stream behind the feed,
		/// checking pages first, then systems, then tags, to the matching private updater. Any
		/// other feed-based entity gets only its Name, Url and ExternalKey saved.
		/// </summary>
		[RestOperation( "POST", "/{stream-id}", -1 )]
		public UpdateStreamResponse UpdateStream( ModifyStreamRequest request )
		{
			Guid stream;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out stream ) )
			{
				IFeed feed = getEntity( stream, AccessLevel.ReadPostLikeAndSubscribe );
				IHasFeed result = Backend.Feeds.GetStreamByFeed( feed );

				if( result is PageSummary )
				{
					var page = Backend.Feeds.GetPage( ( ( PageSummary )result ).Id );
					// For pages of the Custom entity type, the feed source on the primary feed
					// filter is replaced first, using the current settings.
					if( feed.EntityTypeId == DatabaseConstants.EntityTypes.Custom )
					{
						var filter = Backend.Feeds.GetPrimaryFeedFilter( feed );
						Backend.Feeds.SetFeedSource( filter.FeedFilterId, getSource( request.FeedSource ), Backend.Settings.GetSettings() );
					}

					return updatePage( page, request );
				}
				if( result is SystemAccount )
				{
					var system = ( SystemAccount )result;
					return updateSystem( system, request );
				}
				if( result is ListSummary )
				{
					var list = Backend.Feeds.GetList( ( ( ListSummary )result ).Id );
					return updateTag( list, request );
				}

				// this allows updates to any feed based entity

				var f = ( Feed )feed;
				f.Name = request.Name;
				f.Url = request.Url;
				f.ExternalKey = request.ExternalKey;

				Backend.Feeds.UpdateFeed( f );
				return new UpdateStreamResponse();
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Downloads a system account's certificate as a PFX file, for administrators only. A
		/// non-system stream gives 404, and a non-administrator is denied.
		/// </summary>
		[RestOperation( "GET", "/{stream-id}/certificate?password={password}" )]
		public System.IO.Stream GetCertificate()
		{
			Guid system;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out system ) )
			{
				if( PulseContext.Current.SecurityContext.IsAdministrator )
				{
					IFeed feed = getEntity( system, AccessLevel.ReadPostLikeAndSubscribe );
					IHasFeed result = Backend.Feeds.GetStreamByFeed( feed );

					if( result is SystemAccount )
					{
						// The PFX export is protected by the password the administrator gives.
						string password = RestContext.Parameters[ "password" ];
						// An empty or missing password is refused, so the export is always
						// protected by the password the administrator gives.
						if( string.IsNullOrEmpty( password ) )
							Abort.BadRequest();

						Response.SetContentType( "application/octet-stream" );
						Response.Headers.Add( "content-disposition", "attachment; filename=certificate.pfx" );

						var s = ( SystemAccount )result;
						// The export is wrapped in a MemoryStream so it can be returned as the
						// response body with the attachment headers set above.
						return new System.IO.MemoryStream( Backend.Accounts.GetSystemCertificate( s ).Export( System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, password ) );
					}

					Abort.NotFound();
				}
				else
					Abort.AccessDenied();
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Sets a system account's certificate, for administrators only. Only the self-signed
		/// option is handled; any request without SelfSigned gets 403.
		/// </summary>
		[RestOperation( "POST", "/{stream-id}/certificate" )]
		public SetCertificateResponse SetCertificate( SetCertificateRequest request )
		{
			Guid system;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out system ) )
			{
				if( PulseContext.Current.SecurityContext.IsAdministrator )
				{
					IFeed feed = getEntity( system, AccessLevel.ReadPostLikeAndSubscribe );
					IHasFeed result = Backend.Feeds.GetStreamByFeed( feed );

					if( result is SystemAccount )
					{
						var s = ( SystemAccount )result;

						if( request.SelfSigned )
						{
							Backend.Accounts.SetX509CertificateToSelfSignedCertificate( s );
							return new SetCertificateResponse();
						}
						else
						{
							Abort.Forbidden();
						}
					}
					else
						Abort.NotFound();
				}
				else
					Abort.AccessDenied();
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Callers may read only their own notification settings: the stream id must equal their
		/// account's feed id, otherwise 403.
		/// </summary>
		[RestOperation( "GET", "/{stream-id}/settings/notification" )]
		public GetStreamNotificationSettingsResponse GetStreamNotificationSettings()
		{
			Guid containerId;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out containerId ) )
			{
				NotificationSetting notificationSetting = null;
				if( containerId == PulseContext.Current.SecurityContext.Account.FeedId )
					notificationSetting = Backend.Accounts.GetMyNotificationSetting();
				else
				{
					Abort.Forbidden();
					return null;
				}

				if( notificationSetting == null )
					notificationSetting = new NotificationSetting( Guid.NewGuid(), containerId, false, false, false, false, false, false, false, false, false, false, false, false );

				return new GetStreamNotificationSettingsResponse
				{
					NotificationSetting = new UserNotificationSetting
					(
						disabled: notificationSetting.Disabled,
						answerDisabled: notificationSetting.AnswerDisabled,
						commentDisabled: notificationSetting.CommentDisabled,
						likeDisabled: notificationSetting.LikeDisabled,
						subscribeDisabled: notificationSetting.SubscribeDisabled,
						postDisabled: notificationSetting.PostDisabled,
						mentionDisabled: notificationSetting.MentionDisabled,
						askDisabled: notificationSetting.AskDisabled,
						inviteDisabled: notificationSetting.InviteDisabled,
						dailyDigestDisabled: notificationSetting.DailyDigestDisabled,
						taskDisabled: notificationSetting.TaskDisabled,
						directMessageDisabled: notificationSetting.DirectMessageDisabled
					)
				};
			}

			Abort.NotFound();
			return null;
		}

		/// <summary>
		/// Saves notification settings only when the caller is the stream itself. The values are
		/// stored against the caller's account rather than looked up from the feed.
		/// </summary>
		[RestOperation( "POST", "/{stream-id}/settings/notification" )]
		public UpdateStreamSettingsResponse UpdateStreamSettings( UpdateStreamSettingsRequest request )
		{
			Guid containerId;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out containerId ) )
			{
				IFeed feed = getEntity( containerId, AccessLevel.ReadPostLikeAndSubscribe );
				if( PulseContext.Current.SecurityContext.Is( feed ) )
				{
					// A request with no NotificationSetting changes nothing and still reports
					// success.
					if( request.NotificationSetting != null )
					{
						UserNotificationSetting notificationSetting = request.NotificationSetting;
						Backend.Accounts.SaveNotificationSetting(
							PulseContext.Current.SecurityContext.Account,
							notificationSetting.Disabled,
							notificationSetting.AnswerDisabled,
							notificationSetting.CommentDisabled,
							notificationSetting.LikeDisabled,
							notificationSetting.SubscribeDisabled,
							notificationSetting.PostDisabled,
							notificationSetting.MentionDisabled,
							notificationSetting.AskDisabled,
							notificationSetting.InviteDisabled,
							notificationSetting.DailyDigestDisabled,
							notificationSetting.TaskDisabled,
							notificationSetting.DirectMessageDisabled
						);
					}
				}
				else
				{
					Abort.Forbidden();
					return null;
				}

				return new UpdateStreamSettingsResponse();
			}

			Abort.NotFound();
			return null;
		}
		
		/// <summary>
		/// Saves the caller's language under the same rule as notification settings. A null
		/// Language changes nothing and still returns success.
		/// </summary>
		[RestOperation( "POST", "/{stream-id}/settings/language" )]
		public UpdateStreamSettingsResponse UpdateStreamLanguageSetting( UpdateStreamLanguageSettingsRequest request )
		{
			Guid containerId;
			if( resolveEntityId( RestContext.Parameters[ "stream-id" ], out containerId ) )
			{
				IFeed feed = getEntity( containerId, AccessLevel.ReadPostLikeAndSubscribe );
				if( PulseContext.Current.SecurityContext.Is( feed ) )
				{
					// Save language
					if( request.Language != null )
					{
						Backend.Accounts.SaveLanguageSetting(
							PulseContext.Current.SecurityContext.Account,
							request.Language
						);
					}
				}
				else
				{
					Abort.Forbidden();
					return null;
				}

				return new UpdateStreamSettingsResponse();
			}

			Abort.NotFound();
			return null;
		}
	}
}
