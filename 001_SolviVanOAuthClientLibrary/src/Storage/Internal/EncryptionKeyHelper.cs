/*
 * Creates, protects and reads the per-client key file, and builds configured Rijndael instances.
 * On first use it generates a random key and IV and stores them as base64 in an XML document of
 * the form KeyData/Key and KeyData/IV. It protects that document with DPAPI for the current user,
 * using the entropy string, and writes it. Later calls unprotect and parse the same document. The
 * block size, key size, mode and padding here must match whatever encrypted the existing data.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SolviVan.OAuthClientLibrary.Extensions;

namespace SolviVan.OAuthClientLibrary.Storage.Internal
{
    public static class EncryptionKeyHelper
    {
        /// <summary>
        /// These element names define the file layout; renaming them would stop existing key files
        /// from being found.
        /// </summary>
        private const string KeyDataNode = "KeyData";
        private const string KeyNode = "Key";
        private const string IVNode = "IV";

        // Set the block size to something that works for .NET 4.5 and iOS (Mono)
        //  https://forums.xamarin.com/discussion/49855/rijndaelmanaged-and-aes-interoperability-and-paddingmode
        public const int BlockSize = 256;

        // Set the key size to something that works for .NET 4.5 and iOS (Mono)
        //  https://forums.xamarin.com/discussion/49855/rijndaelmanaged-and-aes-interoperability-and-paddingmode
        public const int KeySize = 256;

        /// <summary>
        /// Changing the mode or padding would make values already stored undecryptable.
        /// </summary>
        public static readonly CipherMode CipherMode = CipherMode.CBC;

        public static readonly PaddingMode PaddingMode = PaddingMode.PKCS7;

        /// <summary>
        /// The entropy must match the one used when the file was created, or DPAPI unprotection
        /// fails.
        /// </summary>
        public static void ReadKeyFile(FileStreamContext fileStreamContext, string keyFilePath, string entropy, out SecureString key, out SecureString iv)
        {
            if (fileStreamContext == null)
            {
                throw new ArgumentNullException(nameof(fileStreamContext));
            }

            if (string.IsNullOrWhiteSpace(keyFilePath))
            {
                throw new ArgumentNullException(nameof(keyFilePath));
            }

            if (string.IsNullOrWhiteSpace(entropy))
            {
                throw new ArgumentNullException(nameof(entropy));
            }

            var keyDataNode = GetKeyDataNode(fileStreamContext, keyFilePath, entropy);
            key = SecureReadDocumentNodeValue(keyDataNode, KeyNode);
            iv = SecureReadDocumentNodeValue(keyDataNode, IVNode);
        }

        /// <summary>
        /// Null arguments produce a random key or IV; otherwise each is base64-decoded. At 256 bits
        /// both are 32 bytes, which is 44 base64 characters, and an IV of any other length is
        /// rejected because it must equal the block size.
        /// </summary>
        public static RijndaelManaged GetRijndaelManaged(SecureString key = null, SecureString iv = null)
        {
            var rijndaelEncryption = new RijndaelManaged
            {
                BlockSize = BlockSize,
                KeySize = KeySize,
                Mode = CipherMode,
                Padding = PaddingMode,
            };

            if (key == null)
            {
                rijndaelEncryption.GenerateKey();
            }
            else
            {
                rijndaelEncryption.Key = Convert.FromBase64String(key.FromSecureString());
            }

            if (iv == null)
            {
                rijndaelEncryption.GenerateIV();
            }
            else
            {
                rijndaelEncryption.IV = Convert.FromBase64String(iv.FromSecureString());
            }

            return rijndaelEncryption;
        }

        private static XmlNode GetKeyDataNode(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
        {
            var document = LoadAndDecrypt(fileStreamContext, keyFilePath, entropy);
            return document[KeyDataNode];
        }

        private static XmlDocument LoadAndDecrypt(FileStreamContext fileStreamContext, string keyFilePath, string entropy)
        {
            // On first run the new document is saved and returned directly, without being read
            // back.
            if (!fileStreamContext.FileExists(keyFilePath))
            {
                var document = GenerateKeyFileDocument();
                EncryptAndSave(fileStreamContext, keyFilePath, entropy, document);
                return document;
            }
            else
            {
                // The file is copied whole into memory in 1 KB chunks, because Unprotect needs a
                // single byte array.
                using (var outputStream = new MemoryStream())
                {
                    using (var inputStream = fileStreamContext.OpenRead(keyFilePath))
                    {
                        var buffer = new byte[1024];
                        var read = 0;
                        while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outputStream.Write(buffer, 0, read);
                        }
                    }

                    var protectedBytes = outputStream.ToArray();
                    // CurrentUser scope means only the same Windows user can unprotect the file;
                    // the entropy is the UTF-8 bytes of the entropy string.
                    var decrypted = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser);
                    var xmlData = Encoding.UTF8.GetString(decrypted);

                    var document = new XmlDocument();
                    document.LoadXml(xmlData);
                    return document;
                }
            }
        }

        private static XmlDocument GenerateKeyFileDocument()
        {
            byte[] key, iv;
            // The keys come from an unkeyed GetRijndaelManaged call, so their sizes match the
            // configured 256 bits.
            GenerateKeyAndIV(out key, out iv);

            var document = new XmlDocument();

            var keyNode = document.CreateElement(KeyNode);
            keyNode.InnerText = Convert.ToBase64String(key);

            var ivNode = document.CreateElement(IVNode);
            ivNode.InnerText = Convert.ToBase64String(iv);

            var keyDataNode = document.CreateElement(KeyDataNode);
            keyDataNode.AppendChild(keyNode);
            keyDataNode.AppendChild(ivNode);

            document.AppendChild(keyDataNode);

            return document;
        }

        private static void GenerateKeyAndIV(out byte[] key, out byte[] iv)
        {
            using (var rijndaelEncryption = GetRijndaelManaged())
            {
                key = rijndaelEncryption.Key;
                iv = rijndaelEncryption.IV;
            }
        }

        private static void EncryptAndSave(FileStreamContext fileStreamContext, string keyFilePath, string entropy, XmlDocument keyDocument)
        {
            // Overwrite true opens in Create mode, truncating any existing file.
            using (var outputStream = fileStreamContext.OpenWrite(keyFilePath, true))
            {
                var protectedXml = ProtectedData.Protect(Encoding.UTF8.GetBytes(keyDocument.OuterXml), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser);
                outputStream.Write(protectedXml, 0, protectedXml.Length);
            }
        }

        private static SecureString SecureReadDocumentNodeValue(XmlNode keyDataNode, string nodeName)
        {
            // The value stays base64 inside the SecureString and is decoded only when a cipher is
            // built.
            return keyDataNode[nodeName].InnerText.ToSecureString();
        }
    }
}
