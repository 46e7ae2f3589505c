/*
 * Password hashing and key derivation helpers. HashSaltPassword hashes the salt bytes followed by
 * the password bytes with SHA-256 and returns the digest as 64 uppercase hex characters. The
 * string overload encodes with ASCII, so characters outside ASCII all become '?'. DeriveKey runs
 * PBKDF2 with SHA-1 for the given iteration count and output length.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Utils
{
    public class CryptoHelper
    {
        public static string HashSaltPassword(byte[] salt, byte[] password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(salt.Concat(password)));
            }
        }

        public static string HashSaltPassword(string salt, string password)
        {
            return HashSaltPassword(Encoding.ASCII.GetBytes(salt), Encoding.ASCII.GetBytes(password));
        }

        public static byte[] DeriveKey(byte[] salt, byte[] password, int nb_iterations, int nb_bytes_output)
        {
            using (Rfc2898DeriveBytes rfc2898DeriveBytes = new(password, salt, nb_iterations, HashAlgorithmName.SHA1))
            {
                return rfc2898DeriveBytes.GetBytes(nb_bytes_output);
            }

        }
    }
}
