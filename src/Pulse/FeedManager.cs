using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Feeds and the streams that own them (accounts, pages, tags, custom entities), their filters,
    /// access lists and followers, and the entity types and file sources that describe them.
    /// </summary>
    public partial class FeedManager
    {
        readonly Database _database;

        internal FeedManager(Database database)
        {
            _database = database;
        }

        static Account caller
        {
            get { return PulseContext.Current == null ? null : PulseContext.Current.SecurityContext.Account; }
        }

        #region Access

        /// <summary>
        /// The rights of the account on the feed: administrators and the feed's owner hold full
        /// control; others what the access list grants them or their groups, and, on a public
        /// stream, Read, Post and Subscribe when they may see public content. Whoever may see
        /// public content may also learn that a stream exists (ReadExempted); whoever may read it
        /// sees all of it (FullView). A grant to add (a promoted mention) includes reading, and
        /// any grant to write includes creating activities. Anonymous callers (no account) may
        /// browse and view public streams. A child feed is governed by its parent's list.
        /// </summary>
        AccessLevel levelOf(Guid feedId, Account account, List<PrincipalAccess> access = null)
        {
            lock (_database.SyncRoot)
            {
                Feed feed;
                if (!_database.Feeds.TryGetValue(feedId, out feed))
                    throw new NotFoundPulseException();
                if (account != null && _database.Members[DatabaseConstants.GroupIds.Administrators].Contains(account.Id))
                    return AccessLevel.FullControl;
                while (true)
                {
                    if (account != null && (account.FeedId == feed.FeedId || feed.OwnerId == account.Id))
                        return AccessLevel.FullControl;
                    if (feed.ParentFeedId == null || _database.Access.ContainsKey(feed.FeedId))
                        break;
                    feed = _database.Feeds[feed.ParentFeedId.Value];
                }
                var entries = access ?? accessList(feed.FeedId);
                // Anonymous callers may only look at public streams.
                if (account == null)
                    return isPublic(feed.FeedId, entries) ? AccessLevel.Guest : AccessLevel.None;
                var level = entries.Where(x => x.Principal.Id == account.Id || isMember(account.Id, x.Principal.Id))
                                   .Aggregate(AccessLevel.None, (all, x) => all | x.Level);
                bool canViewPublicContent = new AccountManager(_database).CanViewPublicContent(account.Id);
                if (canViewPublicContent)
                {
                    level |= AccessLevel.ReadExempted;
                    if (isPublic(feed.FeedId, entries))
                        level |= AccessLevel.ReadPostLikeAndSubscribe;
                }
                if ((level & AccessLevel.Add) != 0)
                    level |= AccessLevel.Read;
                if ((level & AccessLevel.Write) != 0)
                    level |= AccessLevel.Create;
                if ((level & AccessLevel.Read) != 0)
                    level |= AccessLevel.FullView;
                return level;
            }
        }

        bool isMember(Guid accountId, Guid groupId)
        {
            HashSet<Guid> members;
            return _database.Members.TryGetValue(groupId, out members) && members.Contains(accountId);
        }

        List<PrincipalAccess> accessList(Guid feedId)
        {
            List<PrincipalAccess> access;
            return _database.Access.TryGetValue(feedId, out access) ? access : new List<PrincipalAccess>();
        }

        /// <summary>
        /// A stream that has never had an access list, or whose list names Employees or All Users,
        /// is public; one whose list was emptied is not.
        /// </summary>
        bool isPublic(Guid feedId, List<PrincipalAccess> access)
        {
            return (access.Count == 0 && !_database.Access.ContainsKey(feedId)) || access.Any(x => x.Principal.Id == DatabaseConstants.GroupIds.Employees || x.Principal.Id == DatabaseConstants.GroupIds.AllUsers);
        }

        static Guid feedIdOf(object target)
        {
            var filter = target as IFeedFilter;
            return filter != null ? filter.FeedId : ((IHasFeed)target).FeedId;
        }

        /// <summary>
        /// Throws unless the caller holds one of the rights: AccessDenied for anonymous callers,
        /// else Forbidden.
        /// </summary>
        void demand(Guid feedId, AccessLevel level)
        {
            if ((levelOf(feedId, caller) & level) == 0)
            {
                if (caller == null)
                    throw new AccessDeniedPulseException();
                throw new ForbiddenPulseException();
            }
        }

        /// <summary>
        /// True when the account (the caller when null) holds one of the rights on the feed,
        /// filter or stream.
        /// </summary>
        /// <param name="throwIfMissing">False answers false for a feed that does not exist.</param>
        public bool CanAccess(AccessLevel level, object target, Account account = null, bool throwIfMissing = true)
        {
            Guid feedId = feedIdOf(target);
            lock (_database.SyncRoot)
            {
                if (!throwIfMissing && !_database.Feeds.ContainsKey(feedId))
                    return false;
                return (levelOf(feedId, account ?? caller) & level) != 0;
            }
        }

        public bool CanGrantAccess(object target)
        {
            return CanAccess(AccessLevel.Change, target);
        }

        public bool IsPublic(object target)
        {
            lock (_database.SyncRoot)
            {
                return isPublic(feedIdOf(target), accessList(feedIdOf(target)));
            }
        }

        public Access GetFeedAccess(object stream)
        {
            lock (_database.SyncRoot)
            {
                return new Access(accessList(feedIdOf(stream)));
            }
        }

        /// <summary>
        /// Replaces the stream's access list; null leaves it. Only those who may grant access may.
        /// </summary>
        public void UpdateAccess(object stream, Access access)
        {
            if (access == null)
                return;
            Guid feedId = feedIdOf(stream);
            lock (_database.SyncRoot)
            {
                demand(feedId, AccessLevel.Change);
                _database.Access[feedId] = access.PrincipalAccess.ToList();
            }
        }

        /// <summary>
        /// Of the users and groups given, those who could not read the filter's feed under that
        /// access list.
        /// </summary>
        public IEnumerable<IPulsePrincipal> FindDeniedPrincipals(IFeedFilter filter, IEnumerable<UserAccount> users, IEnumerable<Group> groups, Access access)
        {
            var denied = new List<IPulsePrincipal>();
            lock (_database.SyncRoot)
            {
                var entries = access.PrincipalAccess;
                foreach (var user in users ?? new UserAccount[0])
                {
                    if ((levelOf(filter.FeedId, user, entries) & AccessLevel.Read) == 0)
                        denied.Add(user);
                }
                foreach (var group in (groups ?? new Group[0]).Where(x => x != null))
                {
                    bool canRead = entries.Any(x => x.Principal.Id == group.Id && (x.Level & AccessLevel.Read) != 0) ||
                                   (isPublic(filter.FeedId, entries) && _database.Groups[group.Id].CanViewPublicContent);
                    if (!canRead)
                        denied.Add(group);
                }
            }
            return denied;
        }

        /// <summary>
        /// Mails those who may grant access to the feed (its owner, the accounts its list lets
        /// change it, else the administrators) that the caller asks for access.
        /// </summary>
        public void RequestAccess(IFeed feed)
        {
            List<UserAccount> owners;
            lock (_database.SyncRoot)
            {
                var stored = _database.Feeds[feed.FeedId];
                var ids = accessList(feed.FeedId).Where(x => (x.Level & AccessLevel.Change) != 0).Select(x => x.Principal.Id).ToList();
                if (stored.OwnerId != null)
                    ids.Add(stored.OwnerId.Value);
                if (ids.Count == 0)
                    ids.AddRange(_database.Members[DatabaseConstants.GroupIds.Administrators]);
                owners = ids.Distinct().Select(x => new AccountManager(_database).GetAccount(x)).OfType<UserAccount>().Where(x => !string.IsNullOrEmpty(x.EmailAddress)).ToList();
            }
            foreach (var owner in owners)
                Mailer.Send(_database.Settings, owner.EmailAddress, "Access requested to " + feed.Name,
                    caller.DisplayName + " asks for access to " + feed.Name + " (" + _database.Settings.SiteUrl + ", stream " + feed.FeedId + ").");
        }

        #endregion

        #region Feeds and streams

        /// <summary>
        /// A copy of the feed with the name, link and key of the stream that owns it.
        /// </summary>
        Feed feedCopy(Feed feed)
        {
            var copy = Database.Copy(feed);
            var owner = streamOf(feed.FeedId);
            if (owner is Account)
                copy.Name = ((Account)owner).DisplayName;
            else if (owner is Page)
            {
                copy.Name = ((Page)owner).Name;
                copy.Url = ((Page)owner).Url;
                copy.ExternalKey = ((Page)owner).ExternalKey;
            }
            else if (owner is ListSummary)
                copy.Name = ((ListSummary)owner).Name;
            return copy;
        }

        IHasFeed streamOf(Guid feedId)
        {
            return (IHasFeed)_database.Accounts.Values.FirstOrDefault(x => x.FeedId == feedId) ??
                   (IHasFeed)_database.Pages.Values.FirstOrDefault(x => x.FeedId == feedId) ??
                   _database.Lists.Values.FirstOrDefault(x => x.FeedId == feedId);
        }

        /// <param name="checkAccess">True requires Browse; false answers null for a missing
        /// feed; null neither checks access nor hides a missing feed.</param>
        public IFeed GetFeed(Guid feedId, bool? checkAccess = true)
        {
            lock (_database.SyncRoot)
            {
                Feed feed;
                if (!_database.Feeds.TryGetValue(feedId, out feed))
                {
                    if (checkAccess == false)
                        return null;
                    throw new NotFoundPulseException();
                }
                if (checkAccess == true)
                    demand(feedId, AccessLevel.Browse);
                return feedCopy(feed);
            }
        }

        /// <summary>
        /// The account, page, tag or entity feed that owns the feed, or null.
        /// </summary>
        public IHasFeed GetStreamByFeed(Guid feedId)
        {
            lock (_database.SyncRoot)
            {
                var owner = streamOf(feedId);
                if (owner is Account)
                    return Database.Copy((Account)owner);
                if (owner is Page)
                    return Database.Copy((Page)owner);
                if (owner is ListDetail)
                    return listCopy((ListDetail)owner);
                Feed feed;
                return _database.Feeds.TryGetValue(feedId, out feed) ? feedCopy(feed) : null;
            }
        }

        public IHasFeed GetStreamByFeed(IFeed feed)
        {
            return feed == null ? null : GetStreamByFeed(feed.FeedId);
        }

        /// <summary>
        /// The account, page or tag of that id; throws NotFound, or Forbidden/AccessDenied below
        /// the level.
        /// </summary>
        public IHasFeed GetStream(Guid streamId, AccessLevel minimumAccessLevel)
        {
            lock (_database.SyncRoot)
            {
                IHasFeed stream = null;
                Account account;
                Page page;
                ListDetail list;
                if (_database.Accounts.TryGetValue(streamId, out account))
                    stream = Database.Copy(account);
                else if (_database.Pages.TryGetValue(streamId, out page))
                    stream = Database.Copy(page);
                else if (_database.Lists.TryGetValue(streamId, out list))
                    stream = listCopy(list);
                if (stream == null)
                    throw new NotFoundPulseException();
                demand(stream.FeedId, minimumAccessLevel);
                return stream;
            }
        }

        public IFeed GetFeedByStream(IHasFeed stream, AccessLevel minimumAccessLevel = AccessLevel.None)
        {
            lock (_database.SyncRoot)
            {
                var feed = GetFeed(stream.FeedId, null);
                if (minimumAccessLevel != AccessLevel.None)
                    demand(feed.FeedId, minimumAccessLevel);
                return feed;
            }
        }

        public IFeedFilter GetPrimaryFeedFilter(IHasFeed feed)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.FeedFilters.Values.FirstOrDefault(x => x.FeedId == feed.FeedId && x.Type == FeedType.Primary));
            }
        }

        /// <summary>
        /// The filter that the account's followers subscribe to: its whole feed.
        /// </summary>
        public IFeedFilter GetPrimaryAccountFeedFilter(Account account)
        {
            return GetPrimaryFeedFilter(account);
        }

        public IFeedFilter GetPrimaryPageFeedFilter(PageSummary page)
        {
            return GetPrimaryFeedFilter(page);
        }

        public IFeedFilter GetFeedFilterByStream(IHasFeed stream, AccessLevel minimumAccessLevel)
        {
            lock (_database.SyncRoot)
            {
                demand(stream.FeedId, minimumAccessLevel);
                return GetPrimaryFeedFilter(stream);
            }
        }

        /// <summary>
        /// The filter of that id, or the primary filter of the feed of that id.
        /// </summary>
        public IFeedFilter GetFeedFilter(Guid feedFilterId, AccessLevel minimumAccessLevel)
        {
            lock (_database.SyncRoot)
            {
                FeedFilter filter;
                if (!_database.FeedFilters.TryGetValue(feedFilterId, out filter))
                    filter = _database.FeedFilters.Values.FirstOrDefault(x => x.FeedId == feedFilterId && x.Type == FeedType.Primary);
                if (filter == null)
                    throw new NotFoundPulseException();
                demand(filter.FeedId, minimumAccessLevel);
                return Database.Copy(filter);
            }
        }

        /// <summary>
        /// The feed's filter of that type; a generated one (read later) is made on first use.
        /// </summary>
        public IFeedFilter GetFeedFilter(IFeed feed, FeedType type)
        {
            lock (_database.SyncRoot)
            {
                var filter = _database.FeedFilters.Values.FirstOrDefault(x => x.FeedId == feed.FeedId && x.Type == type);
                if (filter == null)
                {
                    filter = new FeedFilter { FeedFilterId = Guid.NewGuid(), FeedId = feed.FeedId, Type = type };
                    _database.FeedFilters[filter.FeedFilterId] = filter;
                }
                return Database.Copy(filter);
            }
        }

        /// <summary>
        /// Stores a new feed with its primary filter.
        /// </summary>
        internal Feed insertFeed(Guid feedId, Guid entityTypeId, Guid? ownerId, Guid? parentFeedId = null, string name = null)
        {
            var feed = new Feed { FeedId = feedId, EntityTypeId = entityTypeId, OwnerId = ownerId, ParentFeedId = parentFeedId, Name = name };
            _database.Feeds[feedId] = feed;
            var filter = new FeedFilter { FeedFilterId = Guid.NewGuid(), FeedId = feedId, Name = name };
            _database.FeedFilters[filter.FeedFilterId] = filter;
            return feed;
        }

        /// <summary>
        /// Removes a feed with its child feeds, filters, access list and followers.
        /// </summary>
        internal void removeFeed(Guid feedId)
        {
            foreach (var child in _database.Feeds.Values.Where(x => x.ParentFeedId == feedId).Select(x => x.FeedId).ToList())
                removeFeed(child);
            var filters = _database.FeedFilters.Values.Where(x => x.FeedId == feedId).Select(x => x.FeedFilterId).ToList();
            _database.Subscriptions.RemoveAll(x => filters.Contains(x.FeedFilterId));
            foreach (var list in _database.Lists.Values)
                list.Feeds.RemoveAll(x => filters.Contains(x.FeedFilterId));
            foreach (var filter in filters)
                _database.FeedFilters.Remove(filter);
            _database.Access.Remove(feedId);
            _database.Feeds.Remove(feedId);
        }

        /// <summary>
        /// The verb of that name; any name but a blank one is a verb.
        /// </summary>
        public Verb GetVerb(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? null : new Verb { Name = name };
        }

        public EntityType GetEntityType(IFeed feed)
        {
            return GetEntityType(feed.EntityTypeId);
        }

        /// <summary>
        /// The entity type of that code, in any case, or null.
        /// </summary>
        public EntityType GetEntityTypeByCode(string code)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.EntityTypes.Values.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// A custom entity: a feed of the type (Custom when none), under the parent feed if given,
        /// owned by the caller.
        /// </summary>
        public IFeed CreateEntity(Guid id, string name, string url, string externalKey, EntityType entityType, IFeed parent)
        {
            lock (_database.SyncRoot)
            {
                var feed = insertFeed(id, entityType == null ? DatabaseConstants.EntityTypes.Custom : entityType.Id, caller == null ? (Guid?)null : caller.Id,
                                      parent == null ? (Guid?)null : parent.FeedId, name);
                feed.Url = url;
                feed.ExternalKey = externalKey;
                return feedCopy(feed);
            }
        }

        public void UpdateFeed(Feed feed)
        {
            lock (_database.SyncRoot)
            {
                demand(feed.FeedId, AccessLevel.Update);
                var stored = _database.Feeds[feed.FeedId];
                stored.Name = feed.Name;
                stored.Url = feed.Url;
                stored.ExternalKey = feed.ExternalKey;
            }
        }

        public void DeleteEntity(IFeed feed)
        {
            lock (_database.SyncRoot)
            {
                demand(feed.FeedId, AccessLevel.Change);
                removeFeed(feed.FeedId);
            }
        }

        /// <summary>
        /// The child feeds (a system's feeds, child entities) that the account may read.
        /// </summary>
        public IEnumerable<IFeed> ListFeedChildren(IFeed parent, Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                var account = _database.Accounts[accountId];
                return _database.Feeds.Values.Where(x => x.ParentFeedId == parent.FeedId && (levelOf(x.FeedId, account) & AccessLevel.Read) != 0)
                                .Select(feedCopy).ToList();
            }
        }

        /// <summary>
        /// True for the feed of a page that stands under a system (or another feed).
        /// </summary>
        public bool IsSystemFeed(Guid feedId)
        {
            lock (_database.SyncRoot)
            {
                Feed feed;
                return _database.Feeds.TryGetValue(feedId, out feed) && feed.ParentFeedId != null;
            }
        }

        #endregion

        #region Pages

        /// <summary>
        /// A page with its feed (of the entity type, Group when none) and access list, owned by the
        /// owner (the caller when null), who follows it when subscribeOwner.
        /// </summary>
        public Page CreatePage(string name, string description, string emailAddress, bool isBrowsable, string url, bool isSystemPage, ExternalAccessLevel externalAccessLevel,
                               string externalKey, Guid? parentFeedId, EntityType entityType, Account owner, bool subscribeOwner, Access access)
        {
            owner = owner ?? caller;
            var page = new Page
            {
                Id = Guid.NewGuid(), FeedId = Guid.NewGuid(), Name = name, Description = description, EmailAddress = emailAddress, IsBrowsable = isBrowsable,
                Url = url, ExternalAccessLevel = externalAccessLevel, ExternalKey = externalKey
            };
            lock (_database.SyncRoot)
            {
                insertFeed(page.FeedId, entityType == null ? DatabaseConstants.EntityTypes.Group : entityType.Id, owner == null ? (Guid?)null : owner.Id, parentFeedId);
                _database.Pages[page.Id] = page;
                if (access != null)
                    _database.Access[page.FeedId] = access.PrincipalAccess.ToList();
                if (subscribeOwner && owner != null)
                    subscribe(owner.Id, GetPrimaryFeedFilter(page).FeedFilterId);
                return Database.Copy(page);
            }
        }

        /// <summary>
        /// A page for an object of an outside system, under the system's feed.
        /// </summary>
        public Page CreatePageForUrl(Guid parentFeedId, string url, string name, string description, string externalKey, EntityType entityType, bool subscribeOwner)
        {
            return CreatePage(name, description, null, true, url, true, ExternalAccessLevel.None, externalKey, parentFeedId, entityType, null, subscribeOwner, null);
        }

        public Page GetPage(Guid pageId)
        {
            lock (_database.SyncRoot)
            {
                Page page;
                _database.Pages.TryGetValue(pageId, out page);
                return Database.Copy(page);
            }
        }

        public PageSummary GetPageByExternalKey(string externalKey)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.Pages.Values.FirstOrDefault(x => x.ExternalKey != null && x.ExternalKey == externalKey));
            }
        }

        public PageSummary GetPageByFeedId(Guid feedId)
        {
            lock (_database.SyncRoot)
            {
                return Database.Copy(_database.Pages.Values.FirstOrDefault(x => x.FeedId == feedId));
            }
        }

        /// <summary>
        /// Saves the page's name, description, e-mail address, browsability and external access.
        /// </summary>
        public void UpdatePage(Page page, bool updateFeed, bool invalidateCache)
        {
            lock (_database.SyncRoot)
            {
                demand(page.FeedId, AccessLevel.Update);
                var stored = _database.Pages[page.Id];
                stored.Name = page.Name;
                stored.Description = page.Description;
                stored.EmailAddress = page.EmailAddress;
                stored.IsBrowsable = page.IsBrowsable;
                stored.ExternalAccessLevel = page.ExternalAccessLevel;
            }
        }

        public void DeletePage(PageSummary page)
        {
            lock (_database.SyncRoot)
            {
                demand(page.FeedId, AccessLevel.Change);
                _database.Pages.Remove(page.Id);
                removeFeed(page.FeedId);
            }
        }

        #endregion

        #region Tags

        ListDetail listCopy(ListDetail list)
        {
            var copy = Database.Copy(list);
            copy.Feeds = list.Feeds.Where(x => _database.FeedFilters.ContainsKey(x.FeedFilterId)).Select(x => (IFeedFilter)Database.Copy(_database.FeedFilters[x.FeedFilterId])).ToList();
            copy.Searches = list.Searches.ToList();
            copy.Activities = list.Activities.ToList();
            return copy;
        }

        /// <summary>
        /// A tag holding the feed filters, phrases and activities, owned by the caller.
        /// </summary>
        public ListSummary CreateList(string name, string description, List<Guid> feedFilterIds, List<string> phrases, List<Activity> activities)
        {
            var list = new ListDetail
            {
                Id = Guid.NewGuid(), FeedId = Guid.NewGuid(), Name = name, Description = description, Searches = phrases.ToList(),
                Activities = activities.Select(x => x.Id).ToList()
            };
            lock (_database.SyncRoot)
            {
                if (_database.Lists.Values.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new ValidationPulseException("A tag named '" + name + "' already exists.");
                list.Feeds = feedFilterIds.Select(x => (IFeedFilter)_database.FeedFilters[x]).ToList();
                insertFeed(list.FeedId, DatabaseConstants.EntityTypes.Tag, caller == null ? (Guid?)null : caller.Id);
                _database.Lists[list.Id] = list;
                return listCopy(list);
            }
        }

        public ListDetail GetList(Guid listId)
        {
            lock (_database.SyncRoot)
            {
                ListDetail list;
                return _database.Lists.TryGetValue(listId, out list) ? listCopy(list) : null;
            }
        }

        public ListSummary GetListSummary(Guid listId)
        {
            return GetList(listId);
        }

        public ListDetail GetListByName(string name)
        {
            lock (_database.SyncRoot)
            {
                var list = _database.Lists.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                return list == null ? null : listCopy(list);
            }
        }

        /// <summary>
        /// The tag of that name; a missing one is made, open to All Users to view.
        /// </summary>
        public ListSummary CreateOrGetList(string name)
        {
            lock (_database.SyncRoot)
            {
                var list = GetListByName(name);
                if (list != null)
                    return list;
                var created = CreateList(name, null, new List<Guid>(), new List<string>(), new List<Activity>());
                _database.Access[created.FeedId] = new List<PrincipalAccess> { new PrincipalAccess(_database.Groups[DatabaseConstants.GroupIds.AllUsers], AccessLevel.View) };
                return created;
            }
        }

        /// <summary>
        /// Saves the tag's name, description, feeds, phrases and activities; renaming or
        /// describing it needs Update on it, its members are the callers' to check.
        /// </summary>
        public void UpdateList(ListDetail list)
        {
            lock (_database.SyncRoot)
            {
                var stored = _database.Lists[list.Id];
                if (stored.Name != list.Name || stored.Description != list.Description)
                    demand(list.FeedId, AccessLevel.Update);
                stored.Name = list.Name;
                stored.Description = list.Description;
                stored.Feeds = list.Feeds.Where(x => x != null).Select(x => (IFeedFilter)_database.FeedFilters[x.FeedFilterId]).ToList();
                stored.Searches = list.Searches.ToList();
                stored.Activities = list.Activities.ToList();
            }
        }

        public void SetListParent(ListSummary list, ListSummary parent)
        {
            lock (_database.SyncRoot)
            {
                _database.Lists[list.Id].ParentId = parent == null ? (Guid?)null : parent.Id;
            }
        }

        /// <summary>
        /// Makes the tags the parent's only children.
        /// </summary>
        public void SetListChildren(ListSummary parent, ListSummary[] children)
        {
            lock (_database.SyncRoot)
            {
                foreach (var list in _database.Lists.Values.Where(x => x.ParentId == parent.Id))
                    list.ParentId = null;
                foreach (var child in children)
                    _database.Lists[child.Id].ParentId = parent.Id;
            }
        }

        public void DeleteList(ListSummary list)
        {
            lock (_database.SyncRoot)
            {
                demand(list.FeedId, AccessLevel.Change);
                _database.Lists.Remove(list.Id);
                foreach (var child in _database.Lists.Values.Where(x => x.ParentId == list.Id))
                    child.ParentId = null;
                removeFeed(list.FeedId);
            }
        }

        /// <summary>
        /// The tags that hold the feed filter.
        /// </summary>
        public IEnumerable<ListSummary> ListListFollowersForFeedFilter(Guid feedFilterId)
        {
            lock (_database.SyncRoot)
            {
                return _database.Lists.Values.Where(x => x.Feeds.Any(y => y.FeedFilterId == feedFilterId)).Select(listCopy).ToList();
            }
        }

        /// <summary>
        /// The tags that hold the phrase.
        /// </summary>
        public IEnumerable<ListSummary> ListListFollowersForPhrase(string phrase)
        {
            lock (_database.SyncRoot)
            {
                return _database.Lists.Values.Where(x => x.Searches.Any(y => string.Equals(y, phrase, StringComparison.CurrentCultureIgnoreCase))).Select(listCopy).ToList();
            }
        }

        /// <summary>
        /// The tags the account follows.
        /// </summary>
        public IEnumerable<ListSummary> ListListFollowingForAccount(Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                var followed = _database.Subscriptions.Where(x => x.AccountId == accountId).Select(x => _database.FeedFilters[x.FeedFilterId].FeedId).ToList();
                return _database.Lists.Values.Where(x => followed.Contains(x.FeedId)).Select(listCopy).ToList();
            }
        }

        #endregion

        #region Following

        void subscribe(Guid accountId, Guid feedFilterId)
        {
            if (_database.Subscriptions.Any(x => x.AccountId == accountId && x.FeedFilterId == feedFilterId))
                throw new DuplicateActionPulseException();
            _database.Subscriptions.Add(new Subscription { AccountId = accountId, FeedFilterId = feedFilterId, Notifications = true });
        }

        Subscription subscriptionOf(object target)
        {
            var filter = target as IFeedFilter ?? GetPrimaryFeedFilter((IHasFeed)target);
            return filter == null ? null : _database.Subscriptions.FirstOrDefault(x => x.AccountId == caller.Id && x.FeedFilterId == filter.FeedFilterId);
        }

        public void SubscribeToFeedFilter(IFeedFilter feedFilter)
        {
            lock (_database.SyncRoot)
            {
                subscribe(caller.Id, feedFilter.FeedFilterId);
            }
        }

        public void SubscribeToPage(Page page)
        {
            SubscribeToFeedFilter(GetPrimaryFeedFilter(page));
        }

        public void SubscribeToAccount(Account account, Guid feedFilterId)
        {
            lock (_database.SyncRoot)
            {
                subscribe(caller.Id, feedFilterId);
            }
        }

        public void UnsubscribeFromFeedFilter(IFeedFilter feedFilter)
        {
            lock (_database.SyncRoot)
            {
                if (_database.Subscriptions.RemoveAll(x => x.AccountId == caller.Id && x.FeedFilterId == feedFilter.FeedFilterId) == 0)
                    throw new NoActionPulseException();
            }
        }

        public void SetNotifications(IFeedFilter feedFilter, bool notifications)
        {
            lock (_database.SyncRoot)
            {
                var subscription = subscriptionOf(feedFilter);
                if (subscription == null)
                    throw new NoActionPulseException();
                subscription.Notifications = notifications;
            }
        }

        /// <summary>
        /// Puts the filter in the caller's Favorites view, made on first use, or takes it out.
        /// </summary>
        public void SetIsFavorite(IFeedFilter feedFilter, bool isFavorite)
        {
            lock (_database.SyncRoot)
            {
                var favorites = _database.FeedViews.Values.FirstOrDefault(x => x.AccountId == caller.Id && x.Type == FeedViewType.Favorites);
                if (favorites == null)
                {
                    favorites = new FeedView(Guid.NewGuid(), "Favorites", FeedViewType.Favorites) { AccountId = caller.Id };
                    _database.FeedViews[favorites.Id] = favorites;
                }
                favorites.Feeds.RemoveAll(x => x.FeedFilterId == feedFilter.FeedFilterId);
                if (isFavorite)
                    favorites.Feeds.Add(_database.FeedFilters[feedFilter.FeedFilterId]);
            }
        }

        /// <summary>
        /// Whether the caller follows the filter (or the stream's primary filter) with
        /// notifications on.
        /// </summary>
        public bool IsNotificationEnabled(object target)
        {
            lock (_database.SyncRoot)
            {
                var subscription = subscriptionOf(target);
                return subscription != null && subscription.Notifications;
            }
        }

        /// <summary>
        /// Not the caller's own, readable in full, and not followed yet.
        /// </summary>
        public bool CanFollow(IFeedFilter feedFilter)
        {
            lock (_database.SyncRoot)
            {
                return caller != null && feedFilter.FeedId != caller.FeedId && CanAccess(AccessLevel.FullView, feedFilter) && subscriptionOf(feedFilter) == null;
            }
        }

        /// <summary>
        /// The filters the account follows, its own among them.
        /// </summary>
        public List<IFeedFilter> ListAccountSubscriptions(Account account)
        {
            lock (_database.SyncRoot)
            {
                return _database.Subscriptions.Where(x => x.AccountId == account.Id).Select(x => (IFeedFilter)filterCopy(_database.FeedFilters[x.FeedFilterId])).ToList();
            }
        }

        /// <summary>
        /// A tag's primary filter carries the tag's name, as the tag's own entry does.
        /// </summary>
        FeedFilter filterCopy(FeedFilter filter)
        {
            var copy = Database.Copy(filter);
            var list = streamOf(filter.FeedId) as ListSummary;
            if (list != null && copy.Name == null)
                copy.Name = list.Name;
            return copy;
        }

        /// <summary>
        /// The users who follow the filter, but the one whose stream it is.
        /// </summary>
        public List<UserAccount> ListUserFollowers(IFeedFilter feedFilter)
        {
            lock (_database.SyncRoot)
            {
                return _database.Subscriptions.Where(x => x.FeedFilterId == feedFilter.FeedFilterId).Select(x => _database.Accounts[x.AccountId]).OfType<UserAccount>()
                                .Where(x => x.FeedId != feedFilter.FeedId).Select(x => Database.Copy(x)).ToList();
            }
        }

        public void SubscribeToPhrase(string phrase)
        {
            lock (_database.SyncRoot)
            {
                List<SearchSubscription> phrases;
                if (!_database.PhraseSubscriptions.TryGetValue(caller.Id, out phrases))
                    _database.PhraseSubscriptions[caller.Id] = phrases = new List<SearchSubscription>();
                if (phrases.Any(x => string.Equals(x.Phrase, phrase, StringComparison.OrdinalIgnoreCase)))
                    throw new DuplicateActionPulseException();
                phrases.Add(new SearchSubscription(Guid.NewGuid(), phrase));
            }
        }

        public void UnsubscribeFromPhrase(string phrase)
        {
            lock (_database.SyncRoot)
            {
                List<SearchSubscription> phrases;
                if (!_database.PhraseSubscriptions.TryGetValue(caller.Id, out phrases) ||
                    phrases.RemoveAll(x => string.Equals(x.Phrase, phrase, StringComparison.OrdinalIgnoreCase)) == 0)
                    throw new NoActionPulseException();
            }
        }

        public List<SearchSubscription> ListSearchSubscriptions(Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                List<SearchSubscription> phrases;
                return _database.PhraseSubscriptions.TryGetValue(accountId, out phrases) ? phrases.ToList() : new List<SearchSubscription>();
            }
        }

        /// <summary>
        /// Whether the caller follows the phrase.
        /// </summary>
        public bool IsFollowing(string phrase)
        {
            return ListSearchSubscriptions(caller.Id).Any(x => string.Equals(x.Phrase, phrase, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Systems

        /// <summary>
        /// How the system's stream is secured; made on first use.
        /// </summary>
        public DomainSecurity GetDomainSecurity(IFeed feed)
        {
            lock (_database.SyncRoot)
            {
                var security = _database.DomainSecurities.Values.FirstOrDefault(x => x.FeedId == feed.FeedId);
                if (security == null)
                {
                    security = new DomainSecurity { Id = Guid.NewGuid(), FeedId = feed.FeedId };
                    _database.DomainSecurities[security.Id] = security;
                }
                return Database.Copy(security);
            }
        }

        /// <summary>
        /// Secures the system's stream by the domain security provider.
        /// </summary>
        public void UpdateDomainSecurity(Guid domainSecurityId, Guid? domainSecurityProviderId)
        {
            lock (_database.SyncRoot)
            {
                var security = _database.DomainSecurities[domainSecurityId];
                demand(security.FeedId, AccessLevel.Change);
                security.DomainSecurityProviderId = domainSecurityProviderId;
            }
        }

        /// <summary>
        /// Secures the system's stream by the access list (null keeps the list).
        /// </summary>
        public void UpdateDomainSecurity(Guid domainSecurityId, Access access)
        {
            lock (_database.SyncRoot)
            {
                var security = _database.DomainSecurities[domainSecurityId];
                demand(security.FeedId, AccessLevel.Change);
                security.DomainSecurityProviderId = null;
                if (access != null)
                    _database.Access[security.FeedId] = access.PrincipalAccess.ToList();
            }
        }

        #endregion

        #region Entity types and file sources

        public IEnumerable<EntityType> ListEntityTypes()
        {
            lock (_database.SyncRoot)
            {
                return _database.EntityTypes.Values.Select(x => Database.Copy(x)).ToList();
            }
        }

        public EntityType GetEntityType(Guid entityTypeId)
        {
            lock (_database.SyncRoot)
            {
                EntityType entityType;
                _database.EntityTypes.TryGetValue(entityTypeId, out entityType);
                return Database.Copy(entityType);
            }
        }

        public Guid CreateEntityType(string name, string pluralName, string code)
        {
            var entityType = new EntityType { Id = Guid.NewGuid(), Name = name, PluralName = pluralName, Code = code };
            UpdateEntityType(entityType);
            return entityType.Id;
        }

        public void UpdateEntityType(EntityType entityType)
        {
            lock (_database.SyncRoot)
            {
                _database.EntityTypes[entityType.Id] = Database.Copy(entityType);
            }
        }

        public void DeleteEntityType(EntityType entityType)
        {
            lock (_database.SyncRoot)
            {
                _database.EntityTypes.Remove(entityType.Id);
            }
        }

        public IEnumerable<FileSource> ListFileSources()
        {
            lock (_database.SyncRoot)
            {
                return _database.FileSources.Values.Select(x => Database.Copy(x)).ToList();
            }
        }

        public FileSource GetFileSource(Guid fileSourceId)
        {
            lock (_database.SyncRoot)
            {
                FileSource fileSource;
                _database.FileSources.TryGetValue(fileSourceId, out fileSource);
                return Database.Copy(fileSource);
            }
        }

        public Guid CreateFileSource(string name, string url, string entityTypes)
        {
            var fileSource = new FileSource { Id = Guid.NewGuid(), Name = name, Url = url, EntityTypes = entityTypes };
            UpdateFileSource(fileSource);
            return fileSource.Id;
        }

        public void UpdateFileSource(FileSource fileSource)
        {
            lock (_database.SyncRoot)
            {
                _database.FileSources[fileSource.Id] = Database.Copy(fileSource);
            }
        }

        public void DeleteFileSource(FileSource fileSource)
        {
            lock (_database.SyncRoot)
            {
                _database.FileSources.Remove(fileSource.Id);
            }
        }

        #endregion
    }
}
