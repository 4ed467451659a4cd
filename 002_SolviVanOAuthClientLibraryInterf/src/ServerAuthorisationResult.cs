/*
 * Returned by IOAuthClientService.StartAuthorise; UserInteractionIsRequired depends only on
 * AuthorisationResult being null, not on InitialURL or FinalURLHelper.
 */
using System;
using System.Security;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    public class ServerAuthorisationResult
    {
        public AuthorisationResult AuthorisationResult { get; set; }

        public Uri InitialURL { get; set; }

        public IFinalURLHelper FinalURLHelper { get; set; }

        public bool UserInteractionIsRequired
        {
            get
            {
                return (AuthorisationResult == null);
            }
        }
    }
}
