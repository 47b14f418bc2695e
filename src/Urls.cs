using System;

namespace Pulse.Services
{
	public static class Urls
	{
		/// <summary>
		/// Returns the base url.
		/// </summary>
		/// <returns></returns>
		public static string GetBaseUrl()
		{
			// Every URL built below takes this fixed base.
			return "http://tempuri.org";
		}

		/// <summary>
		/// Returns the url of the thumbnail for the specified type.
		/// </summary>
		/// <returns></returns>
		public static string GetActivityTypeIcon(string typeName)
		{
			// The type name is appended unencoded; for status it gives
			// <base>/icons/activities/status.png.
			return GetBaseUrl() + "/icons/activities/" + typeName + ".png";
		}

		/// <summary>
		/// Returns the url for thumbnail for the specified file.
		/// </summary>
		/// <param name="thumbnailId"></param>
		/// <returns></returns>
		public static string GetThumbnailUrl(Guid thumbnailId)
		{
			// The id appears twice, as folder and file name, in Guid "D" form.
			return GetBaseUrl() + "/" + thumbnailId + "/" + thumbnailId;
		}
	}
}
