/*
 * Checks the persistent refresh token and client credential storages. Values written by one
 * instance are read back by new instances, with a given folder or without one. ClearAll on the
 * refresh token storage also removes the client credential. A refresh token past its expiry reads
 * as null.
 */
using System;
using System.IO;
using System.Threading;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;
using SolviVan.OAuthClientLibrary.Interfaces.LowLevel;
using SolviVan.OAuthClientLibrary.Storage;
using Xunit;

namespace SolviVan.OAuthClientLibrary.Tests
{
    public class StorageTests : IDisposable
    {
        private readonly string _location = Path.Combine(Path.GetTempPath(), "oauth-storage-" + Guid.NewGuid().ToString("N"));

        private readonly string _clientID = "storage-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            if (Directory.Exists(_location))
                Directory.Delete(_location, true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoredValuesAreReadBackByANewInstanceUntilClearAll(bool givenLocation)
        {
            // A null location makes the storages keep their data somewhere other than _location.
            // The folder assertion below checks that _location is created only when it is given.
            var location = givenLocation ? _location : null;
            var token = new Token("refresh-1".ToSecureString(), new Expiry(TimeSpan.FromHours(1)));

            new PersistentOAuthRefreshTokenStorage(location).Store(_clientID, "read", "", token, null);
            new PersistentOAuthClientCredentialStorage(location).Store(_clientID, new ClientCredential { Secret = "secret-1".ToSecureString(), InstanceID = "instance-1".ToSecureString() }, null);

            var readToken = new PersistentOAuthRefreshTokenStorage(location).Read(_clientID, "read", "", null);
            var readCredential = new PersistentOAuthClientCredentialStorage(location).Read(_clientID, null);
            Assert.Equal("refresh-1", readToken.RAWToken.FromSecureString());
            // The expiry survives the round trip and compares equal to the one stored.
            Assert.Equal(token.Expiry, readToken.Expiry);
            Assert.Equal("secret-1", readCredential.Secret.FromSecureString());
            Assert.Equal("instance-1", readCredential.InstanceID.FromSecureString());
            Assert.Equal(givenLocation, Directory.Exists(_location));

            // Called only on the refresh token storage, yet the credential read below is null as
            // well.
            new PersistentOAuthRefreshTokenStorage(location).ClearAll(_clientID);

            Assert.Null(new PersistentOAuthRefreshTokenStorage(location).Read(_clientID, "read", "", null));
            Assert.Null(new PersistentOAuthClientCredentialStorage(location).Read(_clientID, null));
        }

        [Fact]
        public void AnExpiredRefreshTokenReadsAsNull()
        {
            var storage = new PersistentOAuthRefreshTokenStorage(_location);
            // The expiry is 300 ms and the sleep is 600 ms, which leaves a margin so the token has
            // surely expired when it is read.
            storage.Store(_clientID, "read", "", new Token("refresh-1".ToSecureString(), new Expiry(TimeSpan.FromMilliseconds(300))), null);

            Thread.Sleep(600);

            Assert.Null(storage.Read(_clientID, "read", "", null));
        }
    }
}
