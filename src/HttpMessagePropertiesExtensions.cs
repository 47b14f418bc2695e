using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel.Channels;

namespace Pulse.Services
{
	public static class HttpMessagePropertiesExtensions
	{
		/// <summary>
		/// Returns null when the header is absent, otherwise the comma-separated tags with
		/// quotes removed, for example "a", "b" gives a and b.
		/// </summary>
		public static string[] GetIfNoneMatch(this HttpRequestMessageProperty property)
		{
			if (property.Headers["If-None-Match"] == null)
				return null;

			var value = property.Headers["If-None-Match"] ?? "";

			var fields = value.Split(',');
			return fields.Select(x => x.Trim().Trim(new[] { '"' })).ToArray();
		}

		/// <summary>
		/// Gets the value of the content-type header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static string GetContentType(this HttpRequestMessageProperty property)
		{
			return property.Headers["Content-Type"];
		}

		/// <summary>
		/// Sets the value of the content-type header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetContentType(this HttpRequestMessageProperty property, string value)
		{
			property.Headers["Content-Type"] = value;
		}

		/// <summary>
		/// Gets the value of the accept header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static string GetAccept(this HttpRequestMessageProperty property)
		{
			return property.Headers["Accept"];
		}

		/// <summary>
		/// Sets the value of the accept header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetAccept(this HttpRequestMessageProperty property, string value)
		{
			property.Headers["Accept"] = value;
		}

		/// <summary>
		/// Gets the value of the content-type header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static string GetContentType(this HttpResponseMessageProperty property)
		{
			return property.Headers["Content-Type"];
		}

		/// <summary>
		/// Sets the value of the content-type header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetContentType(this HttpResponseMessageProperty property, string value)
		{
			property.Headers["Content-Type"] = value;
		}

		/// <summary>
		/// Gets the value of the ETag header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static string GetETag(this HttpResponseMessageProperty property)
		{
			// Quotes are stripped, matching SetETag, which always adds them.
			var value = property.Headers["ETag"];
			if (value != null)
				return value.Trim(new[] { '"' });
			return value;
		}

		/// <summary>
		/// Sets the value of the ETag header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetETag(this HttpResponseMessageProperty property, string value)
		{
			//make sure to quote
			property.Headers["ETag"] = "\"" + value + "\"";
		}

		/// <summary>
		/// Gets the value of the Location header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static string GetLocation(this HttpResponseMessageProperty property)
		{
			return property.Headers["Location"];
		}

		/// <summary>
		/// Sets the value of the Location header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetLocation(this HttpResponseMessageProperty property, string value)
		{
			property.Headers["Location"] = value;
		}

		/// <summary>
		/// Sets the value of the Content-Disposition header to download a file attachment with 
		/// the specified filename.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="filename"></param>
		public static void SetFilename(this HttpResponseMessageProperty property, string filename)
		{
			// The filename is placed between quotes, with its quotes and backslashes escaped.
			property.Headers["content-disposition"] = string.Format("attachment; filename=\"{0}\"", filename.Replace("\\", "\\\\").Replace("\"", "\\\""));
		}

		//helper for parsing web dates
		private static DateTime getWebDate(string s)
		{
			// HTTP dates are English and GMT, whatever the culture; the result is UTC. An unparseable
			// header value throws FormatException.
			return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		}

		//helper for formatting dates for the web
		private static string formatWebDate(DateTime date)
		{
			// Format "r" is RFC 1123, such as Sun, 06 Nov 1994 08:49:37 GMT; local times are
			// converted to UTC first so the GMT suffix is true.
			return date.ToUniversalTime().ToString("r");
		}

		/// <summary>
		/// Gets the value of the Last-Modified header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static DateTime? GetLastModified(this HttpResponseMessageProperty property)
		{
			// Returns null when the header is absent; a malformed value throws rather than
			// returning null.
			if (property.Headers["Last-Modified"] != null)
				return getWebDate(property.Headers["Last-Modified"]);
			return null;
		}

		/// <summary>
		/// Sets the value of the Last-Modified header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetLastModified(this HttpResponseMessageProperty property, DateTime value)
		{
			property.Headers["Last-Modified"] = formatWebDate(value);
		}

		/// <summary>
		/// Gets the value of the If-Modified-Since header.
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		public static DateTime? GetIfModifiedSince(this HttpRequestMessageProperty property)
		{
			// Returns null when the header is absent; a malformed value throws rather than
			// returning null.
			if (property.Headers["If-Modified-Since"] != null)
				return getWebDate(property.Headers["If-Modified-Since"]);
			return null;
		}

		/// <summary>
		/// Sets the value of the If-Modified-Since header.
		/// </summary>
		/// <param name="property"></param>
		/// <param name="value"></param>
		public static void SetIfModifiedSince(this HttpRequestMessageProperty property, DateTime value)
		{
			property.Headers["If-Modified-Since"] = formatWebDate(value);
		}
	}
}
