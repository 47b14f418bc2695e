using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Activities, their replies, tags, assignments and the notifications they raise.
    /// </summary>
    public class ActivityManager
    {
        readonly Database _database;

        internal ActivityManager(Database database)
        {
            _database = database;
            Cache = new ActivityCache(database);
        }

        /// <summary>
        /// The lists and searches of activities.
        /// </summary>
        public ActivityCache Cache { get; private set; }

        public Activity GetSingleActivity(Guid id, bool withReplies = true, bool? checkAccess = null)
        {
            throw new NotImplementedException();
        }

        public Activity GetActivityFull(Guid id)
        {
            throw new NotImplementedException();
        }

        public Guid ShareText(string text, Guid feedFilterId, Guid? streamId = null, Guid? imageId = null, Guid? fileId = null, Guid? videoId = null, string sourceId = null, Guid? activityStreamId = null)
        {
            throw new NotImplementedException();
        }

        public Guid ShareActivity(TopLevelActivity original, string text, Guid feedFilterId)
        {
            throw new NotImplementedException();
        }

        public Guid ShareLink(string text, string link, string picture, Guid feedFilterId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateQuestion(string text, string html, Guid feedFilterId)
        {
            throw new NotImplementedException();
        }

        public Guid ShareArticle(string title, string text, string html, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public Guid ShareTask(string title, string text, Importance importance, DateTime? dueUtc, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public Guid ShareAction(IHasFeed subject, Verb verb, IHasFeed directObject, Guid feedFilterId, Guid? activityStreamId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public Guid ShareCustomActivity(string text, Guid feedFilterId, Guid? referencedAccountId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public void AddToList(Activity activity, ListSummary list)
        {
            throw new NotImplementedException();
        }

        public void SetActivityLists(Activity activity, IEnumerable<string> names)
        {
            throw new NotImplementedException();
        }

        public void UpdateActivity(Activity activity)
        {
            throw new NotImplementedException();
        }

        public void DeleteActivity(Guid id)
        {
            throw new NotImplementedException();
        }

        public Guid AddComment(Guid activityId, string text, string sourceId)
        {
            throw new NotImplementedException();
        }

        public Guid CreateAnswer(Guid questionId, string text, string sourceId)
        {
            throw new NotImplementedException();
        }

        public void CreateActivityVote(Guid answerId, bool up, string sourceId)
        {
            throw new NotImplementedException();
        }

        public void DeleteActivityVote(Guid answerId)
        {
            throw new NotImplementedException();
        }

        public void CreateLike(Guid activityId, string sourceId)
        {
            throw new NotImplementedException();
        }

        public void DeleteLike(Guid activityId, Guid accountId)
        {
            throw new NotImplementedException();
        }

        public void SubscribeToActivity(Guid activityId, Guid? accountId = null)
        {
            throw new NotImplementedException();
        }

        public void UnsubscribeFromActivity(Guid activityId, Guid? accountId = null)
        {
            throw new NotImplementedException();
        }

        public void ReadLater(Guid activityId, bool readLater)
        {
            throw new NotImplementedException();
        }

        public void CreateActivityAssignments(TaskActivity task, Account assignedBy, DateTime assignedUtc, List<Account> assignedTo)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ActivityAssignmentItem> ListActivityAssignments(Guid activityId)
        {
            throw new NotImplementedException();
        }

        public void UpdateActivityAssignment(Guid activityId, Guid accountId, bool accepted)
        {
            throw new NotImplementedException();
        }

        public void DeleteActivityAssignment(Guid assignmentId, Guid activityId, Account assignedTo)
        {
            throw new NotImplementedException();
        }

        public void UpdateActivityTask(Guid activityId, Guid accountId, bool completed)
        {
            throw new NotImplementedException();
        }

        public int GetTaskCompletionPercentage(Guid callerId, Guid? accountId, Guid? listId, Guid? feedFilterId, string taskFilter, string tagIds)
        {
            throw new NotImplementedException();
        }

        public long CountNewActivitiesFromFeedView(Guid feedViewId, string after)
        {
            throw new NotImplementedException();
        }

        public long CountNewActivitiesFromSubscriptions(Account account, string after)
        {
            throw new NotImplementedException();
        }

        public long CountNewActivitiesForFeedFilter(IFeedFilter feedFilter, string after)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ActivitySummary> FindQuestions(string phrase)
        {
            throw new NotImplementedException();
        }

        public NotificationSet ListRecentUnreadNotifications(NotificationFilter filter, string after, int count)
        {
            throw new NotImplementedException();
        }

        public NotificationSet ListPreviousUnreadNotifications(NotificationFilter filter, string before, int count)
        {
            throw new NotImplementedException();
        }

        public int GetUnreadNotificationCount()
        {
            throw new NotImplementedException();
        }

        public void ClearNotifications(bool notificationsRead)
        {
            throw new NotImplementedException();
        }

        public void ClearNotification(Guid id, bool isRead)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Pages of activities, newest first.
    /// </summary>
    public class ActivityCache
    {
        readonly Database _database;

        internal ActivityCache(Database database)
        {
            _database = database;
        }

        public ActivitySet ListMyActivitiesFromSubscriptions(ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListFeedActivities(IFeedFilter feedFilter, ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListActivitiesFromMentions(Account account, ActivityFilter filter, TaskFilter taskFilter, int max)
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListActivitiesFromTopNews()
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListActivitiesFromFeedView(FeedView feedView, ActivityFilter filter, TaskFilter taskFilter, int max)
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListListActivities(ListSummary list, ActivityFilter filter, QuestionsActivityView view, TaskFilter taskFilter, int max)
        {
            throw new NotImplementedException();
        }

        public ActivitySet ListQuestionActivities(int max, QuestionsActivityView view)
        {
            throw new NotImplementedException();
        }

        public ActivitySet FindActivities(Account account, string phrase, Guid? feedFilterId = null)
        {
            throw new NotImplementedException();
        }

        public ActivitySet FindSubscribedActivities(string phrase, Guid feedFilterId, bool isOwner, string view)
        {
            throw new NotImplementedException();
        }
    }
}
