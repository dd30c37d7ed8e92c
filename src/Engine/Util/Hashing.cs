/*
 * Computes a file's SHA-256 as 64 lowercase hex characters by streaming it through the hash in
 * one-megabyte blocks, so memory use stays fixed for any file size. Between blocks it checks for
 * cancellation and reports each block's byte count.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Launcher.Engine.Util
{
    public static class Hashing
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the file. onBytes (may be null) is told each block's byte
        /// count as it is read.
        /// </summary>
        public static string Sha256File(string path, Action<long> onBytes, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            {
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after a block is read but before it is hashed or
                    // reported, so the reported counts always add up to bytes actually hashed.
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    onBytes?.Invoke(read);
                }
                // The empty final block finishes the hash; sha.Hash can only be read after this
                // call.
                sha.TransformFinalBlock(buffer, 0, 0);
                var hex = new StringBuilder(64);
                foreach (byte b in sha.Hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
