/*
 * Turns a string dictionary into key=value pairs joined by '&', in the dictionary's enumeration
 * order. A null dictionary gives an empty string.
 */
namespace SolviVan.OAuthClientLibrary.Extensions
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;

	public static class DictionaryExtensions
	{
		public static string BuildQueryString(this Dictionary<string, string> parameters, bool urlEncodeValues = true)
		{
			if (parameters == null)
				return string.Empty;

			// Blank keys are skipped and keys are never encoded. For example, {" a ": null} gives
			// "a=".
			return string.Join("&", parameters.Where(p => !string.IsNullOrWhiteSpace(p.Key))
											   .Select(p =>
											   {
												   var key = p.Key.Trim();
												   var value = (p.Value ?? string.Empty).Trim();
												   return string.Format("{0}={1}", key, urlEncodeValues ? HttpUtility.UrlEncode(value) : value);
											   }));
		}
	}
}
