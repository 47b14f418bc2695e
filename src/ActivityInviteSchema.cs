/*
 * Defines the request and response shapes for invites, authentication checks, entities, file
 * sources, connection strings and log entries. Each field is mapped to matching XML element and
 * JSON property names, so either format carries the same fields. Most response classes are empty
 * and use the root element result, so they serialize to an empty element or object. FileSourceInfo
 * is the only type with logic: it copies a FileSource into its wire form.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Pulse.Services;
using Newtonsoft.Json;
using Pulse;
using Pulse.Apps.Tasks;

namespace Pulse.Services {
  /// <summary>
  /// Users and Groups are XmlElement arrays with no wrapper, so in XML each entry appears as its
  /// own repeated users or groups element, while JSON writes plain arrays.
  /// </summary>
  [XmlRoot( ElementName = "invite" )]
  public class ActivityInviteRequest {
    public ActivityInviteRequest() { }
    [XmlElement( "users" )]
    [JsonProperty( "users" )]
    public String[] Users { get; set; }
    [XmlElement( "groups" )]
    [JsonProperty( "groups" )]
    public String[] Groups { get; set; }
    [XmlElement( "personalMessage" )]
    [JsonProperty( "personalMessage" )]
    public String PersonalMessage { get; set; }
  }

  [XmlRoot( ElementName = "result" )]
  public class ActivityInviteResponse {
    public ActivityInviteResponse() { }
  }

  /// <summary>
  /// Carries a single flag; a bool has no null state, so an instance whose flag was never set
  /// serializes isAuthenticated as false.
  /// </summary>
  [XmlRoot( ElementName = "result" )]
  public class CheckResponse {
    public CheckResponse() { }
    [XmlElement( "isAuthenticated" )]
    [JsonProperty( "isAuthenticated" )]
    public bool IsAuthenticated { get; set; }
  }

  [XmlRoot( ElementName = "result" )]
  public class RequestStreamAccessResponse {
    public RequestStreamAccessResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class CreateVideoResponse {
    public CreateVideoResponse() { }
  }

  /// <summary>
  /// Shares the root name entity with GetEntityResponse, but has no id field and uses public fields
  /// rather than properties.
  /// </summary>
  [XmlRoot( ElementName = "entity" )]
  public class CreateEntityRequest {
    [XmlElement( "name" )]
    [JsonProperty( "name" )]
    public string Name;
    [XmlElement( "type" )]
    [JsonProperty( "type" )]
    public string Type;
    [XmlElement( "externalKey" )]
    [JsonProperty( "externalKey" )]
    public string ExternalKey;
    [XmlElement( "url" )]
    [JsonProperty( "url" )]
    public string Url;
  }

  [XmlRoot( ElementName = "result" )]
  public class CreateEntityResponse {
    public CreateEntityResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class DeleteEntityResponse {
    public DeleteEntityResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class DeleteSuggestedFeedResponse {
    public DeleteSuggestedFeedResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class ListFileSourcesResponse {
    public ListFileSourcesResponse() { }
    /// <summary>
    /// In XML the array is wrapped in an items element holding one item element per FileSourceInfo;
    /// JSON writes a flat items array. A null array is left out of the XML rather than written as
    /// an empty wrapper.
    /// </summary>
    [XmlArray( "items" ), XmlArrayItem( "item", typeof( FileSourceInfo ) )]
    [JsonProperty( "items" )]
    public FileSourceInfo[] Items;
  }

  [XmlRoot( ElementName = "result" )]
  public class GetFileSourceResponse {
    public GetFileSourceResponse() { }
    [XmlElement( "item" )]
    [JsonProperty( "item" )]
    public FileSourceInfo Item;
  }

  [XmlRoot( ElementName = "result" )]
  public class CreateFileSourceResponse {
    public CreateFileSourceResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class UpdateFileSourceResponse {
    public UpdateFileSourceResponse() { }
  }

  [XmlRoot( ElementName = "result" )]
  public class DeleteFileSourceResponse {
    public DeleteFileSourceResponse() { }
  }

  public class FileSourceInfo {
    public FileSourceInfo() { }
    /// <summary>
    /// Returns null for a null source, so a lookup result can be passed straight through. Id is
    /// turned into text with ToString, and the other three values are copied as they are, so
    /// EntityTypes keeps whatever string FileSource holds.
    /// </summary>
    public static FileSourceInfo CreateFrom( FileSource fileSource ) {
      if( fileSource == null ) {
        return null;
      }
      return new FileSourceInfo {
        Id = fileSource.Id.ToString(),
        Name = fileSource.Name,
        Url = fileSource.Url,
        EntityTypes = fileSource.EntityTypes
      };
    }
    [XmlElement( "id" )]
    [JsonProperty( "id" )]
    public string Id;
    [XmlElement( "name" )]
    [JsonProperty( "name" )]
    public string Name;
    [XmlElement( "url" )]
    [JsonProperty( "url" )]
    public string Url;
    [XmlElement( "entityTypes" )]
    [JsonProperty( "entityTypes" )]
    public string EntityTypes;
  }

  [XmlRoot( ElementName = "fileSource" )]
  public class CreateFileSourceRequest {
    public CreateFileSourceRequest() { }
    [XmlElement( "name" )]
    [JsonProperty( "name" )]
    public string Name;
    [XmlElement( "url" )]
    [JsonProperty( "url" )]
    public string Url;
    [XmlElement( "entityTypes" )]
    [JsonProperty( "entityTypes" )]
    public string EntityTypes;
  }

  /// <summary>
  /// Has the same fields and root element as CreateFileSourceRequest, so one XML or JSON body fits
  /// either type.
  /// </summary>
  [XmlRoot( ElementName = "fileSource" )]
  public class UpdateFileSourceRequest {
    public UpdateFileSourceRequest() { }
    [XmlElement( "name" )]
    [JsonProperty( "name" )]
    public string Name;
    [XmlElement( "url" )]
    [JsonProperty( "url" )]
    public string Url;
    [XmlElement( "entityTypes" )]
    [JsonProperty( "entityTypes" )]
    public string EntityTypes;
  }

  [XmlRoot( ElementName = "getConnectionStringsResponse" )]
  public class GetConnectionStringsResponse {
    public GetConnectionStringsResponse() { }
    [XmlElement( "databaseConnectionString" )]
    [JsonProperty( "databaseConnectionString" )]
    public string DatabaseConnectionString;
    [XmlElement( "queueConnectionString" )]
    [JsonProperty( "queueConnectionString" )]
    public string QueueConnectionString;
  }

  [XmlRoot( ElementName = "entity" )]
  public class GetEntityResponse {
    public GetEntityResponse() { }
    [XmlElement( "name" )]
    [JsonProperty( "name" )]
    public string Name;
    [XmlElement( "url" )]
    [JsonProperty( "url" )]
    public string Url;
    [XmlElement( "externalKey" )]
    [JsonProperty( "externalKey" )]
    public string ExternalKey;
    [XmlElement( "id" )]
    [JsonProperty( "id" )]
    public string Id;
    [XmlElement( "type" )]
    [JsonProperty( "type" )]
    public string Type;
  }

  /// <summary>
  /// Has no XML attributes and is mapped only for JSON; the parameterless constructor lets a
  /// deserializer build it before setting LogEntry.
  /// </summary>
  public class GetLogEntryResponse {
    public GetLogEntryResponse() { }
    public GetLogEntryResponse( LogEntry logEntry ) {
      LogEntry = logEntry;
    }

    [JsonProperty( "logEntry" )]
    public LogEntry LogEntry { get; set; }
  }
}
