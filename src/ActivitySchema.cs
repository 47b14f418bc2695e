/*
 * Holds the activity stream wire model: Activity for a full post with its likes, comments,
 * answers, shared activity and links, ActivitySummary for a lighter form, and small helper types
 * for mentions, tags, feeds and text replacements. Every field carries both an XML element name
 * and a JSON property name. The constructors take nullable counts and copy only the ones given, so
 * an omitted count stays 0. Activity nests itself through Comments, Answers and SharedActivity, so
 * a whole thread is one tree of the same type.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using Pulse.Services;
using Pulse;
using Newtonsoft.Json;

namespace Pulse.Services {
  public class Activity {
    public Activity() { }
    /// <summary>
    /// Chains to the overload without html and title, which sets every other field, then adds Html
    /// and Title; because of the chain, both overloads fill the shared fields the same way.
    /// </summary>
    public Activity( Author to, string url, string type, string text, string html, string title, string picture, string link, string caption, string description, int? totalLikes, Author[] likes,
      int? totalComments, Activity[] comments, Activity[] answers, Author author, DateTime created, string on = null, Mention[] mentions = null,
      Replacement[] replacements = null,
      Pulse.Services.List[] lists = null, ActivityAssignment[] assignments = null, int? totalAnswers = default( int? ), int? totalVotes = default( int? ), string currentVote = null,
      string status = null, Activity sharedActivity = null, int? totalShares = default( int? ) ) : this( to, url, type, text, picture, link, caption, description, totalLikes, likes,
      totalComments, comments, answers, author, created, on, mentions, replacements, lists, assignments, totalAnswers, totalVotes, currentVote, status, sharedActivity, totalShares ) {
      this.Html = html;
      this.Title = title;
    }

    /// <summary>
    /// A count passed as null leaves its field at 0. For likes, comments and answers a matching
    /// flag records whether a count was really supplied, so a stored 0 can be told from an absent
    /// one; votes and shares have no such flag.
    /// </summary>
    public Activity( Author to, string url, string type, string text, string picture, string link, string caption, string description, int? totalLikes, Author[] likes,
      int? totalComments, Activity[] comments, Activity[] answers, Author author, DateTime created, string on = null, Mention[] mentions = null,
      Replacement[] replacements = null,
      Pulse.Services.List[] lists = null, ActivityAssignment[] assignments = null, int? totalAnswers = default( int? ), int? totalVotes = default( int? ), string currentVote = null,
      string status = null, Activity sharedActivity = null, int? totalShares = default( int? ) ) {
      this.Likes = likes;
      this.Comments = comments;
      this.Answers = answers;
      this.To = to;
      this.Url = url;
      this.Type = type;
      this.Text = text;
      this.Picture = picture;
      this.Link = link;
      this.Caption = caption;
      this.Description = description;
      this.Assignments = assignments;
      this.Status = status;
      if( totalLikes.HasValue ) {
        this.TotalLikes = totalLikes.Value;
        this.LikesIsSpecified = true;
      }
      if( totalComments.HasValue ) {
        this.TotalComments = totalComments.Value;
        this.CommentsIsSpecified = true;
      }
      if( totalAnswers.HasValue ) {
        this.TotalAnswers = totalAnswers.Value;
        this.AnswersIsSpecified = true;
      }
      if( totalVotes.HasValue ) {
        this.TotalVotes = totalVotes.Value;
      }
      if( totalShares.HasValue ) {
        this.TotalShares = totalShares.Value;
      }
      this.Author = author;
      this.Created = created;
      this.On = on;
      this.Mentions = mentions;
      this.Replacements = replacements;
      this.Lists = lists;
      this.CurrentVote = currentVote;
      SharedActivity = sharedActivity;
      // Derived from Url only at construction, so later changes to Url do not reach it. For
      // example, a url ending in /activities/7 gives a CommentsUrl ending in
      // /activities/7/comments, and a null url gives just /comments.
      CommentsUrl = Url + "/comments";
    }
    [JsonProperty( "to" )]
    [XmlElement( "to" )]
    public Author To;
    [JsonProperty( "commentsUrl" )]
    [XmlElement( "commentsUrl" )]
    public string CommentsUrl;
    [JsonProperty( "type" )]
    [XmlElement( "type" )]
    public string Type;
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url;
    [JsonProperty( "text" )]
    [XmlElement( "text" )]
    public string Text;
    [JsonProperty( "html" )]
    [XmlElement( "html" )]
    public string Html;
    [JsonProperty( "title" )]
    [XmlElement( "title" )]
    public string Title;
    [JsonProperty( "picture" )]
    [XmlElement( "picture" )]
    public string Picture;
    [JsonProperty( "link" )]
    [XmlElement( "link" )]
    public string Link;
    [JsonProperty( "caption" )]
    [XmlElement( "caption" )]
    public string Caption;
    [JsonProperty( "description" )]
    [XmlElement( "description" )]
    public string Description;
    [JsonProperty( "totalLikes" )]
    [XmlElement( "totalLikes" )]
    public int TotalLikes;
    /// <summary>
    /// Set only by the constructor when totalLikes is given; both serializers ignore it, so it
    /// exists only in memory.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public bool LikesIsSpecified;
    [JsonProperty( "totalComments" )]
    [XmlElement( "totalComments" )]
    public int TotalComments;
    [JsonProperty( "totalAnswers" )]
    [XmlElement( "totalAnswers" )]
    public int TotalAnswers;
    [JsonProperty( "totalVotes" )]
    [XmlElement( "totalVotes" )]
    public int TotalVotes;
    [JsonProperty( "totalShares" )]
    [XmlElement( "totalShares" )]
    public int TotalShares;
    /// <summary>
    /// Set by the constructor when totalComments has a value; it is kept out of XML and JSON.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public bool CommentsIsSpecified;
    [JsonProperty( "likes" )]
    [XmlElement( "likes" )]
    public Author[] Likes;
    [JsonProperty( "comments" )]
    [XmlElement( "comments" )]
    public Activity[] Comments;
    [JsonProperty( "answers" )]
    [XmlElement( "answers" )]
    public Activity[] Answers;
    [JsonProperty( "sharedActivity" )]
    [XmlElement( "sharedActivity" )]
    public Activity SharedActivity;
    /// <summary>
    /// Wrapped in XML as an assignments element with one assignment child per entry.
    /// </summary>
    [JsonProperty( "assignments" )]
    [XmlArray( "assignments" ), XmlArrayItem( "assignment", typeof( ActivityAssignment ) )]
    public ActivityAssignment[] Assignments;

    [JsonProperty( "author" )]
    [XmlElement( "author" )]
    public Author Author;
    [JsonProperty( "replacements" )]
    [XmlArray( "replacements" ), XmlArrayItem( "replacement", typeof( Replacement ) )]
    public Replacement[] Replacements;


    [JsonProperty( "created" )]
    [XmlElement( "created" )]
    public DateTime Created;
    [JsonProperty( "on" )]
    [XmlElement( "on" )]
    public string On;
    [JsonProperty( "currentVote" )]
    [XmlElement( "currentVote" )]
    public string CurrentVote;

    /// <summary>
    /// The field is named Lists but goes over the wire as tags, with one tag element per List in
    /// XML; ActivitySummary uses the same mapping, so both forms agree.
    /// </summary>
    [JsonProperty( "tags" )]
    [XmlArray( "tags" ), XmlArrayItem( "tag", typeof( List ) )]
    public Pulse.Services.List[] Lists;

     [JsonProperty( "mentions" )]
    [XmlArray( "mentions" ), XmlArrayItem( "mention", typeof( Mention ) )]
    public Mention[] Mentions;

    /// <summary>
    /// Private and set by the constructor when totalAnswers is supplied; neither serializer writes
    /// it.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    bool AnswersIsSpecified;

    [JsonProperty( "status" )]
    [XmlElement( "status" )]
    public string Status;
  }

  public class Mention {
    [JsonProperty( "text" )]
    [XmlElement( "text" )]
    public string Text { get; set; }
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url { get; set; }
    [JsonProperty( "name" )]
    [XmlElement( "name" )]
    public string Name { get; set; }
  }

  /// <summary>
  /// Represents one tag entry with its url and name. It is a plain type in this namespace, distinct
  /// from the generic List&lt;T&gt; the file also imports; a bare List in typeof refers to this
  /// class because List&lt;T&gt; needs a type argument.
  /// </summary>
  public class List {
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url { get; set; }
    [JsonProperty( "name" )]
    [XmlElement( "name" )]
    public string Name { get; set; }
  }

  public class ActivitySummary {
    public ActivitySummary() { }

    /// <summary>
    /// Copies the same core fields as the Activity constructor but keeps no presence flags: a null
    /// count simply leaves 0, so a summary cannot show whether a count was given.
    /// </summary>
    public ActivitySummary( Author to, string url, string type, string text, int? totalLikes, int? totalComments, Author author, DateTime created,
      string on = null, Pulse.Services.List[] lists = null, int? totalAnswers = default( int? ), int? totalVotes = default( int? ), ActivityAssignment[] assignments = null ) {
      this.To = to;
      this.Url = url;
      this.Type = type;
      this.Text = text;
      if( totalLikes.HasValue ) {
        this.TotalLikes = totalLikes.Value;
      }
      if( totalComments.HasValue ) {
        this.TotalComments = totalComments.Value;
      }
      if( totalAnswers.HasValue ) {
        this.TotalAnswers = totalAnswers.Value;
      }
      if( totalVotes.HasValue ) {
        this.TotalVotes = totalVotes.Value;
      }
      this.Author = author;
      this.Created = created;
      this.On = on;
      this.Lists = lists;
    }

    [JsonProperty( "to" )]
    [XmlElement( "to" )]
    public Author To;
    [JsonProperty( "type" )]
    [XmlElement( "type" )]
    public string Type;
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url;
    [JsonProperty( "text" )]
    [XmlElement( "text" )]
    public string Text;
    [JsonProperty( "totalLikes" )]
    [XmlElement( "totalLikes" )]
    public int TotalLikes;
    [JsonProperty( "totalComments" )]
    [XmlElement( "totalComments" )]
    public int TotalComments;
    [JsonProperty( "totalAnswers" )]
    [XmlElement( "totalAnswers" )]
    public int TotalAnswers;
    [JsonProperty( "totalVotes" )]
    [XmlElement( "totalVotes" )]
    public int TotalVotes;

    [JsonProperty( "author" )]
    [XmlElement( "author" )]
    public Author Author;
    [JsonProperty( "created" )]
    [XmlElement( "created" )]
    public DateTime Created;
    [JsonProperty( "on" )]
    [XmlElement( "on" )]
    public string On;

    [JsonProperty( "tags" )]
    [XmlArray( "tags" ), XmlArrayItem( "tag", typeof( List ) )]
    public Pulse.Services.List[] Lists;
  }

  /// <summary>
  /// Names a feed by its display name and URL; two instances count as the same feed when both
  /// values match.
  /// </summary>
  public class FeedInfo {
    public FeedInfo() { }

    public FeedInfo( string name, string url ) {
      this.Name = name;
      this.Url = url;
    }
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url;
    [JsonProperty( "name" )]
    [XmlElement( "name" )]
    public string Name;

    /// <summary>
    /// Compares by value with ordinal string equality; any object that is not a FeedInfo, including
    /// null, is unequal.
    /// </summary>
    public override bool Equals( object obj ) {
      var other = obj as FeedInfo;
      return other != null && other.Name == Name && other.Url == Url;
    }

    /// <summary>
    /// Maps null to an empty string, so an unset field hashes without error and equal objects
    /// always hash alike. XOR makes the result symmetric: a feed named x with url y and one named y
    /// with url x share a hash, though Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() {
      return ( Name ?? "" ).GetHashCode() ^ ( Url ?? "" ).GetHashCode();
    }
  }

  /// <summary>
  /// Groups a text with a name, url and type; Activity and its constructors hold an array of these
  /// under replacements.
  /// </summary>
  public class Replacement {
    public Replacement() { }

    public Replacement( string text, string name, string url, string type ) {
      this.Text = text;
      this.Name = name;
      this.Url = url;
      this.Type = type;
    }
    [JsonProperty( "name" )]
    [XmlElement( "name" )]
    public string Name;
    [JsonProperty( "text" )]
    [XmlElement( "text" )]
    public string Text;
    [JsonProperty( "url" )]
    [XmlElement( "url" )]
    public string Url;
    [JsonProperty( "type" )]
    [XmlElement( "type" )]
    public string Type;
  }

}
