using System;

namespace Pulse.Services
{
	internal static class StringExtensions
	{
		/// <summary>
		/// Safely trims the string. Returns null if input is null.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string SafeTrim(this string s)
		{
			// Null passes through unchanged instead of throwing.
			if (s == null)
				return null;
			return s.Trim();
		}
	}
}
