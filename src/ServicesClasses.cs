/*
 * Defines the data shapes the service layer sends and receives, most carrying both XmlSerializer
 * attributes and Json.NET JsonProperty names so one object gives matching element and property
 * names in XML or JSON. GetStreamResponse nests an array of StreamFeed, each holding a FeedActions
 * set of FeedAction permission flags plus tag lists, and GetFeedViewsResponse reuses StreamFeed
 * inside each view. SerializableDictionary adds IXmlSerializable to a plain Dictionary, writing
 * each pair as item, key and value elements and reading that same layout back. The other classes
 * are plain holders with no behavior or shared state.
 */
namespace Pulse.Services
{
    using System;
    using System.Web;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.ServiceModel.Activation;
    using System.Collections.ObjectModel;
    using Newtonsoft.Json;
    using Pulse;
    using Pulse.Data;
    using Pulse.IO;
    using Pulse.Web.Modules;
    using Pulse.Services.Rest;

    //----------------------------------------------------------------------------------------------------------------------//

    #region GetStreamResponse 

    [XmlRoot("stream")]
    [ContentType("application/vnd.pulse.stream")]
    public class GetStreamResponse 
    {
        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Type is a public field, not a property, but XmlSerializer and Json.NET both serialize
        /// public fields, so it appears on the wire like its neighbours.
        /// </summary>
        [XmlElement("type")]
        [JsonProperty("type")]
        public string Type;

        [XmlElement("description")]
        [JsonProperty("description")]
        public string Description { get; set; }

        [XmlElement("emailAddress")]
        [JsonProperty("emailAddress")]
        public string EmailAddress { get; set; }
                
        [XmlElement("firstName")]
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [XmlElement("lastName")]
        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [XmlElement("title")]
        [JsonProperty("title")]
        public string Title { get; set; }

        [XmlElement("location")]
        [JsonProperty("location")]
        public string Location { get; set; }

        [XmlElement("image")]
        [JsonProperty("image")]
        public string Image { get; set; }
                
        /// <summary>
        /// Serializes in XML as a feeds element wrapping one feed element per entry, and in JSON as
        /// a "feeds" array.
        /// </summary>
        [XmlArray("feeds"), XmlArrayItem("feed", typeof(StreamFeed))]
        [JsonProperty("feeds")]
        public StreamFeed[] Feeds;

        [XmlElement("phone")]
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [XmlElement("cell")]
        [JsonProperty("cell")]
        public string Cell { get; set; }

        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url { get; set; }

        [XmlElement("externalAccessLevel")]
        [JsonProperty("externalAccessLevel")]
        public string ExternalAccessLevel;

        [XmlElement("externalUrl")]
        [JsonProperty("externalUrl")]
        public string ExternalUrl;

        [XmlElement("externalKey")]
        [JsonProperty("externalKey")]
        public string ExternalKey;

        /// <summary>
        /// Being a bool, this is written even when never set, as false.
        /// </summary>
        [XmlElement("isBrowsable")]
        [JsonProperty("isBrowsable")]
        public bool IsBrowsable { get; set; }
    }
     
    /// <summary>
    /// The parameterless constructor is what XmlSerializer uses when reading a feed; the others are
    /// for building responses in code.
    /// </summary>
    public class StreamFeed 
    {
        [XmlElement("name")]       
        [JsonProperty("name")]      
        public string Name;

        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url;

        [XmlElement("isPublic")]
        [JsonProperty("isPublic")]
        public bool IsPublic;

        [XmlElement("actions")]
        [JsonProperty("actions")]
        public FeedActions Actions { get; set; }

        /// <summary>
        /// The member is named Lists but goes on the wire as "tags", each XML entry as a tag
        /// element of type List.
        /// </summary>
        [JsonProperty("tags")]
        [XmlArray("tags"), XmlArrayItem("tag", typeof(List))]
        public List[] Lists;

        /// <summary>
        /// Leaves every field at its default, so Actions and Lists are null until set.
        /// </summary>
        public StreamFeed() { }

        /// <summary>
        /// Actions and Lists stay null here; use the five-argument overload to fill them.
        /// </summary>
        public StreamFeed(string name, string url, bool isPublic)
        {
            this.Name = name;
            this.Url = url;
            this.IsPublic = isPublic;
        }

        /// <summary>
        /// Chains to the three-argument constructor first, so Name, Url and IsPublic are set before
        /// Actions and Lists.
        /// </summary>
        public StreamFeed(string name, string url, bool isPublic, FeedActions actions, List[] lists)
            : this(name, url, isPublic)
        {
            this.Actions = actions;
            this.Lists = lists;
        }
    }

    public class FeedActions 
    {
        [XmlElement("follow")]
        [JsonProperty("follow")]
        public FeedAction Follow { get; set; }

        [XmlElement("view")]
        [JsonProperty("view")]
        public FeedAction View { get; set; }

        [XmlElement("post")]
        [JsonProperty("post")]
        public FeedAction Post { get; set; }

        [XmlElement("edit")]
        [JsonProperty("edit")]
        public FeedAction Edit { get; set; }

        /// <summary>
        /// Creating all four actions up front means none is null: a default instance serializes
        /// with follow, view, post and edit each present and Allowed false until a caller sets it.
        /// </summary>
        public FeedActions()
        {
            Follow = new FeedAction();
            View = new FeedAction();
            Post = new FeedAction();
            Edit = new FeedAction();
        }
    }

    public class FeedAction 
    {
        [XmlElement("allowed")]
        [JsonProperty("allowed")]
        public bool Allowed { get; set; }
    }

    #endregion

    #region SerializableDictionary

    /// <summary>
    /// A serializable generic dictionary.
    /// </summary>
    /// <typeparam name="TKey">The key type.</typeparam>
    /// <typeparam name="TValue">The value type.</typeparam>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region IXmlSerializable
        /// <summary>
        /// Gets the schema prior to serialization and deserialization.
        /// </summary>
        /// <returns>Always null.</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Deserializes the key/value pairs.
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // A serializer is built per call for each type; each Deserialize call consumes one
            // element named after that type's own root, inside the key or value wrapper.
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // IsEmptyElement must be captured before Read moves off the wrapper; a self-closing
            // dictionary element has no end tag, so the method must return before the loop and
            // final ReadEndElement.
            bool isEmpty = reader.IsEmptyElement;

            // Position the reader on the next element.
            reader.Read();
            if (isEmpty)
            {
                // No elements in this dictionary.
                return;
            }

            // Move though the elements of this dictionary.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Each pair must look like item, then key, then value, the layout WriteXml
                // produces; any other element name makes ReadStartElement throw.
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
				TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a key already present, so input repeating a key fails partway,
                // with the earlier pairs already added.
                this.Add(key, value);
                // Closes the item element; MoveToContent then skips whitespace so the loop test
                // sees either the next item or the wrapper's end tag.
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag, leaving the reader just past the dictionary for
            // whatever is read next.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the keys and value for serialization.
        /// </summary>
        /// <param name="writer">Where the key and values are written.</param>
        public void WriteXml(XmlWriter writer)
        {
            // Only the items are written here; the enclosing element is written by the serializer
            // that calls WriteXml.
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Pairs come out in the dictionary's enumeration order. For example a string key "a"
            // with int value 1 becomes item, key holding a string element "a", value holding an
            // int element 1, then the closing tags.
            foreach (TKey key in base.Keys)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);                
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = base[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();
                // The second end element closes item, matching the ReadEndElement after Add in
                // ReadXml.
                writer.WriteEndElement();
            }
        }
        #endregion
    }
    #endregion

    #region ClearNotificationsResponse

    /// <summary>
    /// With no members this serializes as an empty result element in XML and as an empty object in
    /// JSON.
    /// </summary>
    [XmlRoot("result")]
    public class ClearNotificationsResponse
    {
    }

    #endregion

    #region ClearNotificationsRequest

    [XmlRoot("notifications")]
    public class ClearNotificationsRequest
    {
        /// <summary>
        /// A bool field, so a request that omits isRead reads as false.
        /// </summary>
        [XmlElement("isRead")]
        [JsonProperty("isRead")]
        public bool IsRead;
    }

    #endregion
        
    #region GetRootResponse

    /// <summary>
    /// Shares the root name result with several other response classes here; the class, not the
    /// element name, decides the shape.
    /// </summary>
    [XmlRoot("result")]
    public class GetRootResponse
    {
        [XmlElement("version")]
        [JsonProperty("version")]
        public string Version;

        /// <summary>
        /// Each array entry is a feature element typed as Feature, inside a features wrapper.
        /// </summary>
        [XmlArray("features"), XmlArrayItem("feature")]
        [JsonProperty("features")]
        public Feature[] Features;
    }

    public class Feature
    {
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;

        [XmlElement("text")]
        [JsonProperty("text")]
        public string Text;

        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url;

        /// <summary>
        /// Needed by XmlSerializer to create Feature items when reading; the three-argument
        /// overload sets all fields at once.
        /// </summary>
        public Feature() { }
        public Feature(string name, string text, string url)
        {
            this.Name = name;
            this.Text = text;
            this.Url = url;
        }
    }

    #endregion

    #region GetFeedViewsResponse

    [XmlRoot("result")]
    public class GetFeedViewsResponse
    {        
        [XmlArray("views")]
        [XmlArrayItem("view")]
        [JsonProperty("views")]
        public FeedViewInfo[] Views;
     }

    public class FeedViewInfo
    {
        [XmlElement("name")]
        [JsonProperty("name")]
        public string Name;

        [XmlElement("url")]
        [JsonProperty("url")]
        public string Url;

        /// <summary>
        /// Embeds a whole StreamFeed, including its actions and tags, under a feed element in each
        /// view.
        /// </summary>
        [XmlElement("feed")]
        [JsonProperty("feed")]
        public StreamFeed Feed;

        /// <summary>
        /// Written as false when unset, since it is a bool.
        /// </summary>
        [XmlElement("isBuiltin")]
        [JsonProperty("isBuiltin")]
        public bool IsBuiltin;

        public FeedViewInfo() { }

        public FeedViewInfo(string name, string url, StreamFeed feed, bool isBuiltin)
        {
            this.Name = name;
            this.Url = url;
            this.Feed = feed;
            this.IsBuiltin = isBuiltin;
        }
    }

    #endregion

    #region ActivitySet

    /// <summary>
    /// A set of <see cref="Activity"/> objects.
    /// </summary>
    public class ActivitySet : Collection<Activity>
    {
    }

    #endregion

    #region ActivitySummarySet

    /// <summary>
    /// A set of <see cref="ActivitySummary"/> objects.
    /// </summary>
    public class ActivitySummarySet : Collection<ActivitySummary>
    {
    }

    #endregion

    #region Client
    
    /// <summary>
    /// A one-field wrapper for a client name; CommentRequest.Client below is a plain string, not
    /// this type.
    /// </summary>
    public class Client
    {
        [XmlElement("name")]        
        [JsonProperty("name")]     
        public string Name { get; set; }
    }
    
    #endregion

    #region CommentRequest
    [XmlRoot("comment")]
    public class CommentRequest
    {
        [XmlElement("text")]                
        [JsonProperty("text")]      
        public string Text;

        [XmlElement("client")]
        [JsonProperty("client")]
        public string Client;

        [XmlElement("location")]
        [JsonProperty("location")]
        public string Location;

        /// <summary>
        /// The lower-case C# names do not reach the wire; the attributes fix the serialized names,
        /// so renaming these fields changes nothing outside.
        /// </summary>
        [XmlElement("requireMentionAccess")]
        [JsonProperty("requireMentionAccess")]
        public bool requireMentionAccess;

        [XmlElement("grantMentionAccess")]
        [JsonProperty("grantMentionAccess")]
        public bool grantMentionAccess;

        /// <summary>
        /// Plain string with no default; a request that omits textFormat leaves it null.
        /// </summary>
        [XmlElement("textFormat")]
        [JsonProperty("textFormat")]
        public string TextFormat;

        [XmlElement("sourceId")]        
        [JsonProperty("sourceId")]        
        public string SourceId;   
    }
    #endregion

    #region CommentResponse

    [XmlRoot("result")]
    public class CommentResponse
    {
        /// <summary>
        /// Serializes as a rejectedMentions wrapper with one rejectedMention element per UserInfo
        /// entry.
        /// </summary>
        [XmlArray("rejectedMentions")]        
        [JsonProperty("rejectedMentions")]
        [XmlArrayItem("rejectedMention")]
        public UserInfo[] RejectedMentions { get; set; }

        /// <summary>
        /// Like the other bool here, written as false unless set.
        /// </summary>
        [XmlElement("canGrantMentionAccess")]
        [JsonProperty("canGrantMentionAccess")]
        public bool CanGrantMentionAccess { get; set; }

        [XmlElement("customersOnUserFeed")]
        [JsonProperty("customersOnUserFeed")]
        public bool CustomersOnUserFeed { get; set; }
    }
    #endregion
}
