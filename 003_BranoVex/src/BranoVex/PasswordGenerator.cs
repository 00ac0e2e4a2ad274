/*
 * Generates random passwords from a fixed character set, and encrypts or decrypts a string with
 * AES under a key derived from a pass phrase. Encrypt and Decrypt share CreateAes and one layout:
 * the 16-byte salt followed by the ciphertext, all Base64-encoded. Text from Encrypt therefore
 * decrypts only with the same pass phrase. Generate and Encrypt each create their own
 * RandomNumberGenerator.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BranoVex
{
    /// <summary>
    /// Makes the service account's password, and protects it while it travels from the immediate action that makes it
    /// to the deferred action that sets it (another process, often another user): the key is derived from the pass phrase
    /// both sides give, never from the user or the machine.
    /// </summary>
    public class PasswordGenerator
    {
        /// <summary>
        /// Characters are picked by position, so adding or removing one changes which character
        /// each random value selects.
        /// </summary>
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&()*+,-./:<=>?@^_`|~";
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public string Generate(int minLength, int maxLength)
        {
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // Picks a length from minLength to maxLength inclusive. For 12 and 16 the divisor
                // is 5, so the remainder 0 to 4 gives a length of 12 to 16.
                int length = minLength + (int)(RandomValue(random) % (uint)(maxLength - minLength + 1));
                StringBuilder password = new StringBuilder(length);
                for (int i = 0; i < length; i++)
                {
                    password.Append(Characters[(int)(RandomValue(random) % (uint)Characters.Length)]);
                }
                return password.ToString();
            }
        }

        public string Encrypt(string plainText, string passPhrase)
        {
            // A fresh salt on each call makes the same text and pass phrase encrypt differently
            // each time. The salt is stored in clear so Decrypt can derive the same key and IV.
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (Aes aes = CreateAes(passPhrase, salt))
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                // The CryptoStream must be disposed before output.ToArray, because disposing it
                // writes the final padded block.
                using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(plainBytes, 0, plainBytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public string Decrypt(string cipherText, string passPhrase)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SaltSize];
            // The first SaltSize bytes are the salt Encrypt wrote; the rest is the ciphertext.
            Array.Copy(cipherBytes, salt, SaltSize);
            using (Aes aes = CreateAes(passPhrase, salt))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, SaltSize, cipherBytes.Length - SaltSize);
                return Encoding.UTF8.GetString(plainBytes);
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            using (Rfc2898DeriveBytes derivedBytes = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                Aes aes = Aes.Create();
                // The key (32 bytes, AES-256) and the IV (16 bytes) are taken one after the other
                // from the same derived stream, so this order must not change or Encrypt and
                // Decrypt stop matching.
                aes.Key = derivedBytes.GetBytes(32);
                aes.IV = derivedBytes.GetBytes(16);
                return aes;
            }
        }

        private static uint RandomValue(RandomNumberGenerator random)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            // Turns four random bytes into an unsigned value from 0 to 4294967295, which Generate
            // reduces with %.
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
