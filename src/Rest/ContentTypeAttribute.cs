/*
 * Class-level attribute that holds a content type string; the parameterless constructor leaves it
 * null until the property is set.
 */
using System;
using System.Xml.Serialization;

namespace Pulse.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public ContentTypeAttribute()
        {
        }

        public ContentTypeAttribute(string contentType)
        {
            ContentType = contentType;
        }

        public string ContentType { get; set; }
    }
}
