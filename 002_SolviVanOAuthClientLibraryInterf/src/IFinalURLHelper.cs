/*
 * Passed to IOAuthWebBrowserOverride.Start; CheckForFinalURL turns a visited URI into a
 * FinalURLResult.
 */
using System;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public interface IFinalURLHelper
    {
        FinalURLResult CheckForFinalURL(Uri uri);

        Uri CallbackUri { get; }

        string ExpectedState { get; }
    }
}
