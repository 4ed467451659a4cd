/*
 * Severity levels passed to IOAuthLowLevel.Log, ordered from Debug up to Error.
 */
namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
