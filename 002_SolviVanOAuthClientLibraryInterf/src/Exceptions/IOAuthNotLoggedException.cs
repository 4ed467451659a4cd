namespace SolviVan.OAuthClientLibrary.Interfaces.Exceptions
{
    /// <summary>
    /// Marks an exception that is not logged as an error when it is processed.
    /// </summary>
    public interface IOAuthNotLoggedException
    {
    }
}
