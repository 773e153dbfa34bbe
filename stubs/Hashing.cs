// Stand-in for the vendor's STDHash library: file hashes from System.Security.Cryptography.
using System;
using System.IO;
using System.Security.Cryptography;

namespace STDHash
{
    public static class Hashing
    {
        /// <summary>
        /// Returns the file's hash by the named method ("SHA1", "SHA256", "MD5") as upper-case hex.
        /// </summary>
        public static string HashOfFile(string path, string method)
        {
            using (HashAlgorithm algorithm = HashAlgorithm.Create(method))
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
