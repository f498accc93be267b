/*
 * Encrypts and decrypts data with AES-256 in CBC mode, either to and from files or as base64
 * strings. Each public method first copies a fixed key string out of a SecureString into a byte
 * array and hashes it with SHA-256. It then hands that 32-byte value to AES_Encrypt or AES_Decrypt
 * as the password. Those two rebuild a fixed salt the same way and run PBKDF2 over the password
 * and salt to get both the key and the IV. The file pair shares one key string and the text pair
 * another, so data must be read back through the matching partner method.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Text;

namespace com.Eldeto.Utilities {
    /// <summary>
    /// Declared unsafe so the copy-out steps can walk the unmanaged ANSI buffer with byte pointers.
    /// </summary>
    unsafe class AEScrypto
    {
        /// <summary>
        /// The key and IV come from passwordBytes and the fixed salt, so the same password gives
        /// the same key and IV on every call; callers pass the SHA-256 digest of a key string. The
        /// default PKCS7 padding rounds the output up to the next multiple of 16 bytes, so 9 bytes
        /// of input give 16 and 16 bytes give 32.
        /// </summary>
        static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;
            // The salt is appended one character at a time into a SecureString and is copied out
            // only briefly below.
            SecureString secStr = new SecureString();

            #region password string

            secStr.AppendChar('S');
			secStr.AppendChar('A');
			secStr.AppendChar('L');
			secStr.AppendChar('T');
			secStr.AppendChar('_');
			secStr.AppendChar('P');
			secStr.AppendChar('L');
			secStr.AppendChar('A');
			secStr.AppendChar('C');
			secStr.AppendChar('E');
			secStr.AppendChar('H');
			secStr.AppendChar('O');
			secStr.AppendChar('L');
			secStr.AppendChar('D');
			secStr.AppendChar('E');
			secStr.AppendChar('R');

			#endregion

			byte[] saltBytes = null;
			try
			{
				// Copies the characters into an unmanaged, null-terminated ANSI buffer, and the
				// pointer walk below depends on that terminator.
				IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
				try
				{
					var ptr = (byte*)pSecureString.ToPointer();

					var charPtr = ptr;
					// The loop stops with charPtr one past the terminator, hence the minus one:
					// for a three-character string it ends at ptr + 4 and len is 3.
					while (*charPtr++ != 0) { }

					var len = (int)(charPtr - ptr - 1);
					saltBytes = new byte[len];

					for (int i = 0; i < len; i++)
					{
						saltBytes[i] = ptr[i];
					}
				}
				finally
				{
					// Zeroes and frees the unmanaged copy even if the byte copy throws, so the
					// buffer is not left allocated.
					Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
				}
			}
			finally
			{
				// Runs last, after the inner finally, whether or not the conversion succeeded.
				secStr.Dispose();
			}

			using (MemoryStream ms = new MemoryStream())
            {
                using(RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    // Uses PBKDF2 with 1000 iterations, and the same password and salt always
                    // yield the same byte stream.
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);

                    // The key and IV come from one derived stream in this order: the first 32
                    // bytes are the key and the next 16 are the IV. AES_Decrypt must request them
                    // in the same order, or it will derive a different key.
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    // Closing the CryptoStream writes the final padded block. ToArray is called
                    // after that, and it still works even though the close also closes the
                    // MemoryStream.
                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes;
        }

        /// <summary>
        /// Mirrors AES_Encrypt, with the same salt, iteration count and key-then-IV order, but with
        /// a decryptor in place of the encryptor. Damaged input, or input made with another
        /// password, normally fails with a CryptographicException when the stream closes, because
        /// the padding does not check out.
        /// </summary>
        static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;
            SecureString secStr = new SecureString();

            #region password string

            // Must yield the same salt as AES_Encrypt, or nothing that method wrote can be
            // decrypted.
            secStr.AppendChar('S');
			secStr.AppendChar('A');
			secStr.AppendChar('L');
			secStr.AppendChar('T');
			secStr.AppendChar('_');
			secStr.AppendChar('P');
			secStr.AppendChar('L');
			secStr.AppendChar('A');
			secStr.AppendChar('C');
			secStr.AppendChar('E');
			secStr.AppendChar('H');
			secStr.AppendChar('O');
			secStr.AppendChar('L');
			secStr.AppendChar('D');
			secStr.AppendChar('E');
			secStr.AppendChar('R');

			#endregion

			byte[] saltBytes = null;
			try
			{
				IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
				try
				{
					var ptr = (byte*)pSecureString.ToPointer();

					var charPtr = ptr;
					while (*charPtr++ != 0) { }

					var len = (int)(charPtr - ptr - 1);
					saltBytes = new byte[len];

					for (int i = 0; i < len; i++)
					{
						saltBytes[i] = ptr[i];
					}
				}
				finally
				{
					Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
				}
			}
			finally
			{
				secStr.Dispose();
			}

			using (MemoryStream ms = new MemoryStream())
            {
                using(RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);

                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);
                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        // Close processes the final block and removes the padding, so the
                        // plaintext is complete in ms only after it.
                        cs.Close();
                    }

                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }

        /// <summary>
        /// Writes content as UTF-8, encrypted with the digest of the file key string, replacing any
        /// existing file; LoadFileAndDecrypt reads it back.
        /// </summary>
        public static void EncryptThenSaveToFile(string file, string content)
        {
            SecureString secStr = new SecureString();
            #region password string

            // This is the file key string; both LoadFileAndDecrypt overloads build the same one,
            // and any change here must be made in all three methods.
            secStr.AppendChar('F');
			secStr.AppendChar('I');
			secStr.AppendChar('L');
			secStr.AppendChar('E');
			secStr.AppendChar('_');
			secStr.AppendChar('K');
			secStr.AppendChar('E');
			secStr.AppendChar('Y');
			secStr.AppendChar('_');
			secStr.AppendChar('P');
			secStr.AppendChar('L');
			secStr.AppendChar('A');
			secStr.AppendChar('C');
			secStr.AppendChar('E');
			secStr.AppendChar('H');
			secStr.AppendChar('O');
			secStr.AppendChar('L');
			secStr.AppendChar('D');
			secStr.AppendChar('E');
			secStr.AppendChar('R');

			#endregion
			byte[] passwordBytes = null;
            try
            {
                IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
                try
                {
                    var ptr = (byte*)pSecureString.ToPointer();

                    var charPtr = ptr;
                    while (*charPtr++ != 0) { }

                    var len = (int)(charPtr - ptr - 1);
                    passwordBytes = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        passwordBytes[i] = ptr[i];
                    }
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
                }
            }
            finally
            {
                secStr.Dispose();
            }

            // Hashing always gives 32 bytes, whatever the length of the key string, and that
            // digest is the password AES_Encrypt feeds to PBKDF2.
            byte[] newPasswordBytes = SHA256.Create().ComputeHash(passwordBytes);
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(content);
            byte[] encryptedBytes = AES_Encrypt(bytesToBeEncrypted, newPasswordBytes);

            // WriteAllBytes creates or overwrites the file, and nothing is written if encryption
            // throws first.
            File.WriteAllBytes(file, encryptedBytes);
        }

        /// <summary>
        /// Returns the text written by EncryptThenSaveToFile. A missing or zero-length file yields
        /// an empty string rather than an exception, and any other read or decryption failure
        /// propagates.
        /// </summary>
        public static void LoadFileAndDecrypt(string file, out string content)
        {
            SecureString secStr = new SecureString();
            #region password string
            secStr.AppendChar('F');
			secStr.AppendChar('I');
			secStr.AppendChar('L');
			secStr.AppendChar('E');
			secStr.AppendChar('_');
			secStr.AppendChar('K');
			secStr.AppendChar('E');
			secStr.AppendChar('Y');
			secStr.AppendChar('_');
			secStr.AppendChar('P');
			secStr.AppendChar('L');
			secStr.AppendChar('A');
			secStr.AppendChar('C');
			secStr.AppendChar('E');
			secStr.AppendChar('H');
			secStr.AppendChar('O');
			secStr.AppendChar('L');
			secStr.AppendChar('D');
			secStr.AppendChar('E');
			secStr.AppendChar('R');
			#endregion

			byte[] passwordBytes = null;
            try
            {
                IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
                try
                {
                    var ptr = (byte*)pSecureString.ToPointer();

                    var charPtr = ptr;
                    while (*charPtr++ != 0) { }

                    var len = (int)(charPtr - ptr - 1);
                    passwordBytes = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        passwordBytes[i] = ptr[i];
                    }
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
                }
            }
            finally
            {
                secStr.Dispose();
            }

            byte[] newPasswordBytes = SHA256.Create().ComputeHash(passwordBytes);

            if ( File.Exists(file) == false)
            {
                content = "";
                return;
            }

            byte[] bytesToBeDecrypted = File.ReadAllBytes(file);

            // A zero-length file is treated like a missing one, so an emptied file reads as empty
            // text instead of reaching the decryptor.
            if ( bytesToBeDecrypted.Length == 0 )
            {
                content = "";
                return;
            }

            byte[] decryptedBytes = AES_Decrypt(bytesToBeDecrypted, newPasswordBytes);
            // Decodes as UTF-8, the encoding EncryptThenSaveToFile used.
            content = Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Follows the same steps as the string overload but hands back the decrypted bytes in a
        /// new MemoryStream owned by the caller; a missing or empty file gives an empty stream.
        /// </summary>
        public static void LoadFileAndDecrypt(string file, out MemoryStream content)
        {
            SecureString secStr = new SecureString();
            #region password string
            secStr.AppendChar('F');
			secStr.AppendChar('I');
			secStr.AppendChar('L');
			secStr.AppendChar('E');
			secStr.AppendChar('_');
			secStr.AppendChar('K');
			secStr.AppendChar('E');
			secStr.AppendChar('Y');
			secStr.AppendChar('_');
			secStr.AppendChar('P');
			secStr.AppendChar('L');
			secStr.AppendChar('A');
			secStr.AppendChar('C');
			secStr.AppendChar('E');
			secStr.AppendChar('H');
			secStr.AppendChar('O');
			secStr.AppendChar('L');
			secStr.AppendChar('D');
			secStr.AppendChar('E');
			secStr.AppendChar('R');
			#endregion

			byte[] passwordBytes = null;
            try
            {
                IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
                try
                {
                    var ptr = (byte*)pSecureString.ToPointer();

                    var charPtr = ptr;
                    while (*charPtr++ != 0) { }

                    var len = (int)(charPtr - ptr - 1);
                    passwordBytes = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        passwordBytes[i] = ptr[i];
                    }
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
                }
            }
            finally
            {
                secStr.Dispose();
            }

            byte[] newPasswordBytes = SHA256.Create().ComputeHash(passwordBytes);

            if (File.Exists(file) == false)
            {
                content = new MemoryStream(Encoding.UTF8.GetBytes(""));
                return;
            }

            byte[] bytesToBeDecrypted = File.ReadAllBytes(file);

            if (bytesToBeDecrypted.Length == 0)
            {
                content = new MemoryStream(Encoding.UTF8.GetBytes(""));
                return;
            }

            byte[] decryptedBytes = AES_Decrypt(bytesToBeDecrypted, newPasswordBytes);
            // The stream wraps the decrypted array directly and starts at position 0, so it can be
            // read without seeking.
            content = new MemoryStream(decryptedBytes);
        }

        #region random string

        /// <summary>
        /// Returns six bytes from the cryptographic random generator. Encrypt puts them in front of
        /// the text and Decrypt skips exactly six, so this size and startidx in Decrypt must change
        /// together.
        /// </summary>
        public static byte[] GetRandomBytes()
        {
            int _saltSize = 6;
            byte[] ba = new byte[_saltSize];
            RNGCryptoServiceProvider.Create().GetBytes(ba);

            return ba;
        }
        #endregion

        #region cross-platform encrypt/decrypt

        ////////////-----------------------------------------////////////
        /// encrypt : plain->AES->base64
        /// decrypt : base64->AES->plain
        public static string Encrypt(string text)
        {
            // Encrypt and Decrypt must build the same text key string, which differs from the file
            // key, so their output cannot be swapped with that of the file methods.
            SecureString secStr = new SecureString();
            #region password string

            secStr.AppendChar('T');
            secStr.AppendChar('E');
            secStr.AppendChar('X');
            secStr.AppendChar('T');
            secStr.AppendChar('_');
            secStr.AppendChar('K');
            secStr.AppendChar('E');
            secStr.AppendChar('Y');
            secStr.AppendChar('_');
            secStr.AppendChar('P');
            secStr.AppendChar('L');
            secStr.AppendChar('A');
            secStr.AppendChar('C');
            secStr.AppendChar('E');
            secStr.AppendChar('H');
            secStr.AppendChar('O');
            secStr.AppendChar('L');
            secStr.AppendChar('D');
            secStr.AppendChar('E');
            secStr.AppendChar('R');

            #endregion
            byte[] inBytes = Encoding.UTF8.GetBytes(text);
            byte[] Bytes = null;
            byte[] passwordBytes = null;

            try
            {
                IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
                try
                {
                    var ptr = (byte*)pSecureString.ToPointer();

                    var charPtr = ptr;
                    while (*charPtr++ != 0) { }

                    var len = (int)(charPtr - ptr - 1);
                    passwordBytes = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        passwordBytes[i] = ptr[i];
                    }
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
                }
            }
            finally
            {
                secStr.Dispose();
            }
            // Applies the same hashing as the file methods, giving a 32-byte password for
            // AES_Encrypt.
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes); // overwrite 

            // Because the key and IV are the same on every call, these six random bytes make two
            // encryptions of the same text differ. For example, the text "abc" is 3 UTF-8 bytes,
            // the combined buffer is 9, padding makes 16 bytes of ciphertext, and the base64
            // result has 24 characters.
            byte[] randBytes = GetRandomBytes();
            byte[] newinBytes = new byte[randBytes.Length + inBytes.Length];
            for (int i = 0; i < randBytes.Length; ++i)
                newinBytes[i] = randBytes[i];

            for (int i = 0; i < inBytes.Length; ++i)
                newinBytes[i + randBytes.Length] = inBytes[i];

            Bytes = AES_Encrypt(newinBytes, passwordBytes);
            return Convert.ToBase64String(Bytes);
        }
        /// <summary>
        /// Reverses Encrypt, and the argument must be base64 from Encrypt. Text that is not base64
        /// fails in FromBase64String with a FormatException, and valid base64 made some other way
        /// normally fails in AES_Decrypt.
        /// </summary>
        public static string Decrypt(string decryptedText)
        {
            SecureString secStr = new SecureString();
            #region password string

            secStr.AppendChar('T');
            secStr.AppendChar('E');
            secStr.AppendChar('X');
            secStr.AppendChar('T');
            secStr.AppendChar('_');
            secStr.AppendChar('K');
            secStr.AppendChar('E');
            secStr.AppendChar('Y');
            secStr.AppendChar('_');
            secStr.AppendChar('P');
            secStr.AppendChar('L');
            secStr.AppendChar('A');
            secStr.AppendChar('C');
            secStr.AppendChar('E');
            secStr.AppendChar('H');
            secStr.AppendChar('O');
            secStr.AppendChar('L');
            secStr.AppendChar('D');
            secStr.AppendChar('E');
            secStr.AppendChar('R');

            #endregion
            byte[] cipherBytes = Convert.FromBase64String(decryptedText);
            byte[] passwordBytes = null;
            try
            {
                IntPtr pSecureString = Marshal.SecureStringToGlobalAllocAnsi(secStr);
                try
                {
                    var ptr = (byte*)pSecureString.ToPointer();

                    var charPtr = ptr;
                    while (*charPtr++ != 0) { }

                    var len = (int)(charPtr - ptr - 1);
                    passwordBytes = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        passwordBytes[i] = ptr[i];
                    }
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocAnsi(pSecureString);
                }
            }
            finally
            {
                secStr.Dispose();
            }
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes); // overwrite 
            byte[] decryptedBytes = AES_Decrypt(cipherBytes, passwordBytes);
            // Skips the six random bytes that Encrypt put in front. Anything from Encrypt decrypts
            // to at least six bytes, so the trimmed length is not negative for such input; for
            // example, the 9 bytes from "abc" trim to 3.
            int startidx = 6;
            byte[] trimBytes = new byte[decryptedBytes.Length - startidx];
            for (int i = startidx; i < decryptedBytes.Length; ++i)
                trimBytes[i - startidx] = decryptedBytes[i];
            // Decodes the remainder as UTF-8, matching the encoding Encrypt used.
            return Encoding.UTF8.GetString(trimBytes);
        }

        #endregion
    }
}
