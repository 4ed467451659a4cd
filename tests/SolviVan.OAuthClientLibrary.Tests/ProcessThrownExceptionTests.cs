/*
 * Tests OAuthLowLevel.ProcessThrownException, which turns a thrown exception into one of the
 * library's OAuth exception types. It writes log entries through the callback given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.Exceptions;
using SolviVan.OAuthClientLibrary.LowLevel;
using Xunit;

namespace SolviVan.OAuthClientLibrary.Tests
{
    public class ProcessThrownExceptionTests
    {
        private readonly List<string> _log = new List<string>();

        private readonly OAuthLowLevel _lowLevel;

        public ProcessThrownExceptionTests()
        {
            // Each log call is recorded as one "level message" string, so the test can compare the
            // exact log lines.
            _lowLevel = new OAuthLowLevel((level, message) => _log.Add(level + " " + message), new DefaultOAuthEndpointResolver(new Uri("http://localhost/")));
        }

        [Fact]
        public void AUserCancellingBecomesACancellationByTheUser()
        {
            // The error "access_denied" with the description "user_cancelled" is what turns into a
            // cancellation with CancelledByUser set.
            var exception = Assert.IsType<OAuthCancelledException>(_lowLevel.ProcessThrownException(new OAuthSolviVanWebException("Authorisation error", "access_denied", "user_cancelled")));

            Assert.True(exception.CancelledByUser);
        }

        [Fact]
        public void AnArgumentExceptionKeepsItsParameterName()
        {
            var exception = Assert.IsType<OAuthArgumentException>(_lowLevel.ProcessThrownException(new ArgumentNullException("scope")));

            Assert.Equal("scope", exception.ParameterName);
        }

        [Fact]
        public void OtherExceptionsBecomeOAuthExceptionsLoggedAsWarningsUnlessMarkedNotLogged()
        {
            var inner = new InvalidOperationException("boom");

            var exception = Assert.IsType<OAuthException>(_lowLevel.ProcessThrownException(inner, "Test"));
            Assert.Same(inner, exception.InnerException);
            // The second argument, "Test", appears in brackets in the warning text, ahead of
            // "Error:" and the inner message.
            Assert.Equal(new[] { "Warning [Test] Error: boom" }, _log);

            Assert.IsType<OAuthRemoteUserInteractionRequiredException>(_lowLevel.ProcessThrownException(new OAuthRemoteUserInteractionRequiredException()));
            // The log still holds only the first warning, so nothing was logged for this
            // exception.
            Assert.Single(_log);
        }
    }
}
