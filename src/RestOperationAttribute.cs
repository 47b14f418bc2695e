/*
 * Marks a method as a REST operation; the listener factory reads its HTTP method, URI template,
 * priority and required permission, trying higher priorities first.
 */
using System;

namespace Pulse.Services
{
	[AttributeUsage(AttributeTargets.Method)]
	public class RestOperationAttribute : Attribute
	{
		public RestOperationAttribute()
		{
		}

		/// <summary>
		/// Lets a permission be demanded without a priority, which then stays 0.
		/// </summary>
		public RestOperationAttribute(string method, string uriTemplate, AppPermission demand)
			: this(method, uriTemplate, 0, demand)
		{
		}

		public RestOperationAttribute(string method, string uriTemplate, int priority = 0, AppPermission demand = AppPermission.None)
		{
			UriTemplate = uriTemplate;
			Method = method;
			Priority = priority;
			Demand = demand;
		}

		public string Method { get; set; }
		public string UriTemplate { get; set; }
		public int Priority { get; set; }
		public AppPermission Demand { get; set; }
	}
}
