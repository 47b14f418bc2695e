/*
 * Holds one request's REST data and finds it through whichever host is present: a WCF
 * OperationContext extension first, then the ASP.NET HttpContext items, then a per-thread slot
 * that WithContext fills for calls outside both.
 */
using System;
using System.Collections.Specialized;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;

namespace Pulse.Services
{
	public class RestOperationContext : IExtension<OperationContext>
	{
		public const string Get = "GET", Post = "POST", Put = "PUT", Delete = "DELETE";

		/// <summary>
		/// Each thread has its own copy, so a context set on one thread is never seen on another.
		/// </summary>
		[ThreadStatic]
		static RestOperationContext _context;

		public RestOperationContext(Uri baseUrl, NameValueCollection parameters, HttpRequestMessageProperty request, HttpResponseMessageProperty response)
		{
			BaseUrl = baseUrl;
			Parameters = parameters;
			Request = request;
			Response = response;
		}

		public NameValueCollection Parameters { get; private set; }
		public Uri BaseUrl { get; internal set; }
		public HttpResponseMessageProperty Response { get; private set; }
		public HttpRequestMessageProperty Request { get; private set; }

		public bool IsWebRequest
		{
			// Reads the static slot, not this instance: true when no WithContext call is running
			// on this thread.
			get { return _context == null; }
		}

		public static void WithContext(RestOperationContext context, Action action)
		{
			_context = context;
			try
			{
				action();
			}
			finally
			{
				// Cleared in finally, so a throwing action does not leave the context visible to
				// later code on this thread.
				_context = null;
			}
		}

		/// <summary>
		/// Gets the current context for the context.
		/// </summary>
		public static RestOperationContext Current
		{
			get
			{
				if (OperationContext.Current != null)
				{
					return OperationContext.Current.Extensions.Find<RestOperationContext>();
				}
				else if (HttpContext.Current != null)
				{
					return (RestOperationContext)HttpContext.Current.Items["RestOperationContext"];
				}
				else
				{
					return _context;
				}
			}
			internal set
			{
				if (OperationContext.Current != null)
				{
					// An existing extension is removed first, so Find returns only the new one.
					var existing = OperationContext.Current.Extensions.Find<RestOperationContext>();
					if (existing != null)
					{
						OperationContext.Current.Extensions.Remove(existing);
					}

					OperationContext.Current.Extensions.Add(value);
				}
				else
				{
					HttpContext.Current.Items["RestOperationContext"] = value;
				}
			}
		}

		/// <summary>
		/// Attach and Detach do nothing; the extension keeps no link to its owner.
		/// </summary>
		public void Attach(OperationContext owner)
		{
		}

		public void Detach(OperationContext owner)
		{
		}
	}
}
