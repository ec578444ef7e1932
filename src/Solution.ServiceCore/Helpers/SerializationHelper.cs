/*
 * Writes any XmlSerializer-capable object to a file, encrypted with AES under one fixed 32-byte
 * key held in the class.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Solution.ServiceCore.Helpers
{
	public static class SerializationHelper
	{
		private static readonly byte[] Key = {
			0x28, 0x59, 0x3e, 0x6C, 0x33, 0x4F, 0x20, 0x3d, 0x5c, 0x6D, 0x40, 0x0C, 0x5F, 0x64, 0x03, 0x39,
			0x4C, 0x7D, 0x43, 0x72, 0x0e, 0x27, 0x50, 0x0d, 0x37, 0x74, 0x20, 0x31, 0x15, 0x42, 0x78, 0x46
		};

		// XmlSerializer, then AES: the random IV first, then the cipher text.
		public static void SerializeToEncryptedXml<T>(T value, string path) {
			using(Aes aes = Aes.Create()) {
				aes.Key = Key;
				aes.GenerateIV();
				// File.Create overwrites an existing file at the path.
				using(FileStream file = File.Create(path)) {
					file.Write(aes.IV, 0, aes.IV.Length);
					// Disposing the CryptoStream writes the final padded block; a reader takes the
					// first 16 bytes, the IV size of AES, as the IV before decrypting the rest.
					using(var crypto = new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
						new XmlSerializer(typeof(T)).Serialize(crypto, value);
					}
				}
			}
		}
	}
}
