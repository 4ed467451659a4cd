/*
 * Lets a token's raw SecureString and Expiry pass through BinaryFormatter and come out as base64
 * text. GetObjectData writes the raw token as a plain string under "T" and the expiry under "E",
 * and the protected constructor reads the same keys back. Serialise and Deserialise wrap the
 * formatter with base64, so the two keys must stay in step.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;
using SolviVan.OAuthClientLibrary.Extensions;
using SolviVan.OAuthClientLibrary.Interfaces;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    [Serializable]
    public class SerialisableToken : ISerializable
    {
        public SecureString RAWToken { get; private set; }

        public Expiry Expiry { get; private set; }

        public SerialisableToken(Token token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            this.RAWToken = token.RAWToken;
            this.Expiry = token.Expiry;
        }

        public Token ToToken()
        {
            return new Token(this.RAWToken, this.Expiry);
        }

        protected SerialisableToken(SerializationInfo info, StreamingContext context)
        {
            this.RAWToken = info.GetString("T").ToSecureString();
            // `as` leaves Expiry null if the stored object isn't an Expiry.
            this.Expiry = info.GetValue("E", typeof(Expiry)) as Expiry;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("T", this.RAWToken.FromSecureString());
            info.AddValue("E", this.Expiry);
        }

        public string Serialise()
        {
            var formatter = new BinaryFormatter();
            using (var memoryStream = new MemoryStream())
            {
                formatter.Serialize(memoryStream, this);
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        public static SerialisableToken Deserialise(string tokenData)
        {
            if (string.IsNullOrWhiteSpace(tokenData))
            {
                // Blank input gives null, which ReadToken passes on as a null token.
                return null;
            }

            var formatter = new BinaryFormatter();
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(tokenData)))
            {
                var deserialised = formatter.Deserialize(memoryStream);
                // Data of any other type deserialises to null instead of throwing.
                return deserialised as SerialisableToken;
            }
        }
    }
}
