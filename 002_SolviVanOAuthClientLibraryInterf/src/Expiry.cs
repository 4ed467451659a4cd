/*
 * Holds an expiry moment and derives the time left from the current UTC clock on every read, so
 * ExpiresIn and HasExpired change as time passes. It can be built from an absolute UTC time or
 * from a duration counted from now. Equality and hashing use only ExpiryUTC.
 */
using System;

namespace SolviVan.OAuthClientLibrary.Interfaces
{
    [Serializable]
    public class Expiry : IEquatable<Expiry>
    {
        public DateTime ExpiryUTC { get; private set; }

        public TimeSpan ExpiresIn
        {
            get
            {
                return (ExpiryUTC - DateTime.UtcNow);
            }

            private set
            {
                // The duration is fixed to an absolute time once, at construction; for example,
                // one hour at 10:00 UTC gives 11:00 UTC.
                ExpiryUTC = DateTime.UtcNow.Add(value);
            }
        }

        public bool HasExpired
        {
            get
            {
                // At the exact expiry moment ExpiresIn is zero, which does not yet count as
                // expired.
                return (ExpiresIn < TimeSpan.Zero);
            }
        }

        public Expiry(DateTime expiryUTC)
        {
            ExpiryUTC = expiryUTC;
        }

        public Expiry(TimeSpan expiresIn)
        {
            ExpiresIn = expiresIn;
        }

        public override string ToString()
        {
            return string.Format("[At: {0:yyyy-MM-dd} UTC, In: {1:d\\.hh\\:mm\\:ss}]", ExpiryUTC, ExpiresIn);
        }

        public static bool operator ==(Expiry expiry1, Expiry expiry2)
        {
            // The reference check lets two nulls compare equal; a null on the left with a non-null
            // on the right is unequal.
            return (object.ReferenceEquals(expiry1, expiry2)) || (!object.ReferenceEquals(expiry1, null) && expiry1.Equals(expiry2));
        }

        public static bool operator !=(Expiry expiry1, Expiry expiry2)
        {
            return !(expiry1 == expiry2);
        }

        public bool Equals(Expiry other)
        {
            return (!object.ReferenceEquals(other, null) && (ExpiryUTC == other.ExpiryUTC));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Expiry);
        }

        public override int GetHashCode()
        {
            return ExpiryUTC.GetHashCode();
        }
    }
}
