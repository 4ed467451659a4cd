/*
 * Returns a copy of the URI with its query replaced. The query is trimmed and one leading '?' is
 * dropped, so '?a=1' and 'a=1' give the same result.
 */
namespace SolviVan.OAuthClientLibrary.Extensions
{
	using System;

	public static class URIExtensions
	{
		public static Uri SetQueryString(this Uri uri, string queryString)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");


			if (!string.IsNullOrWhiteSpace(queryString))
			{
				queryString = queryString.Trim();

				if (queryString[0] == '?')
					queryString = queryString.Substring(1);
			}

			return new UriBuilder(uri)
			{
				Query = queryString
			}.Uri;
		}
	}
}
