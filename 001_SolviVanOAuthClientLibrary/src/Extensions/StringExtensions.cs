/*
 * Hashes strings into short lowercase identifiers. GetMD5 returns the full MD5 digest as hex.
 * GetSHA1 takes a SHA-1 digest, renders it through Base32Encode or as hex, and then cuts it to a
 * set length.
 */
namespace SolviVan.OAuthClientLibrary.Extensions
{
	using System;
	using System.Security.Cryptography;
	using System.Text;

	public static class StringExtensions
	{
		private static readonly char[] Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567".ToCharArray();


		/// <summary>
		/// Twelve characters keep 60 bits in base32 (5 bits each) or 48 bits in hex (4 bits each).
		/// </summary>
		private const int DefaultMaximumHashCharacters = 12;
		private const int Base32InputByteSize = 8;
		private const int Base32OutputByteSize = 5;

		public static string GetMD5(this string value)
		{
			value = value ?? string.Empty;
			byte[] hashBytes;
			// http://blogs.msdn.com/b/csharpfaq/archive/2006/10/09/how-do-i-calculate-a-md5-hash-from-a-string_3f00_.aspx
#pragma warning disable CC0022 // Should dispose object
			using (var hasher = new MD5CryptoServiceProvider()) hashBytes = hasher.ComputeHash(new UTF8Encoding().GetBytes(value));
#pragma warning restore CC0022 // Should dispose object

			var stringBuilder = new StringBuilder();
			foreach (var b in hashBytes)
				stringBuilder.Append(b.ToString("X2"));

			return stringBuilder.ToString().ToLower();
		}

		public static string GetSHA1(this string value, bool base32Encode = true, int maximumHashCharacters = DefaultMaximumHashCharacters)
		{
			value = value ?? string.Empty;
			// ASCII encoding turns each non-ASCII character into '?', so such strings can share a
			// hash.
			var bytes = Encoding.ASCII.GetBytes(value);
			byte[] hashBytes;
#pragma warning disable CC0022 // Should dispose object
			using (var sha1 = new SHA1Managed()) hashBytes = sha1.ComputeHash(bytes);
#pragma warning restore CC0022 // Should dispose object

			if (base32Encode)
			{
				// The 20-byte digest yields 32 base32 characters or 40 hex characters. A
				// maximumHashCharacters above that, or below zero, makes Substring throw.
				return Base32Encode(hashBytes)
						   .Substring(0, maximumHashCharacters);        // If you want to make them harder to guess, make this higher - but you won't be able to re-produce their original file names
			}
			else
			{
				var stringBuilder = new StringBuilder();
				foreach (var b in hashBytes)
					stringBuilder.Append(b.ToString("X2"));

				return stringBuilder.ToString()
									.ToLower()
									.Substring(0, maximumHashCharacters);       // If you want to make them harder to guess, make this higher - but you won't be able to re-produce their original file names
			}
		}


		/// <summary>
		/// Reads the bytes as one bit stream at five bits per character, with index as the bit
		/// offset inside data[i]. A final partial group is padded with zero bits, and no '=' is
		/// added.
		/// </summary>
		private static string Base32Encode(byte[] data)
		{
			var i = 0;
			var index = 0;
			var encodedString = new StringBuilder();

			while (i < data.Length)
			{
				int currentByte = data[i];
				int digit;

				// An offset above 3 leaves fewer than 5 bits in this byte. For example, index 5
				// takes the low 3 bits, shifts them left by 2 and adds the next byte's top 2 bits,
				// leaving index at 2.
				if (index > (Base32InputByteSize - Base32OutputByteSize))
				{
					int nextByte = (i + 1 < data.Length) ? data[i + 1] : 0;

					digit = currentByte & (0xFF >> index);
					index = (index + Base32OutputByteSize) % Base32InputByteSize;
					digit <<= index;
					digit |= nextByte >> (Base32InputByteSize - index);
					i++;
				}
				else
				{
					digit = (currentByte >> (Base32InputByteSize - (index + Base32OutputByteSize))) & 0x1F;
					index = (index + Base32OutputByteSize) % Base32InputByteSize;

					if (index == 0)
						i++;
				}

				encodedString.Append(Base32Alphabet[digit]);
			}

			return encodedString.ToString();
		}
	}
}
