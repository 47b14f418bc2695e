using System;
using System.Linq;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Pulse.Services.Rest;

namespace Pulse.Services
{
	/// <summary>
	/// Marks a service class whose listener is created in admin-only mode; checked by
	/// RestServiceFactory.CreateListener.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	sealed class AdminOnlyAttribute : Attribute
	{
	}

	public static class RestServiceFactory
	{
		/// <summary>
		/// Returns an IIS raw http listener wrapper for the specified service object.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="service"></param>
		/// <returns></returns>
		/// <remarks>Used instead of the CreateListener method when the web application is hosted in Microsoft IIS.</remarks>
		public static IisRawListenerWrapper CreateIIsRawListener(string path, object service)
		{
			return new IisRawListenerWrapper(CreateListener(path, service));
		}

		/// <summary>
		/// Returns a RawHttpListener for the specified service object.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="service"></param>
		/// <returns></returns>
		/// <remarks>Handles creation of RawHttpListener listeners from RestService classes.</remarks>
		public static RawHttpListener CreateListener(string path, object service)
		{
			// Only public methods carrying RestOperationAttribute become operations; each is bound
			// to this one service instance.
			List<OperationMap> operations = new List<OperationMap>();

			//create the operation maps
			foreach (var method in service.GetType().GetMethods())
			{
				// Only the first RestOperationAttribute on a method is used.
				var op = method.GetCustomAttributes(true).OfType<RestOperationAttribute>().FirstOrDefault();
				if (op != null)
				{
					operations.Add(new OperationMap(op.Method, new System.UriTemplate(op.UriTemplate), new TypedOperationInvoker(method, service), op.Priority, op.Demand));
				}
			}

			//create and return the listener using the operation maps
			return new RawHttpListener(path, operations.OrderByDescending(x => x.Priority), service.GetType().GetCustomAttributes(typeof(AdminOnlyAttribute), true).Length > 0);
		}

		/// <summary>
		/// Accepts a certificate only if it builds a trusted chain; ChainTrust throws on failure.
		/// </summary>
		public class Validator : X509CertificateValidator
		{
			public override void Validate(X509Certificate2 certificate)
			{
				X509CertificateValidator.ChainTrust.Validate(certificate);
			}
		}
	}
}
