/*
 * Turns a string into UTF-8 bytes, protects them with DPAPI in local machine scope with no extra
 * entropy, and returns Base64; Decrypt reverses each step, so the text decrypts only on the same
 * machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Welletec.AU.CacheProxyServer
{
	/// <summary>
	/// Шифрование строк средствами DPAPI; зашифрованные байты хранятся как текст Base64.
	/// </summary>
	public static class DPAPI
	{
		public enum KeyType { MachineKey }

		public static string Encrypt(KeyType keyType, string text)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
		}

		public static string Decrypt(string cipherText)
		{
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.LocalMachine));
		}
	}
}
