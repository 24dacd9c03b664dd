/*
 * Computes SHA-256 of a file or a byte array and returns it as 64 lowercase hex characters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CombatArms.Launcher.Core
{
    /// <summary>Lowercase-hex SHA-256, the manifest's canonical file-hash format.</summary>
    public static class FileHasher
    {
        public static string Sha256File(string path)
        {
            // The file is streamed through the hash rather than read whole. A missing file throws
            // from File.OpenRead.
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return ToHex(sha256.ComputeHash(stream));
        }

        public static string Sha256Bytes(byte[] data)
        {
            using (var sha256 = SHA256.Create())
                return ToHex(sha256.ComputeHash(data));
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // "x2" pads each byte to two digits, so 0x0A becomes "0a".
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
