/*
 * Tests FinalURLHelper, which is built from the callback URI and the expected state and is then
 * handed each address the browser reaches. A page that is not the callback gives null. The
 * callback gives the code and the credential flag. A state mismatch throws OAuthSecurityException.
 * Error parameters, on the callback or on an SSO error page, throw OAuthSolviVanWebException.
 */
using System;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using Xunit;

namespace SolviVan.OAuthClientLibrary.Tests
{
    public class FinalURLHelperTests
    {
        private readonly FinalURLHelper _helper = new FinalURLHelper(new Uri("http://localhost/oauth/native"), "state-1");

        [Fact]
        public void APageThatIsNotTheCallbackGivesNull()
        {
            // This URL has the right state and a code, but its path is not the callback, so it is
            // not final.
            Assert.Null(_helper.CheckForFinalURL(new Uri("http://localhost/SSO/SignIn?state=state-1&code=abc")));
        }

        [Fact]
        public void TheCallbackGivesTheCodeAndTheCredentialRequest()
        {
            var result = _helper.CheckForFinalURL(new Uri("http://localhost/oauth/native?code=abc&state=state-1&cred=true"));

            Assert.Equal("abc", result.AuthorisationCode.FromSecureString());
            // The callback's cred=true is what sets MustRequestClientCredential.
            Assert.True(result.MustRequestClientCredential);
        }

        [Fact]
        public void AWrongStateThrows()
        {
            Assert.Throws<OAuthSecurityException>(() => _helper.CheckForFinalURL(new Uri("http://localhost/oauth/native?code=abc&state=state-2")));
        }

        [Theory]
        [InlineData("http://localhost/oauth/native?error=invalid_request&error_description=bad+scope")]
        [InlineData("http://localhost/SSO/error/?error=invalid_request&error_description=bad+scope")]
        public void AnErrorOnTheCallbackOrAnErrorPageThrowsWithItsDescription(string url)
        {
            var exception = Assert.Throws<OAuthSolviVanWebException>(() => _helper.CheckForFinalURL(new Uri(url)));

            Assert.Equal("invalid_request", exception.Error);
            // The description comes back URL-decoded: "bad+scope" is read as "bad scope".
            Assert.Equal("bad scope", exception.ErrorDescription);
        }
    }
}
