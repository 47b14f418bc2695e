/*
 * Keeps activities, their replies, tags, votes, task assignments and notifications in the shared
 * in-memory Database, and most public methods do their database work inside its SyncRoot lock.
 * Posting methods build a top-level activity and hand it to post, which stamps id, destination,
 * poster, time and a Sequence from the database counter, stores it, then raises mention and
 * follower notifications through notify. Replies take the same path through reply. Reads return
 * copies built by copyOf rather than the stored objects. ActivityCache picks the readable
 * top-level activities for feeds, views, subscriptions, tags and searches, and pages them newest
 * first by Sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Activities, their replies, tags, assignments and the notifications they raise.
    /// </summary>
    public class ActivityManager
    {
        /// <summary>
        /// How many activities or notifications a page holds.
        /// </summary>
        internal const int PageSize = 20;

        /// <summary>
        /// Shared store. The public methods read and change its collections inside lock
        /// (_database.SyncRoot), and the private helpers (copyOf, post, reply, remove, readable,
        /// notify) expect their caller to hold that lock already.
        /// </summary>
        readonly Database _database;

        internal ActivityManager(Database database)
        {
            _database = database;
            // The cache is handed this manager, so its lists reuse canRead and copyOf instead of
            // keeping access and copy rules of their own.
            Cache = new ActivityCache(database, this);
        }

        /// <summary>
        /// The lists and searches of activities.
        /// </summary>
        public ActivityCache Cache { get; private set; }

        /// <summary>
        /// The account of the current security context. The code treats null as anonymous:
        /// GetSingleActivity, DeleteActivity and readable check for null before they use its Id.
        /// </summary>
        static Account caller
        {
            get { return PulseContext.Current.SecurityContext.Account; }
        }

        /// <summary>
        /// A fresh FeedManager over the same database is built on each use, so nothing is kept
        /// between calls.
        /// </summary>
        FeedManager feeds
        {
            get { return new FeedManager(_database); }
        }

        #region Reading

        /// <summary>
        /// Access is judged on the destination feed in To, not on the activity itself. Replies copy
        /// their parent's To, so they get the parent's access. account defaults to the caller, and
        /// the final false is passed through to CanAccess unchanged.
        /// </summary>
        internal bool canRead(Activity stored, Account account = null)
        {
            return feeds.CanAccess(AccessLevel.Read, stored.To, account ?? caller, false);
        }

        /// <summary>
        /// A copy of the stored activity with its author, its replies and what refers to it.
        /// </summary>
        internal Activity copyOf(Activity stored, bool withReplies = true)
        {
            // The copy is made first so that the replies, counts and parents below are set on it
            // and the stored activity is left unchanged.
            var copy = Database.Copy(stored);
            // Swaps in the current account record for the snapshot taken at posting, and keeps
            // that snapshot when GetAccount returns null.
            copy.PostedBy = new AccountManager(_database).GetAccount(stored.PostedBy.Id) ?? stored.PostedBy;
            // Direct children only, oldest first by Sequence. With withReplies false, the lists
            // below come out empty and every count is zero, which is how nested copies stop
            // recursing.
            var children = withReplies ? _database.Activities.Values.Where(x => x.ParentId == stored.Id).OrderBy(x => x.Sequence).ToList() : new List<Activity>();
            var topLevel = copy as TopLevelActivity;
            if (topLevel != null)
            {
                // Likes, comments and shares are copied without their own replies. For a top-level
                // activity, the shares found here are the reshares whose ParentId points back at
                // it.
                topLevel.Likes = children.OfType<LikeActivity>().Select(x => (LikeActivity)copyOf(x, false)).ToList();
                topLevel.Comments = children.OfType<CommentActivity>().Select(x => (CommentActivity)copyOf(x, false)).ToList();
                topLevel.Shares = children.OfType<ShareActivity>().Select(x => (ShareActivity)copyOf(x, false)).ToList();
                // The totals count the loaded direct children, so an activity copied with
                // withReplies false reports 0.
                topLevel.TotalLikes = topLevel.Likes.Count();
                topLevel.TotalComments = topLevel.Comments.Count();
                // Every list whose Activities holds this id is attached as a ListSummary copy.
                topLevel.Lists = _database.Lists.Values.Where(x => x.Activities.Contains(stored.Id)).Select(x => (ListSummary)Database.Copy(x)).ToList();
            }
            var question = copy as QuestionActivity;
            if (question != null)
            {
                // Unlike the other replies, answers are copied with their own replies (the default
                // true), so each answer brings its likes, comments and vote totals.
                question.Answers = children.OfType<AnswerActivity>().Select(x => (AnswerActivity)copyOf(x)).ToList();
                question.TotalAnswers = question.Answers.Count();
            }
            var answer = copy as AnswerActivity;
            if (answer != null)
            {
                answer.Likes = children.OfType<LikeActivity>().Select(x => (LikeActivity)copyOf(x, false)).ToList();
                answer.Comments = children.OfType<CommentActivity>().Select(x => (CommentActivity)copyOf(x, false)).ToList();
                answer.TotalLikes = answer.Likes.Count();
                answer.TotalComments = answer.Comments.Count();
                // Votes are keyed by (answer id, account id) and hold +1 or -1. For example, votes
                // +1, +1 and -1 give TotalVotes 1, and CurrentAccountVote is the caller's value,
                // or 0 when the caller has not voted.
                var votes = _database.Votes.Where(x => x.Key.Item1 == stored.Id).ToList();
                answer.TotalVotes = votes.Sum(x => x.Value);
                answer.CurrentAccountVote = votes.Where(x => x.Key.Item2 == caller.Id).Select(x => x.Value).FirstOrDefault();
            }
            var task = copy as TaskActivity;
            if (task != null)
                task.ActivityAssignments = task.ActivityAssignments.Select(x => Database.Copy(x)).ToList();
            var share = copy as ShareActivity;
            // A share's ParentId names the reshared original, which is attached as Parent. The
            // lookup relies on remove, which deletes shares along with their original.
            if (share != null && share.ParentId != null)
                share.Parent = (TopLevelActivity)copyOf(_database.Activities[share.ParentId.Value], false);
            // Shares are excluded because they got their Parent above. For a comment, like or
            // answer, the activity replied to is copied without replies, and a parent that is no
            // longer stored leaves Parent unset.
            if (stored.ParentId != null && !(copy is ShareActivity) && _database.Activities.ContainsKey(stored.ParentId.Value))
            {
                var parent = copyOf(_database.Activities[stored.ParentId.Value], false);
                if (copy is CommentActivity)
                    ((CommentActivity)copy).Parent = parent;
                else if (copy is LikeActivity)
                    ((LikeActivity)copy).Parent = parent;
                else if (copy is AnswerActivity)
                    ((AnswerActivity)copy).Parent = parent;
            }
            return copy;
        }

        /// <summary>
        /// The activity, or null; throws Forbidden (AccessDenied when anonymous) when the caller may
        /// not read its feed, unless checkAccess is false.
        /// </summary>
        public Activity GetSingleActivity(Guid id, bool withReplies = true, bool? checkAccess = null)
        {
            lock (_database.SyncRoot)
            {
                Activity stored;
                if (!_database.Activities.TryGetValue(id, out stored))
                    return null;
                // A null checkAccess counts as true; only an explicit false skips the check.
                if (checkAccess != false && !canRead(stored))
                {
                    // Anonymous callers get AccessDenied and signed-in callers get Forbidden, so
                    // the two cases can be told apart.
                    if (caller == null)
                        throw new AccessDeniedPulseException();
                    throw new ForbiddenPulseException();
                }
                return copyOf(stored, withReplies);
            }
        }

        /// <summary>
        /// The same as GetSingleActivity with its defaults: replies included and access checked.
        /// </summary>
        public Activity GetActivityFull(Guid id)
        {
            return GetSingleActivity(id);
        }

        #endregion

        #region Posting

        /// <summary>
        /// Stores the activity as the caller's, posted now to the filter, and notifies the users it
        /// mentions and those who follow the filter.
        /// </summary>
        Guid post(TopLevelActivity activity, Guid feedFilterId, string activityType)
        {
            lock (_database.SyncRoot)
            {
                var filter = _database.FeedFilters[feedFilterId];
                activity.Id = Guid.NewGuid();
                // To is a snapshot of the filter and its feed's name at posting time. canRead, the
                // feed lists and the notification texts all read from it.
                activity.To = new ActivityFeedFilter { FeedFilterId = filter.FeedFilterId, FeedId = filter.FeedId, Name = filter.Name, Description = filter.Description, FeedName = feeds.GetFeed(filter.FeedId, null).Name };
                activity.PostedBy = Database.Copy(caller);
                activity.PostedUtc = DateTime.UtcNow;
                activity.ActivityType = activityType;
                // One shared counter orders activities and notifications alike. Paging, counts of
                // newer activities and result keys compare Sequence, not PostedUtc.
                activity.Sequence = ++_database.Sequence;
                _database.Activities[activity.Id] = activity;

                // Mentions are resolved to accounts and de-duplicated by Id through
                // AccountComparer, so an account named twice gets one notification.
                var mentioned = new TextMentionsParser().GetMentions(activity.Text, x => TextMentionsParser.GetUserAccount(x, new AccountManager(_database))).Distinct(new AccountComparer()).ToList();
                // Skips the poster, and any mentioned user who cannot read the destination feed.
                foreach (var user in mentioned.Where(x => x.Id != caller.Id && canRead(activity, x)))
                    notify(user.Id, NotificationFilter.Mention, caller.DisplayName + " mentioned you in " + activity.To.FeedName, activity);
                // Followers are the subscriptions to this exact filter that have Notifications
                // set.
                foreach (var follower in _database.Subscriptions.Where(x => x.FeedFilterId == feedFilterId && x.Notifications).Select(x => x.AccountId).ToList())
                {
                    // A follower who was also mentioned already got the Mention notice and does
                    // not get Post as well. For example, with followers A and B and a mention of
                    // B, A gets Post and B gets Mention.
                    if (follower != caller.Id && !mentioned.Any(x => x.Id == follower) && canRead(activity, _database.Accounts[follower]))
                        notify(follower, NotificationFilter.Post, caller.DisplayName + " posted in " + activity.To.FeedName, activity);
                }
                return activity.Id;
            }
        }

        /// <summary>
        /// A status update, or the share of an image, file or video of the service's.
        /// </summary>
        public Guid ShareText(string text, Guid feedFilterId, Guid? streamId = null, Guid? imageId = null, Guid? fileId = null, Guid? videoId = null, string sourceId = null, Guid? activityStreamId = null)
        {
            // Only one kind is posted. An image wins over a file, a file over a video, and with
            // none of them a plain status update is posted.
            if (imageId != null)
                return post(new ShareImageActivity { Text = text, ImageId = imageId.Value }, feedFilterId, "image");
            if (fileId != null)
            {
                PulseFile file;
                lock (_database.SyncRoot)
                {
                    // A file id that is not stored is tolerated: the share is still posted, with a
                    // null FileName.
                    _database.Files.TryGetValue(fileId.Value, out file);
                }
                return post(new ShareFileActivity { Text = text, FileId = fileId.Value, FileName = file == null ? null : file.Title }, feedFilterId, "file");
            }
            if (videoId != null)
            {
                // FileName comes from the original video; a null result leaves FileName null.
                var video = new FeedManager(_database).GetVideo(videoId.Value, 0, 0, VideoType.Original.ToString());
                return post(new ShareVideoActivity { Text = text, VideoId = videoId.Value, FileName = video == null ? null : video.FileName }, feedFilterId, "video");
            }
            return post(new StatusUpdateActivity { Text = text }, feedFilterId, "status");
        }

        /// <summary>
        /// Shares the original again, with the caller's text.
        /// </summary>
        public Guid ShareActivity(TopLevelActivity original, string text, Guid feedFilterId)
        {
            if (original == null)
                throw new NotFoundPulseException("The shared activity does not exist.");
            // The share points at the original through ParentId but is still posted as a top-level
            // activity. copyOf attaches the original as Parent, and remove deletes the share
            // together with it.
            return post(new ShareActivity { Text = text, ParentId = original.Id }, feedFilterId, "share");
        }

        /// <summary>
        /// A link, stored as given.
        /// </summary>
        public Guid ShareLink(string text, string link, string picture, Guid feedFilterId, string sourceId)
        {
            // A thumbnail is created only when a picture is given; otherwise ThumbnailId stays
            // null.
            return post(new ShareLinkActivity { Text = text, LinkUrl = link, ThumbnailId = picture == null ? null : feeds.CreateThumbnail(picture) }, feedFilterId, "link");
        }

        public Guid CreateQuestion(string text, string html, Guid feedFilterId)
        {
            return post(new QuestionActivity { Text = text, Html = html }, feedFilterId, "question");
        }

        public Guid ShareArticle(string title, string text, string html, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            return post(new ShareArticleActivity { Title = title, Text = text, Html = html }, feedFilterId, "article");
        }

        public Guid ShareTask(string title, string text, Importance importance, DateTime? dueUtc, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            // Assignments start as an empty list, so CreateActivityAssignments, matches and copyOf
            // can use it without a null check.
            return post(new TaskActivity { Title = title, Text = text, Importance = importance, DueUtc = dueUtc, ActivityAssignments = new List<ActivityAssignmentItem>() }, feedFilterId, "task");
        }

        /// <summary>
        /// That the subject did the verb (to the direct object).
        /// </summary>
        public Guid ShareAction(IHasFeed subject, Verb verb, IHasFeed directObject, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            // The activity type is the verb's name rather than a fixed word.
            return post(new ActionActivity { Subject = subject, Verb = verb, DirectObject = directObject }, feedFilterId, verb.Name);
        }

        /// <summary>
        /// A text from an outside system, which may name the poster, the referenced account and the
        /// stream posted to.
        /// </summary>
        public Guid ShareCustomActivity(string text, Guid feedFilterId, Guid? referencedAccountId, string sourceId)
        {
            // ReferencedAccount is looked up only when an id is given, and is left null otherwise.
            return post(new CustomActivity { Text = text, ReferencedAccount = referencedAccountId == null ? null : new AccountManager(_database).GetAccount(referencedAccountId.Value) },
                        feedFilterId, "custom");
        }

        /// <summary>
        /// Tags the activity with the list.
        /// </summary>
        public void AddToList(Activity activity, ListSummary list)
        {
            lock (_database.SyncRoot)
            {
                // Adding is idempotent, so repeated calls leave a single entry for the activity.
                var activities = _database.Lists[list.Id].Activities;
                if (!activities.Contains(activity.Id))
                    activities.Add(activity.Id);
            }
        }

        /// <summary>
        /// Makes the named tags, made if missing, the activity's only tags.
        /// </summary>
        public void SetActivityLists(Activity activity, IEnumerable<string> names)
        {
            lock (_database.SyncRoot)
            {
                // Names are resolved or created first. Then the id is removed from every list and
                // added back only to the named ones. For example, tags {A, B} set to [B, C] leave
                // B and C, and a name given twice still yields one entry.
                var lists = names.Select(x => feeds.CreateOrGetList(x).Id).ToList();
                foreach (var list in _database.Lists.Values)
                {
                    list.Activities.Remove(activity.Id);
                    if (lists.Contains(list.Id))
                        list.Activities.Add(activity.Id);
                }
            }
        }

        #endregion

        #region Changing

        /// <summary>
        /// Throws unless the caller posted the activity or may change its feed.
        /// </summary>
        void demandChange(Activity stored)
        {
            // The poster may always change the activity; anyone else needs Change access on its
            // destination feed.
            if (stored.PostedBy.Id != caller.Id && !feeds.CanAccess(AccessLevel.Change, stored.To))
                throw new ForbiddenPulseException();
        }

        /// <summary>
        /// Saves the activity's text and the fields of its kind.
        /// </summary>
        public void UpdateActivity(Activity activity)
        {
            lock (_database.SyncRoot)
            {
                Activity stored;
                if (!_database.Activities.TryGetValue(activity.Id, out stored))
                    throw new NotFoundPulseException("The activity does not exist.");
                demandChange(stored);
                // Text is copied for every kind. The kind-specific fields are chosen by the stored
                // activity's type, and the incoming object is cast to that same type, so it has to
                // be of the stored kind.
                stored.Text = activity.Text;
                if (stored is ShareArticleActivity)
                {
                    ((ShareArticleActivity)stored).Html = ((ShareArticleActivity)activity).Html;
                    ((ShareArticleActivity)stored).Title = ((ShareArticleActivity)activity).Title;
                }
                else if (stored is QuestionActivity)
                    ((QuestionActivity)stored).Html = ((QuestionActivity)activity).Html;
                else if (stored is TaskActivity)
                {
                    // Completion fields are overwritten too, so passing a task with a null
                    // CompletedUtc reopens it.
                    var task = (TaskActivity)activity;
                    ((TaskActivity)stored).Title = task.Title;
                    ((TaskActivity)stored).DueUtc = task.DueUtc;
                    ((TaskActivity)stored).Importance = task.Importance;
                    ((TaskActivity)stored).CompletedUtc = task.CompletedUtc;
                    ((TaskActivity)stored).CompletedBy = task.CompletedBy;
                }
            }
        }

        /// <summary>
        /// Deletes the activity with its replies and reshares, and what refers to them.
        /// </summary>
        public void DeleteActivity(Guid id)
        {
            lock (_database.SyncRoot)
            {
                Activity stored;
                if (!_database.Activities.TryGetValue(id, out stored))
                    throw new NotFoundPulseException("The activity does not exist.");
                // This check comes before demandChange, which reads caller.Id.
                if (caller == null)
                    throw new AccessDeniedPulseException();
                demandChange(stored);
                remove(stored);
            }
        }

        /// <summary>
        /// Recursive. Children go first (comments, likes, answers with their own replies, and
        /// shares), then the activity itself and every reference to it in lists, read-later sets,
        /// notifications, activity subscriptions and votes.
        /// </summary>
        void remove(Activity activity)
        {
            // ToList takes a snapshot of the children, because the recursion removes entries from
            // Activities while the loop runs.
            foreach (var child in _database.Activities.Values.Where(x => x.ParentId == activity.Id).ToList())
                remove(child);
            _database.Activities.Remove(activity.Id);
            foreach (var list in _database.Lists.Values)
                list.Activities.Remove(activity.Id);
            foreach (var saved in _database.ReadLater.Values)
                saved.Remove(activity.Id);
            _database.Notifications.RemoveAll(x => x.ActivityId == activity.Id);
            _database.ActivitySubscriptions.RemoveWhere(x => x.Item2 == activity.Id);
            // Vote keys are collected first for the same reason: the dictionary is changed inside
            // the loop.
            foreach (var vote in _database.Votes.Keys.Where(x => x.Item1 == activity.Id).ToList())
                _database.Votes.Remove(vote);
        }

        #endregion

        #region Replies, subscriptions, tasks

        /// <summary>
        /// The stored activity the caller may read; throws NotFound, Forbidden or AccessDenied.
        /// </summary>
        Activity readable(Guid id)
        {
            // Checks run in a fixed order: NotFound, then AccessDenied for an anonymous caller,
            // then Forbidden.
            Activity stored;
            if (!_database.Activities.TryGetValue(id, out stored))
                throw new NotFoundPulseException("The activity does not exist.");
            if (caller == null)
                throw new AccessDeniedPulseException();
            if (!canRead(stored))
                throw new ForbiddenPulseException();
            return stored;
        }

        /// <summary>
        /// Stores the caller's reply under the parent and notifies the authors above it, the
        /// followers of its activity and the users it mentions, of the reply.
        /// </summary>
        Guid reply(Activity reply, Activity parent, NotificationFilter kind, string verb, string activityType)
        {
            // Only one level up is followed. For a comment on an answer, top is the question; for
            // a reply to a top-level activity, top is that activity.
            var top = parent.ParentId == null ? parent : _database.Activities[parent.ParentId.Value];
            reply.Id = Guid.NewGuid();
            reply.ParentId = parent.Id;
            // Replies share the parent's destination, so canRead and the feed filters treat them
            // like the parent.
            reply.To = parent.To;
            reply.PostedBy = Database.Copy(caller);
            reply.PostedUtc = DateTime.UtcNow;
            reply.ActivityType = activityType;
            reply.Sequence = ++_database.Sequence;
            _database.Activities[reply.Id] = reply;

            // Mentions are kept as plain ids. The list only serves membership tests and is
            // de-duplicated in the loop below.
            var mentioned = new TextMentionsParser().GetMentions(reply.Text, x => TextMentionsParser.GetUserAccount(x, new AccountManager(_database))).Select(x => x.Id).ToList();
            // Readability is judged against top, the activity the thread belongs to.
            foreach (var user in mentioned.Distinct().Where(x => x != caller.Id && canRead(top, _database.Accounts[x])))
                notify(user, NotificationFilter.Mention, caller.DisplayName + " mentioned you in " + top.To.FeedName, reply);
            // Candidates are the author of top, the author of the parent, and the accounts
            // subscribed to top. Subscriptions to the parent reply itself are not consulted.
            var followers = new[] { top.PostedBy.Id, parent.PostedBy.Id }.Concat(_database.ActivitySubscriptions.Where(x => x.Item2 == top.Id).Select(x => x.Item1));
            // Distinct gives one notice per account. The caller, mentioned users, unknown ids and
            // anyone who cannot read top are dropped. The text names top by its Text, or by its
            // type when Text is null, for example DisplayName + " commented on Hello".
            foreach (var follower in followers.Distinct().Where(x => x != caller.Id && !mentioned.Contains(x) && _database.Accounts.ContainsKey(x) && canRead(top, _database.Accounts[x])))
                notify(follower, kind, caller.DisplayName + " " + verb + " " + (top.Text ?? top.ActivityType), reply);
            return reply.Id;
        }

        /// <summary>
        /// A comment on an activity or an answer.
        /// </summary>
        public Guid AddComment(Guid activityId, string text, string sourceId)
        {
            lock (_database.SyncRoot)
            {
                // A comment may go on any readable activity, including an answer; top then
                // resolves to the question.
                return reply(new CommentActivity { Text = text }, readable(activityId), NotificationFilter.Comment, "commented on", "comment");
            }
        }

        public Guid CreateAnswer(Guid questionId, string text, string sourceId)
        {
            lock (_database.SyncRoot)
            {
                var question = readable(questionId);
                // A readable activity that is not a question is reported as NotFound.
                if (!(question is QuestionActivity))
                    throw new NotFoundPulseException("The activity is not a question.");
                return reply(new AnswerActivity { Text = text }, question, NotificationFilter.Answer, "answered", "answer");
            }
        }

        /// <summary>
        /// The caller's vote on the answer: one per account; the same vote again throws
        /// Duplicate, the other one replaces it.
        /// </summary>
        public void CreateActivityVote(Guid answerId, bool up, string sourceId)
        {
            lock (_database.SyncRoot)
            {
                if (!(readable(answerId) is AnswerActivity))
                    throw new NotFoundPulseException("The activity is not an answer.");
                var key = Tuple.Create(answerId, caller.Id);
                int vote;
                // Casting the same vote again throws. The opposite vote overwrites the stored one;
                // for example, a stored -1 with up true becomes +1. This keeps one entry per
                // (answer, account).
                if (_database.Votes.TryGetValue(key, out vote) && vote == (up ? 1 : -1))
                    throw new DuplicateActionPulseException();
                _database.Votes[key] = up ? 1 : -1;
            }
        }

        public void DeleteActivityVote(Guid answerId)
        {
            lock (_database.SyncRoot)
            {
                // Called for its checks: it throws when the answer is missing or the caller cannot
                // read it.
                readable(answerId);
                // NoAction when the caller has no vote on this answer.
                if (!_database.Votes.Remove(Tuple.Create(answerId, caller.Id)))
                    throw new NoActionPulseException();
            }
        }

        public void CreateLike(Guid activityId, string sourceId)
        {
            lock (_database.SyncRoot)
            {
                var liked = readable(activityId);
                // One like per account per activity. It is found by scanning every stored
                // activity.
                if (_database.Activities.Values.Any(x => x is LikeActivity && x.ParentId == activityId && x.PostedBy.Id == caller.Id))
                    throw new DuplicateActionPulseException();
                // Likes go through reply like comments, so the authors and subscribers are
                // notified.
                reply(new LikeActivity(), liked, NotificationFilter.Like, "likes", "like");
            }
        }

        public void DeleteLike(Guid activityId, Guid accountId)
        {
            lock (_database.SyncRoot)
            {
                readable(activityId);
                // Removes the like of the given account, which need not be the caller. remove also
                // deletes the notifications that point at the like.
                var like = _database.Activities.Values.FirstOrDefault(x => x is LikeActivity && x.ParentId == activityId && x.PostedBy.Id == accountId);
                if (like == null)
                    throw new NoActionPulseException();
                remove(like);
            }
        }

        /// <summary>
        /// The account (the caller when null) gets the notifications of the activity's replies.
        /// </summary>
        public void SubscribeToActivity(Guid activityId, Guid? accountId = null)
        {
            lock (_database.SyncRoot)
            {
                readable(activityId);
                // Add reports false when the (account, activity) pair is already present, and that
                // case becomes Duplicate.
                if (!_database.ActivitySubscriptions.Add(Tuple.Create(accountId ?? caller.Id, activityId)))
                    throw new DuplicateActionPulseException();
            }
        }

        public void UnsubscribeFromActivity(Guid activityId, Guid? accountId = null)
        {
            lock (_database.SyncRoot)
            {
                // Removing a pair that is not present throws NoAction; this path reads no
                // activity.
                if (!_database.ActivitySubscriptions.Remove(Tuple.Create(accountId ?? caller.Id, activityId)))
                    throw new NoActionPulseException();
            }
        }

        /// <summary>
        /// Puts the activity in the caller's read-later set, or takes it out.
        /// </summary>
        public void ReadLater(Guid activityId, bool readLater)
        {
            lock (_database.SyncRoot)
            {
                readable(activityId);
                List<Guid> saved;
                // The caller's read-later list is created on first use.
                if (!_database.ReadLater.TryGetValue(caller.Id, out saved))
                    _database.ReadLater[caller.Id] = saved = new List<Guid>();
                // Removing before the optional Add keeps at most one entry, and moves a re-saved
                // activity to the end.
                saved.Remove(activityId);
                if (readLater)
                    saved.Add(activityId);
            }
        }

        /// <summary>
        /// The stored task the caller may read.
        /// </summary>
        TaskActivity readableTask(Guid activityId)
        {
            var task = readable(activityId) as TaskActivity;
            if (task == null)
                throw new NotFoundPulseException("The activity is not a task.");
            return task;
        }

        /// <summary>
        /// Assigns the task to those of the accounts it is not assigned to yet, and tells them.
        /// </summary>
        public void CreateActivityAssignments(TaskActivity task, Account assignedBy, DateTime assignedUtc, List<Account> assignedTo)
        {
            lock (_database.SyncRoot)
            {
                var stored = readableTask(task.Id);
                // Accounts that already have an assignment on the stored task are skipped.
                foreach (var account in assignedTo.Where(x => !stored.ActivityAssignments.Any(y => y.AssignedToAccountId == x.Id)).ToList())
                {
                    stored.ActivityAssignments.Add(new ActivityAssignmentItem { Id = Guid.NewGuid(), AssignedToAccountId = account.Id, AssignedToAccount = Database.Copy(account), AssignedByAccount = Database.Copy(assignedBy) });
                    // Self-assignment is not notified. The notice names assignedBy, while notify
                    // records the caller as actor.
                    if (account.Id != caller.Id)
                        notify(account.Id, NotificationFilter.Task, assignedBy.DisplayName + " assigned you " + (task.Title ?? task.Text), stored);
                }
            }
        }

        public IEnumerable<ActivityAssignmentItem> ListActivityAssignments(Guid activityId)
        {
            lock (_database.SyncRoot)
            {
                // Returns the copies made by copyOf, not the stored items.
                return ((TaskActivity)copyOf(readableTask(activityId), false)).ActivityAssignments;
            }
        }

        /// <summary>
        /// The account accepts or declines its assignment to the task.
        /// </summary>
        public void UpdateActivityAssignment(Guid activityId, Guid accountId, bool accepted)
        {
            lock (_database.SyncRoot)
            {
                // Only the first assignment for the account is changed.
                var assignment = readableTask(activityId).ActivityAssignments.FirstOrDefault(x => x.AssignedToAccountId == accountId);
                if (assignment == null)
                    throw new NotFoundPulseException("You are not assigned to this task.");
                assignment.Accepted = accepted;
            }
        }

        public void DeleteActivityAssignment(Guid assignmentId, Guid activityId, Account assignedTo)
        {
            lock (_database.SyncRoot)
            {
                // Matches by assignment id; an unknown id changes nothing and raises no error.
                readableTask(activityId).ActivityAssignments.RemoveAll(x => x.Id == assignmentId);
            }
        }

        /// <summary>
        /// Marks the task done by the account (unless it is done already), or not done.
        /// </summary>
        public void UpdateActivityTask(Guid activityId, Guid accountId, bool completed)
        {
            lock (_database.SyncRoot)
            {
                var task = readableTask(activityId);
                // Reopening clears both fields. Completing a task that is already completed keeps
                // the first completion time and account.
                if (!completed)
                {
                    task.CompletedUtc = null;
                    task.CompletedBy = null;
                }
                else if (task.CompletedUtc == null)
                {
                    task.CompletedUtc = DateTime.UtcNow;
                    task.CompletedBy = new AccountManager(_database).GetAccount(accountId);
                }
            }
        }

        /// <summary>
        /// Whether the task is in the filter's state for the account.
        /// </summary>
        internal static bool matches(TaskActivity task, TaskFilter filter, Guid accountId)
        {
            // AssignedByMe means the task was posted by the account. Overdue needs a past DueUtc,
            // and a null DueUtc compares false. Any other filter, None included, matches every
            // task.
            switch (filter)
            {
                case TaskFilter.AssignedToMe: return task.ActivityAssignments.Any(x => x.AssignedToAccountId == accountId);
                case TaskFilter.AssignedByMe: return task.PostedBy.Id == accountId;
                case TaskFilter.Completed: return task.CompletedUtc != null;
                case TaskFilter.Incomplete: return task.CompletedUtc == null;
                case TaskFilter.Overdue: return task.CompletedUtc == null && task.DueUtc < DateTime.UtcNow;
                default: return true;
            }
        }

        /// <summary>
        /// The share of done tasks, in percent, among the tasks the caller may read on the user's
        /// stream (posted there or assigned to the user), under the tag or in the feed filter;
        /// narrowed by the filter ("" for all) and to those with one of the tags (ids of the tags or
        /// their streams, comma separated; "" for any).
        /// </summary>
        public int GetTaskCompletionPercentage(Guid callerId, Guid? accountId, Guid? listId, Guid? feedFilterId, string taskFilter, string tagIds)
        {
            // An empty string means no filter. Other names are parsed ignoring case, and a name
            // that is not in TaskFilter makes Enum.Parse throw.
            var filter = taskFilter == "" ? TaskFilter.None : (TaskFilter)Enum.Parse(typeof(TaskFilter), taskFilter, true);
            // Empty entries are skipped, and each remaining entry has to parse as a Guid.
            var ids = tagIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => new Guid(x)).ToList();
            lock (_database.SyncRoot)
            {
                // A tag matches either by its own id or by its FeedId, and each matched tag
                // contributes its set of activity ids.
                var tags = _database.Lists.Values.Where(x => ids.Contains(x.Id) || ids.Contains(x.FeedId)).Select(x => x.Activities).ToList();
                // With a feed filter the candidates are the cache's readable activities for that
                // filter; otherwise they are every readable task.
                var tasks = feedFilterId != null ? Cache.inFilter(_database.FeedFilters[feedFilterId.Value]).OfType<TaskActivity>()
                                                 : _database.Activities.Values.OfType<TaskActivity>().Where(x => canRead(x));
                // accountId takes precedence over listId. The account's scope is the tasks posted
                // to its feed plus the tasks assigned to it.
                if (accountId != null)
                    tasks = tasks.Where(x => x.To.FeedId == _database.Accounts[accountId.Value].FeedId || x.ActivityAssignments.Any(y => y.AssignedToAccountId == accountId));
                else if (listId != null)
                    tasks = tasks.Where(x => _database.Lists[listId.Value].Activities.Contains(x.Id));
                // The task filter is judged for callerId, not for the account in the security
                // context. With no tag ids, tags is empty and every task passes.
                var scope = tasks.Where(x => matches(x, filter, callerId) && (tags.Count == 0 || tags.Any(y => y.Contains(x.Id)))).ToList();
                // Integer percentage, rounded down. For example, 2 done out of 3 gives 200 / 3 =
                // 66. An empty scope returns 0 instead of dividing by zero.
                return scope.Count == 0 ? 0 : scope.Count(x => x.CompletedUtc != null) * 100 / scope.Count;
            }
        }

        /// <summary>
        /// The readable questions whose text holds the phrase, newest first.
        /// </summary>
        public IEnumerable<ActivitySummary> FindQuestions(string phrase)
        {
            lock (_database.SyncRoot)
            {
                // Each result is copied in full with copyOf to fill the answer, like and comment
                // counts of the summary.
                return _database.Activities.Values.OfType<QuestionActivity>().Where(x => ActivityCache.matches(x, phrase) && canRead(x)).OrderByDescending(x => x.Sequence)
                                .Select(x => (QuestionActivity)copyOf(x)).Select(x => new QuestionActivitySummary
                                {
                                    Id = x.Id, To = x.To, ActivityType = x.ActivityType, Text = x.Text, PostedBy = x.PostedBy, PostedUtc = x.PostedUtc,
                                    TotalLikes = x.TotalLikes, TotalComments = x.TotalComments, Lists = x.Lists, TotalAnswers = x.TotalAnswers
                                }).ToList();
            }
        }

        #endregion

        #region Pending counts

        /// <summary>
        /// How many of the activities are newer than the one whose id is given (none without one).
        /// </summary>
        long countNewer(IEnumerable<Activity> activities, string after)
        {
            Guid afterId;
            Activity newest;
            // after has to be the id of a stored activity. An unparseable or unknown id gives 0,
            // not the full count.
            if (!Guid.TryParse(after, out afterId) || !_database.Activities.TryGetValue(afterId, out newest))
                return 0;
            // For example, if after has Sequence 40 and the candidates have 38, 41 and 45, the
            // result is 2.
            return activities.Count(x => x.Sequence > newest.Sequence);
        }

        public long CountNewActivitiesFromFeedView(Guid feedViewId, string after)
        {
            lock (_database.SyncRoot)
            {
                // Counts over the readable top-level activities of the view's filters and feeds.
                return countNewer(Cache.inView(feeds.GetFeedView(feedViewId)), after);
            }
        }

        public long CountNewActivitiesFromSubscriptions(Account account, string after)
        {
            lock (_database.SyncRoot)
            {
                // Counts over the account's subscriptions; readability is still judged for the
                // caller.
                return countNewer(Cache.fromSubscriptions(account), after);
            }
        }

        public long CountNewActivitiesForFeedFilter(IFeedFilter feedFilter, string after)
        {
            lock (_database.SyncRoot)
            {
                // Counts over the readable top-level activities the filter selects.
                return countNewer(Cache.inFilter(feedFilter), after);
            }
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Notifies the account of the activity, unless it turned that kind off.
        /// </summary>
        internal void notify(Guid accountId, NotificationFilter kind, string text, Activity activity)
        {
            NotificationSetting setting;
            // Nothing is stored when the account has a setting that turns off everything or this
            // kind. With no setting, every kind is delivered. A kind with no switch of its own
            // here is stopped only by Disabled.
            if (_database.NotificationSettings.TryGetValue(accountId, out setting) &&
                (setting.Disabled || (kind == NotificationFilter.Mention && setting.MentionDisabled) || (kind == NotificationFilter.Post && setting.PostDisabled) ||
                 (kind == NotificationFilter.Comment && setting.CommentDisabled) || (kind == NotificationFilter.Like && setting.LikeDisabled) ||
                 (kind == NotificationFilter.Answer && setting.AnswerDisabled) || (kind == NotificationFilter.Invite && setting.InviteDisabled) ||
                 (kind == NotificationFilter.Task && setting.TaskDisabled)))
                return;
            // The actor is always the caller. Each notice takes the next shared Sequence, which
            // the paging keys compare.
            _database.Notifications.Add(new Notification
            {
                Id = Guid.NewGuid(), AccountId = accountId, Kind = kind, Text = text, CreatedUtc = DateTime.UtcNow, ActorId = caller.Id,
                ActivityId = activity == null ? (Guid?)null : activity.Id, Sequence = ++_database.Sequence
            });
        }

        IEnumerable<Notification> unreadOf(NotificationFilter filter)
        {
            // All matches every kind; any other filter keeps only notices of that kind.
            return _database.Notifications.Where(x => x.AccountId == caller.Id && !x.IsRead && (filter == NotificationFilter.All || x.Kind == filter));
        }

        /// <summary>
        /// A page of notifications, newest first, with the keys of its ends.
        /// </summary>
        NotificationSet page(IEnumerable<Notification> notifications)
        {
            // rows is materialised once, so the page, its keys and its count all come from the
            // same list.
            var rows = notifications.ToList();
            var accounts = new AccountManager(_database);
            var page = rows.Select(x =>
            {
                var copy = Database.Copy(x);
                copy.Actor = accounts.GetAccount(x.ActorId);
                // A notification whose activity id is not stored gets a null Activity.
                copy.Activity = x.ActivityId == null || !_database.Activities.ContainsKey(x.ActivityId.Value) ? null : copyOf(_database.Activities[x.ActivityId.Value]);
                return copy;
            }).ToList();
            // Rows arrive newest first, so NextResultKey is the highest Sequence and
            // PreviousResultKey the lowest. For example, sequences 90, 85 and 70 give Next "90"
            // and Previous "70". IsFullPage compares with PageSize.
            return new NotificationSet
            {
                Notifications = page,
                NextResultKey = rows.Count == 0 ? null : rows.First().Sequence.ToString(),
                PreviousResultKey = rows.Count == 0 ? null : rows.Last().Sequence.ToString(),
                IsFullPage = rows.Count == PageSize
            };
        }

        /// <summary>
        /// The caller's newest unread notifications, those after the key when one is given.
        /// </summary>
        public NotificationSet ListRecentUnreadNotifications(NotificationFilter filter, string after, int count)
        {
            lock (_database.SyncRoot)
            {
                // No key means 0, which selects every unread notice. Any other value has to parse
                // as a long.
                long key = after == null ? 0 : long.Parse(after);
                // From the notices newer than the key, the newest count are taken.
                return page(unreadOf(filter).Where(x => x.Sequence > key).OrderByDescending(x => x.Sequence).Take(count));
            }
        }

        /// <summary>
        /// The caller's unread notifications before the key, newest first.
        /// </summary>
        public NotificationSet ListPreviousUnreadNotifications(NotificationFilter filter, string before, int count)
        {
            lock (_database.SyncRoot)
            {
                // before is required and has to parse as a long; only older notices are taken.
                long key = long.Parse(before);
                return page(unreadOf(filter).Where(x => x.Sequence < key).OrderByDescending(x => x.Sequence).Take(count));
            }
        }

        public int GetUnreadNotificationCount()
        {
            lock (_database.SyncRoot)
            {
                return unreadOf(NotificationFilter.All).Count();
            }
        }

        /// <summary>
        /// Marks all the caller's notifications read or unread.
        /// </summary>
        public void ClearNotifications(bool notificationsRead)
        {
            lock (_database.SyncRoot)
            {
                // Changes every notification the caller owns, whatever its kind.
                foreach (var notification in _database.Notifications.Where(x => x.AccountId == caller.Id))
                    notification.IsRead = notificationsRead;
            }
        }

        public void ClearNotification(Guid id, bool isRead)
        {
            lock (_database.SyncRoot)
            {
                // Only the caller's own notices match, so another account's id is reported as not
                // found.
                var notification = _database.Notifications.FirstOrDefault(x => x.Id == id && x.AccountId == caller.Id);
                if (notification == null)
                    throw new NotFoundPulseException("The notification does not exist.");
                notification.IsRead = isRead;
            }
        }

        #endregion
    }

    /// <summary>
    /// Treats two accounts as equal when their Ids match. post uses it to de-duplicate mentioned
    /// accounts.
    /// </summary>
    class AccountComparer : IEqualityComparer<Account>
    {
        public bool Equals(Account x, Account y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Account obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    /// <summary>
    /// Pages of the activities the caller may read, newest first.
    /// </summary>
    public class ActivityCache
    {
        readonly Database _database;
        readonly ActivityManager _activities;

        internal ActivityCache(Database database, ActivityManager activities)
        {
            _database = database;
            _activities = activities;
        }

        /// <summary>
        /// Every list starts here: the stored top-level activities the current caller can read, in
        /// no set order. Replies never appear directly.
        /// </summary>
        IEnumerable<Activity> topLevel
        {
            get { return _database.Activities.Values.Where(x => x is TopLevelActivity && _activities.canRead(x)); }
        }

        internal IEnumerable<Activity> inFilter(IFeedFilter filter)
        {
            var stored = _database.FeedFilters[filter.FeedFilterId];
            // The save-for-later filter lists the read-later set of the account that owns the
            // filter's feed. First throws when no account has that feed, and an account with no
            // set gets an empty result.
            if (stored.Type == FeedType.GeneratedSaveForLater)
            {
                var account = _database.Accounts.Values.First(x => x.FeedId == stored.FeedId);
                List<Guid> saved;
                return _database.ReadLater.TryGetValue(account.Id, out saved) ? topLevel.Where(x => saved.Contains(x.Id)) : new Activity[0];
            }
            // Other filters match by filter id. A Primary filter also takes everything posted to
            // any filter of its feed.
            return topLevel.Where(x => x.To.FeedFilterId == filter.FeedFilterId || (stored.Type == FeedType.Primary && x.To.FeedId == filter.FeedId));
        }

        internal IEnumerable<Activity> inView(FeedView view)
        {
            // Null entries are ignored. An activity matches by filter id or by feed, so any filter
            // in a view brings in its whole feed.
            var filters = view.Feeds.Where(x => x != null).ToList();
            return topLevel.Where(x => filters.Any(y => x.To.FeedFilterId == y.FeedFilterId || x.To.FeedId == y.FeedId));
        }

        /// <summary>
        /// The activities of the filters the account follows, and those it follows one by one.
        /// </summary>
        internal IEnumerable<Activity> fromSubscriptions(Account account)
        {
            // Followed filters match by filter id or by whole feed, as in inView. Activities the
            // account subscribed to one by one are added to that. Readability is still judged for
            // the current caller through topLevel.
            var filters = _database.Subscriptions.Where(x => x.AccountId == account.Id).Select(x => _database.FeedFilters[x.FeedFilterId]).ToList();
            return topLevel.Where(x => filters.Any(y => x.To.FeedFilterId == y.FeedFilterId || x.To.FeedId == y.FeedId) ||
                                       _database.ActivitySubscriptions.Contains(Tuple.Create(account.Id, x.Id)));
        }

        /// <summary>
        /// The tasks among the activities that are in the filter's state for the caller; all the
        /// activities without a filter.
        /// </summary>
        static IEnumerable<Activity> tasksIn(IEnumerable<Activity> activities, TaskFilter filter)
        {
            // None passes every activity through. Any other filter keeps only the tasks matching
            // it for the current account.
            return filter == TaskFilter.None ? activities : activities.OfType<TaskActivity>().Where(x => ActivityManager.matches(x, filter, PulseContext.Current.SecurityContext.Account.Id));
        }

        /// <summary>
        /// One page, newest first.
        /// </summary>
        ActivitySet page(IEnumerable<Activity> activities, int index)
        {
            lock (_database.SyncRoot)
            {
                // index is a page number, so index 2 skips 40 rows and takes 20. Only the selected
                // rows are copied. lock is re-entrant, so callers that already hold SyncRoot can
                // call in.
                var rows = activities.OrderByDescending(x => x.Sequence).Skip(index * ActivityManager.PageSize).Take(ActivityManager.PageSize).Select(x => _activities.copyOf(x)).ToList();
                return new ActivitySet { Activities = rows, IsFullPage = rows.Count == ActivityManager.PageSize };
            }
        }

        public ActivitySet ListMyActivitiesFromSubscriptions(ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            lock (_database.SyncRoot)
            {
                // max is used as the page index.
                return page(tasksIn(fromSubscriptions(PulseContext.Current.SecurityContext.Account), taskFilter), max);
            }
        }

        public ActivitySet ListFeedActivities(IFeedFilter feedFilter, ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            lock (_database.SyncRoot)
            {
                return page(tasksIn(inFilter(feedFilter), taskFilter), max);
            }
        }

        /// <summary>
        /// The activities that mention the account.
        /// </summary>
        public ActivitySet ListActivitiesFromMentions(Account account, ActivityFilter filter, TaskFilter taskFilter, int max)
        {
            lock (_database.SyncRoot)
            {
                var parser = new TextMentionsParser();
                var accounts = new AccountManager(_database);
                // Every readable activity's text is parsed again for mentions on each call.
                return page(tasksIn(topLevel.Where(x => parser.GetMentions(x.Text, y => TextMentionsParser.GetUserAccount(y, accounts)).Any(y => y.Id == account.Id)), taskFilter), max);
            }
        }

        /// <summary>
        /// The most liked and commented activities of the site.
        /// </summary>
        public ActivitySet ListActivitiesFromTopNews()
        {
            lock (_database.SyncRoot)
            {
                // Every readable activity is copied to count its likes and comments before
                // sorting. Ties go newest first, and only the first PageSize are returned.
                var rows = topLevel.Select(x => (TopLevelActivity)_activities.copyOf(x)).OrderByDescending(x => x.TotalLikes + x.TotalComments).ThenByDescending(x => x.Sequence)
                                   .Take(ActivityManager.PageSize).ToList();
                return new ActivitySet { Activities = rows, IsFullPage = rows.Count == ActivityManager.PageSize };
            }
        }

        public ActivitySet ListActivitiesFromFeedView(FeedView feedView, ActivityFilter filter, TaskFilter taskFilter, int max)
        {
            lock (_database.SyncRoot)
            {
                return page(tasksIn(inView(feedView), taskFilter), max);
            }
        }

        /// <summary>
        /// The activities tagged with the list, posted to its feeds, or naming its phrases.
        /// </summary>
        public ActivitySet ListListActivities(ListSummary list, ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            lock (_database.SyncRoot)
            {
                var stored = _database.Lists[list.Id];
                // An activity belongs in three ways: it is tagged with the list, it is posted to
                // one of the list's filters, or its text holds one of the list's searches,
                // ignoring case.
                return page(tasksIn(topLevel.Where(x => stored.Activities.Contains(x.Id) || stored.Feeds.Any(y => y.FeedFilterId == x.To.FeedFilterId) ||
                                                        stored.Searches.Any(y => x.Text != null && x.Text.IndexOf(y, StringComparison.CurrentCultureIgnoreCase) >= 0)), taskFilter), max);
            }
        }

        /// <summary>
        /// Questions: all, the caller's, unanswered, untagged, or those of followed feeds.
        /// </summary>
        public ActivitySet ListQuestionActivities(int max, QuestionsActivityView view)
        {
            lock (_database.SyncRoot)
            {
                var account = PulseContext.Current.SecurityContext.Account;
                var questions = topLevel.OfType<QuestionActivity>();
                // My keeps the caller's own questions, Unanswered those with no answer child,
                // Uncategorized those in no list, and Followed those in the caller's
                // subscriptions. Any other view keeps all questions.
                if (view == QuestionsActivityView.My)
                    questions = questions.Where(x => x.PostedBy.Id == account.Id);
                else if (view == QuestionsActivityView.Unanswered)
                    questions = questions.Where(x => !_database.Activities.Values.Any(y => y is AnswerActivity && y.ParentId == x.Id));
                else if (view == QuestionsActivityView.Uncategorized)
                    questions = questions.Where(x => !_database.Lists.Values.Any(y => y.Activities.Contains(x.Id)));
                else if (view == QuestionsActivityView.Followed)
                    questions = questions.Where(x => fromSubscriptions(account).Contains(x));
                // max is the page index, as in the other lists.
                return page(questions, max);
            }
        }

        /// <summary>
        /// Whether the activity's text or title holds the phrase.
        /// </summary>
        internal static bool matches(Activity activity, string phrase)
        {
            // A null phrase becomes empty, and an empty phrase matches every activity with a
            // non-null text or article title, because IndexOf of "" returns 0.
            phrase = (phrase ?? "").Trim();
            return (activity.Text != null && activity.Text.IndexOf(phrase, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
                   (activity is ShareArticleActivity && ((ShareArticleActivity)activity).Title != null &&
                    ((ShareArticleActivity)activity).Title.IndexOf(phrase, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// The first page of the readable activities that hold the phrase, in the filter when one
        /// is given.
        /// </summary>
        public ActivitySet FindActivities(Account account, string phrase, Guid? feedFilterId = null)
        {
            lock (_database.SyncRoot)
            {
                // Without a filter, the search covers every readable top-level activity.
                var activities = feedFilterId == null ? topLevel : inFilter(_database.FeedFilters[feedFilterId.Value]);
                return page(activities.Where(x => matches(x, phrase)), 0);
            }
        }

        /// <summary>
        /// The first page of the activities that hold the phrase among the caller's subscriptions
        /// (on its own stream) or in the filter.
        /// </summary>
        public ActivitySet FindSubscribedActivities(string phrase, Guid feedFilterId, bool isOwner, string view)
        {
            lock (_database.SyncRoot)
            {
                // An owner searches their own subscriptions; anyone else searches the given
                // filter.
                var activities = isOwner ? fromSubscriptions(PulseContext.Current.SecurityContext.Account) : inFilter(_database.FeedFilters[feedFilterId]);
                return page(activities.Where(x => matches(x, phrase)), 0);
            }
        }
    }
}
