/*
 * Encrypts and decrypts files and short strings with AES-256 in CBC mode, keyed from fixed strings
 * embedded in the code. Each public method copies its key literal into a SecureString, reads it
 * back as ANSI bytes through an unmanaged buffer, hashes them with SHA-256, and hands the 32-byte
 * result as the password to AES_Encrypt or AES_Decrypt. Those private helpers rebuild a salt the
 * same way and run PBKDF2 over the password and salt to get the key and IV. The file methods share
 * one key literal and store raw ciphertext; Encrypt and Decrypt share another, add a six-byte
 * random prefix and exchange Base64 text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Linq;
using System.Text;


namespace com.Eldeto.Utilities
{
    /// <summary>
    /// Holds no state: every method is static and rebuilds its salt and password bytes on each
    /// call, so the methods can be called in any order.
    /// </summary>
    class AEScrypto
    {
        /// <summary>
        /// Key and IV come only from passwordBytes and the embedded salt, so the same password and
        /// plaintext always give the same ciphertext. Output length is the input rounded up to a
        /// multiple of 16, plus a full extra block when the input is already aligned: for example,
        /// 9 bytes become 16 and 16 become 32.
        /// </summary>
        static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            SecureString pass = new SecureString();
            // The salt text is appended char by char into a SecureString; the outer finally
            // disposes it even if the copy below throws.
            foreach (char c in "SALT_PLACEHOLDER") pass.AppendChar(c);

            byte[] saltBytes = null;
            try
            {
                // SecureStringToGlobalAllocAnsi returns an unmanaged, NUL-terminated ANSI copy;
                // the inner finally zeroes and frees that buffer once the bytes are copied out.
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(pass);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as salt
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        // Walks to the terminating NUL to count the bytes, so size excludes the
                        // terminator; for example, a 4-character string gives size 4.
                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        saltBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            // Copies while advancing bytes; because p2 already marks the end, the
                            // loop stops before the NUL and never reads it.
                            saltBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                pass.Dispose();
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    // A 256-bit key with a 128-bit block selects AES-256; the slices derived below
                    // are sized from these values, 256/8 = 32 key bytes and 128/8 = 16 IV bytes.
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // PBKDF2 with 1000 iterations; Rfc2898DeriveBytes throws ArgumentException if
                    // the salt is shorter than 8 bytes.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    // GetBytes continues the same derived stream, so the IV is bytes 33 to 48
                    // after the 32 key bytes; AES_Decrypt must request the key and then the IV in
                    // this same order to get matching values.
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing the CryptoStream writes the final padded block into ms; reading
                        // ms before this point would miss that block.
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Inverse of AES_Encrypt, using the same salt, iteration count, sizes, mode and
        /// key-then-IV order, so it recovers the plaintext when passwordBytes matches the bytes
        /// used to encrypt.
        /// </summary>
        static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            SecureString pass = new SecureString();
            foreach (char c in "SALT_PLACEHOLDER") pass.AppendChar(c);

            byte[] saltBytes = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(pass);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as salt
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        saltBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            saltBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                pass.Dispose();
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    // The decryptor writes plaintext into ms; with a wrong password or damaged
                    // input the padding check usually fails, and Close then throws
                    // CryptographicException.
                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }

        /// <summary>
        /// Hashes the file key with SHA-256, encrypts the UTF-8 bytes of content and writes the
        /// ciphertext to file, replacing any existing contents; even an empty content produces one
        /// 16-byte block.
        /// </summary>
        public static void EncryptThenSaveToFile(string file, string content)
        {
            SecureString key = new SecureString();
            foreach (char c in "FILE_KEY_PLACEHOLDER") key.AppendChar(c);
            byte[] passwordBytes = null;
            byte[] decrypted = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(key);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as password
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        passwordBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            passwordBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                key.Dispose();
            }
            // SHA-256 turns key bytes of any length into the 32-byte password passed to PBKDF2.
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] decryptBytes = Encoding.UTF8.GetBytes(content);

            decrypted = AES_Encrypt(decryptBytes, passwordBytes);

            System.IO.File.WriteAllBytes(file, decrypted);
        }

        /// <summary>
        /// Reads a file written by EncryptThenSaveToFile and returns its UTF-8 text. A missing or
        /// zero-length file yields an empty string instead of an error, while ciphertext that
        /// cannot be decrypted throws from AES_Decrypt.
        /// </summary>
        public static void LoadFileAndDecrypt(string file, out string content)
        {
            // Hash the password with SHA256
            SecureString key = new SecureString();
            foreach (char c in "FILE_KEY_PLACEHOLDER") key.AppendChar(c);
            byte[] passwordBytes = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(key);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as password
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        passwordBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            passwordBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                key.Dispose();
            }
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);
            if (!System.IO.File.Exists(file))
            {
                content = "";
                return;
            }

            byte[] bytesToBeDecrypted = System.IO.File.ReadAllBytes(file);
            if (bytesToBeDecrypted.Length == 0)
            {
                content = "";
                return;
            }
            byte[] decryptedString = AES_Decrypt(bytesToBeDecrypted, passwordBytes);
            content = Encoding.UTF8.GetString(decryptedString);
        }

        /// <summary>
        /// Same steps as the string overload, but returns the decrypted bytes unconverted in a new
        /// MemoryStream that the caller receives and owns; a missing or empty file gives an empty
        /// stream.
        /// </summary>
        public static void LoadFileAndDecrypt(string file, out MemoryStream content)
        {
            // Hash the password with SHA256
            SecureString key = new SecureString();
            foreach (char c in "FILE_KEY_PLACEHOLDER") key.AppendChar(c);
            byte[] passwordBytes = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(key);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as password
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        passwordBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            passwordBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                key.Dispose();
            }
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);
            if (!System.IO.File.Exists(file))
            {
                content = new MemoryStream(Encoding.UTF8.GetBytes(""));
                return;
            }

            byte[] bytesToBeDecrypted = System.IO.File.ReadAllBytes(file);
            if (bytesToBeDecrypted.Length == 0)
            {
                // empty file
                content = new MemoryStream(Encoding.UTF8.GetBytes(""));
                return;
            }
            byte[] decryptedString = AES_Decrypt(bytesToBeDecrypted, passwordBytes);
            // A MemoryStream built over an array starts at position 0 and has fixed capacity, so
            // the caller can read it right away but cannot grow it by writing past its end.
            content = new MemoryStream(decryptedString);
        }

        /// <summary>
        /// Returns 6 bytes from the cryptographic random number generator; Decrypt assumes exactly
        /// this length when it strips the prefix.
        /// </summary>
        public static byte[] GetRandomBytes()
        {
            // randomLength in Decrypt must equal this size; otherwise decrypted text keeps or
            // loses the wrong number of leading bytes.
            byte[] ba = new byte[6];
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            rng.GetBytes(ba);
            return ba;
        }
        // 随机产生一段byte，然后放在明文前面，一起加密
        public static string Encrypt(string text)
        {
            // Uses the text key, a different literal from the one the file methods use. For
            // example, "abc" becomes 6 random bytes plus 3 text bytes = 9 bytes, padded to one
            // 16-byte block, which encodes to 24 Base64 characters.
            SecureString key = new SecureString();
            foreach (char c in "TEXT_KEY_PLACEHOLDER") key.AppendChar(c);
            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            byte[] passwordBytes = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(key);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as password
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        passwordBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            passwordBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                key.Dispose();
            }
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] randomBytes = GetRandomBytes();
            // The layout is [6 random bytes][UTF-8 text]. Because the key and IV never change,
            // this random head is what makes two encryptions of the same text differ.
            byte[] newBytes = new byte[randomBytes.Length + textBytes.Length];
            for (int i = 0; i < randomBytes.Length; i++)
                newBytes[i] = randomBytes[i];
            for (int i = 0; i < textBytes.Length; i++)
                newBytes[i + randomBytes.Length] = textBytes[i];

            // The ciphertext is returned as Base64 so it can be stored and passed as plain text.
            return System.Convert.ToBase64String(AES_Encrypt(newBytes, passwordBytes));
        }

        /// <summary>
        /// Reverses Encrypt: it Base64-decodes the input, decrypts with the text key and drops the
        /// first 6 bytes. For example, the 24-character string from "abc" decodes to 16 bytes,
        /// decrypts to 9, and the last 3 are returned as "abc".
        /// </summary>
        public static string Decrypt(string decryptedText)
        {
            // Hash the password with SHA256
            SecureString key = new SecureString();
            foreach (char c in "TEXT_KEY_PLACEHOLDER") key.AppendChar(c);
            // Convert.FromBase64String throws FormatException before any key work if the argument
            // is not valid Base64.
            byte[] bytesToBeDecrypted = Convert.FromBase64String(decryptedText);
            byte[] passwordBytes = null;
            try
            {
                IntPtr ptr = Marshal.SecureStringToGlobalAllocAnsi(key);
                try
                {
                    unsafe
                    {
                        // Read the secure string into a byte[] for use as password
                        byte* bytes = (byte*)ptr.ToPointer();
                        byte* p2 = bytes;

                        while (*p2 != 0)
                        {
                            p2++;
                        }
                        int size = (int)(p2 - bytes);
                        passwordBytes = new byte[size];

                        for (int i = 0; i < size; i++)
                        {
                            passwordBytes[i] = *bytes++;
                        };
                    }

                }
                finally
                {
                    // Ensure we clean up after ourselves
                    Marshal.ZeroFreeGlobalAllocAnsi(ptr);
                }
            }
            finally
            {
                // Ensure we clean up after ourselves
                key.Dispose();
            }
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            // Remove random bytes from head
            byte[] decryptedBytes = AES_Decrypt(bytesToBeDecrypted, passwordBytes);
            int randomLength = 6;
            // If the decrypted data is shorter than 6 bytes, the negative size makes this
            // allocation throw OverflowException.
            byte[] retBytes = new byte[decryptedBytes.Length - randomLength];
            for (int i = randomLength; i < decryptedBytes.Length; i++)
                retBytes[i - randomLength] = decryptedBytes[i];

            // The remaining bytes are decoded as UTF-8, matching how Encrypt encoded the text.
            return Encoding.UTF8.GetString(retBytes);
        }
    }
}
