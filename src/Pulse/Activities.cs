/*
 * Defines the data shapes for feed activities and notifications; apart from the enums' default
 * values, it has no behaviour. Every activity derives from the abstract Activity, which records
 * who posted what, to which filter and when, along with an internal posting order and a parent
 * link. TopLevelActivity adds like, comment and list counts and collections, and it is the base of
 * the post kinds such as status updates, shares, questions and tasks. Comments, likes and answers
 * derive from Activity directly and point back through Parent. The set and summary classes carry
 * pages of results and lighter copies of activities for lists.
 */
using System;
using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Something posted to a feed filter.
    /// </summary>
    public abstract class Activity
    {
        public Guid Id { get; set; }
        public ActivityFeedFilter To { get; set; }
        public string Text { get; set; }
        public Account PostedBy { get; set; }
        public DateTime PostedUtc { get; set; }
        /// <summary>
        /// ActivityType is a plain string held next to the concrete subclass, and nothing here
        /// keeps the two in step.
        /// </summary>
        public string ActivityType { get; set; }

        /// <summary>
        /// The order of posting; a later activity has a greater one.
        /// </summary>
        internal long Sequence;

        /// <summary>
        /// The activity (or answer) a reply or reshare belongs to.
        /// </summary>
        internal Guid? ParentId;
    }

    /// <summary>
    /// The filter an activity was posted to, with its feed's name.
    /// </summary>
    public class ActivityFeedFilter : FeedFilter
    {
        public string FeedName { get; set; }
    }

    /// <summary>
    /// The counts and the collections are independent properties with no code tying them together,
    /// so a reader cannot assume TotalLikes equals the number of items in Likes.
    /// </summary>
    public abstract class TopLevelActivity : Activity
    {
        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public IEnumerable<ShareActivity> Shares { get; set; }
        public IEnumerable<LikeActivity> Likes { get; set; }
        public IEnumerable<CommentActivity> Comments { get; set; }
        public IEnumerable<ListSummary> Lists { get; set; }
    }

    public class StatusUpdateActivity : TopLevelActivity
    {
    }

    public class ShareLinkActivity : TopLevelActivity
    {
        public Guid? ThumbnailId { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public string LinkUrl { get; set; }
    }

    public class ShareImageActivity : TopLevelActivity
    {
        public Guid ImageId { get; set; }
    }

    public class ShareFileActivity : TopLevelActivity
    {
        public Guid FileId { get; set; }
        public string FileName { get; set; }
    }

    public class ShareVideoActivity : TopLevelActivity
    {
        public Guid VideoId { get; set; }
        public string FileName { get; set; }
    }

    public class ShareArticleActivity : TopLevelActivity
    {
        public string Html { get; set; }
        public string Title { get; set; }
    }

    public class QuestionActivity : TopLevelActivity
    {
        public string Html { get; set; }
        /// <summary>
        /// TotalAnswers is likewise separate from Answers.
        /// </summary>
        public int TotalAnswers { get; set; }
        public IEnumerable<AnswerActivity> Answers { get; set; }
    }

    public class TaskActivity : TopLevelActivity
    {
        public string Title { get; set; }
        /// <summary>
        /// DueUtc and CompletedUtc are nullable, so null stands for an unset time; CompletedBy is a
        /// separate property.
        /// </summary>
        public DateTime? DueUtc { get; set; }
        /// <summary>
        /// A new TaskActivity has Importance None, not Normal, because None is the enum's first
        /// member and so its default of 0.
        /// </summary>
        public Importance Importance { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public Account CompletedBy { get; set; }
        public List<ActivityAssignmentItem> ActivityAssignments { get; set; }
    }

    /// <summary>
    /// Parent is typed TopLevelActivity, so a reshare can point at another ShareActivity as well as
    /// at a post, but by type never at a comment, like or answer.
    /// </summary>
    public class ShareActivity : TopLevelActivity
    {
        public TopLevelActivity Parent { get; set; }
    }

    public class CustomActivity : TopLevelActivity
    {
        public Account ReferencedAccount { get; set; }
    }

    public class ActionActivity : TopLevelActivity
    {
        /// <summary>
        /// Subject and DirectObject are typed IHasFeed, so either can be an Account, which
        /// implements it, or any other type with a feed.
        /// </summary>
        public IHasFeed Subject { get; set; }
        public Verb Verb { get; set; }
        public IHasFeed DirectObject { get; set; }
    }

    public class AccountRelatedActivity : TopLevelActivity
    {
        public AccountRelatedActivityType AccountRelatedActivityType { get; set; }
        public Guid? ReferencedFeedId { get; set; }
        public string ReferencedFeedName { get; set; }
        public Account ReferencedAccount { get; set; }
    }

    public class PageRelatedActivity : TopLevelActivity
    {
        public PageRelatedActivityType PageRelatedActivityType { get; set; }
        public PageSummary ReferencedPage { get; set; }
    }

    public class ListRelatedActivity : TopLevelActivity
    {
        public ListRelatedActivityType ListRelatedActivityType { get; set; }
        public ListSummary ReferencedList { get; set; }
    }

    public class BadgeRelatedActivity : TopLevelActivity
    {
        public BadgeRelatedActivityType BadgeRelatedActivityType { get; set; }
        public Badge Badge { get; set; }
    }

    public class Badge
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// CommentActivity and LikeActivity derive from Activity rather than TopLevelActivity, so they
    /// carry no counts, lists or nested likes; because Parent is the base Activity type, either can
    /// hang off a post or an answer.
    /// </summary>
    public class CommentActivity : Activity
    {
        public Activity Parent { get; set; }
    }

    public class LikeActivity : Activity
    {
        public Activity Parent { get; set; }
    }

    /// <summary>
    /// AnswerActivity also derives from Activity but repeats the like and comment counts and
    /// collections itself, and adds vote fields that TopLevelActivity lacks.
    /// </summary>
    public class AnswerActivity : Activity
    {
        public Activity Parent { get; set; }
        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public int TotalVotes { get; set; }
        public int CurrentAccountVote { get; set; }
        public IEnumerable<LikeActivity> Likes { get; set; }
        public IEnumerable<CommentActivity> Comments { get; set; }
    }

    /// <summary>
    /// A user a task is assigned to.
    /// </summary>
    public class ActivityAssignmentItem
    {
        public Guid Id { get; set; }
        public Guid AssignedToAccountId { get; set; }
        public Account AssignedToAccount { get; set; }
        public Account AssignedByAccount { get; set; }
        /// <summary>
        /// Accepted is a nullable bool, so it has three states: null, true and false.
        /// </summary>
        public bool? Accepted { get; set; }
    }

    /// <summary>
    /// A verb of a custom action activity.
    /// </summary>
    public class Verb
    {
        public string Name { get; set; }
    }

    public class ActivitySet
    {
        public IEnumerable<Activity> Activities { get; set; }
        public bool IsFullPage { get; set; }
    }

    public class Notification
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedUtc { get; set; }
        public Account Actor { get; set; }
        public Activity Activity { get; set; }
        /// <summary>
        /// Notification keeps both the resolved Actor and Activity objects and their raw internal
        /// ids; ActivityId is nullable, so a notification may lack an activity, while ActorId may
        /// not.
        /// </summary>
        internal Guid AccountId;
        /// <summary>
        /// A new Notification has Kind All until it is set, because All is NotificationFilter's
        /// first member and so its default of 0.
        /// </summary>
        internal NotificationFilter Kind;
        internal long Sequence;
        internal Guid ActorId;
        internal Guid? ActivityId;
    }

    /// <summary>
    /// NotificationSet pages with string result keys in both directions, whereas ActivitySet has
    /// only IsFullPage.
    /// </summary>
    public class NotificationSet
    {
        public IEnumerable<Notification> Notifications { get; set; }
        public string PreviousResultKey { get; set; }
        public string NextResultKey { get; set; }
        public bool IsFullPage { get; set; }
    }

    /// <summary>
    /// An activity as lists show it.
    /// </summary>
    public class ActivitySummary
    {
        public Guid Id { get; set; }
        public ActivityFeedFilter To { get; set; }
        public string ActivityType { get; set; }
        public string Text { get; set; }
        public Account PostedBy { get; set; }
        public DateTime PostedUtc { get; set; }
    }

    /// <summary>
    /// The summary classes mirror the Activity, TopLevelActivity and QuestionActivity chain but
    /// hold only counts and lists, never nested likes, comments or answers.
    /// </summary>
    public class TopLevelActivitySummary : ActivitySummary
    {
        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public IEnumerable<ListSummary> Lists { get; set; }
    }

    public class QuestionActivitySummary : TopLevelActivitySummary
    {
        public int TotalAnswers { get; set; }
    }

    /// <summary>
    /// The members take the values 0 to 3 in order, so numeric comparison ranks None below Low,
    /// Normal and High.
    /// </summary>
    public enum Importance
    {
        None,
        Low,
        Normal,
        High
    }

    public enum ActivityFilter
    {
        All
    }

    /// <summary>
    /// The kinds of notifications.
    /// </summary>
    public enum NotificationFilter
    {
        All,
        Mention,
        Post,
        Comment,
        Like,
        Answer,
        Invite,
        Task
    }

    public enum QuestionsActivityView
    {
        Recent,
        My,
        Unanswered,
        Uncategorized,
        Followed
    }

    /// <summary>
    /// None is 0, so an unset TaskFilter means None.
    /// </summary>
    public enum TaskFilter
    {
        None,
        AssignedToMe,
        AssignedByMe,
        Completed,
        Incomplete,
        Overdue
    }

    /// <summary>
    /// Each related-activity enum has a single member, so its default of 0 is that member, Follow
    /// or Award.
    /// </summary>
    public enum AccountRelatedActivityType
    {
        Follow
    }

    public enum PageRelatedActivityType
    {
        Follow
    }

    public enum ListRelatedActivityType
    {
        Follow
    }

    public enum BadgeRelatedActivityType
    {
        Award
    }
}
