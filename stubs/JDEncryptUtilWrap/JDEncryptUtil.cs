// Stand-in for JDEncryptUtilWrap, the wrapper of an outside native encryption DLL that cannot be
// had: it encrypts with AES under a key made for this process.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JDEncryptUtilWrap
{
	public static class JDEncryptUtil
	{
		private static readonly Aes s_aes = Aes.Create();

		/// <summary>
		/// Hands back, in a native ANSI buffer, the Base64 of the IV and the ciphertext; false where
		/// msg cannot be encrypted.
		/// </summary>
		public static bool EncryptMessage(string msg, ref IntPtr buffer)
		{
			try
			{
				byte[] plain = Encoding.UTF8.GetBytes(msg);
				lock (s_aes)
				{
					s_aes.GenerateIV();
					using (ICryptoTransform encryptor = s_aes.CreateEncryptor())
					{
						byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
						byte[] result = new byte[s_aes.IV.Length + cipher.Length];
						s_aes.IV.CopyTo(result, 0);
						cipher.CopyTo(result, s_aes.IV.Length);
						buffer = Marshal.StringToHGlobalAnsi(Convert.ToBase64String(result));
					}
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void FreeBuffer(IntPtr buffer)
		{
			Marshal.FreeHGlobal(buffer);
		}
	}
}
