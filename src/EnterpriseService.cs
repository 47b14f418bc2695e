using System;
using System.Linq;
using System.Collections.Generic;
using Nordetra.Identity.Synchronization;
using System.ServiceModel.Channels;

namespace Pulse.Services
{
	/// <summary>
	/// Represents the REST service for enterprise operations.
	/// </summary>
	[AdminOnly]
	public class EnterpriseService : RestService
	{
		/// <summary>
		/// Gets the backend application logic.
		/// </summary>
		protected Backend Backend
		{
			get
			{
				return Backend.Current;
			}
		}

		/// <summary>
		/// Parameter names match the template placeholders. An id that is missing or not a Guid
		/// falls back to searching every provider.
		/// </summary>
		[RestOperation("GET", "/groups/{authentication-provider-id}?p={phrase}&t={time}")]
		public GetExternGroupsResponse GetExternGroups()
		{
			var phrase = RestContext.Parameters["phrase"];

			var settings = Backend.Settings.GetSettings();
			var providers = settings.AuthenticationProviders;
			Guid authProviderId = Guid.Empty;
			if (Guid.TryParse(RestContext.Parameters["authentication-provider-id"], out authProviderId))
				providers = settings.AuthenticationProviders.Where(x => x.Id == authProviderId).ToArray();

			var groups = new List<ExternGroup>();

			foreach (var provider in providers)
			{
				// Only providers that support account sync can list groups; the rest are skipped.
				if (!provider.SupportsAccountSync)
					continue;

				var accountProvider = provider.CreateAccountProvider();

				var accountGroups = accountProvider.GetAllGroups();
				foreach (var group in accountGroups)
				{
					// An empty phrase matches every group; otherwise this is a culture-aware,
					// case-insensitive substring match.
					if (string.IsNullOrEmpty(phrase) || (group.Name != null && group.Name.IndexOf(phrase, StringComparison.CurrentCultureIgnoreCase) != -1))
						groups.Add(new ExternGroup
						{
							Id = group.Id,
							Name = group.Name,
							AuthenticationProviderId = provider.Id.ToString(),
						});
				}
			}

			// Groups are sorted before the 100-item cut, so the first 100 by name are kept.
			groups.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCulture));
			groups = groups.Take(100).ToList();

			return new GetExternGroupsResponse
			{
				Groups = groups.ToArray()
			};
		}

		/// <summary>
		/// The providers that support account sync are queried in turn until one has the group.
		/// </summary>
		[RestOperation("GET", "/groups/{group-name}?idType={id-type}")]
		public GetExternGroupResponse GetExternGroup()
		{
			var settings = Backend.Settings.GetSettings();

			foreach (var provider in settings.AuthenticationProviders)
			{
				if (!provider.SupportsAccountSync)
					continue;

				var accountProvider = provider.CreateAccountProvider();

				// Look for groups by name
				if (RestContext.Parameters["id-type"] == null || RestContext.Parameters["id-type"] == "name")
				{
					var group = accountProvider.GetGroupByName(RestContext.Parameters["group-name"]);
					if (group != null)
						return new GetExternGroupResponse
						{
							Id = group.Id,
							Name = group.Name,
						};
					continue;
				}

				// Look for groups by id
				if (RestContext.Parameters["id-type"] == "id")
				{
					var group = accountProvider.GetGroupById(RestContext.Parameters["group-name"]);
					if (group != null)
						return new GetExternGroupResponse
						{
							Id = group.Id,
							Name = group.Name,
						};
					continue;
				}

				// Any id-type other than null, name or id is rejected.
				throw CreateException("Invalid idType parameter");
			}

			//return empty
			return new GetExternGroupResponse();
		}
	}
}
