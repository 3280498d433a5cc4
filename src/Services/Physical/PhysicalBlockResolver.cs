using System;
using System.IO;
using System.Threading;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Physical;

/// <summary>
/// Resolves a physical block from disk by reading at a specific offset and size.
/// </summary>
public sealed class PhysicalBlockResolver
{
    /// <summary>
    /// Reads a block from disk at the specified offset and size.
    /// Returns <c>null</c> if the offset or size is invalid.
    /// </summary>
    public PhysicalBlock? Resolve(string pstPath, ulong offset, ulong size, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(pstPath))
            {
                return null;
            }

            // The upper limit keeps the size usable as a single byte array length.
            if (size == 0 || size > int.MaxValue)
            {
                return null;
            }

            // ReadWrite sharing lets the file be read while another process still holds it open
            // for writing.
            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Both checks are needed: the first rejects a start past EOF, the second a block that
            // runs past EOF, for example offset 1000, size 100 on a 1050-byte file.
            if (offset >= (ulong)stream.Length || offset + size > (ulong)stream.Length)
            {
                return null;
            }

            byte[] rawBytes = new byte[size];
            stream.Position = (long)offset;
            int totalRead = 0;

            // Stream.Read may return fewer bytes than asked for, so reading loops until the buffer
            // is full.
            while (totalRead < rawBytes.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = stream.Read(rawBytes, totalRead, rawBytes.Length - totalRead);
                if (read <= 0)
                {
                    // A short read means the block cannot be resolved, so no partial block is ever
                    // returned.
                    return null; // unexpected EOF
                }

                totalRead += read;
            }

            return new PhysicalBlock
            {
                Offset = offset,
                Size = size,
                RawBytes = rawBytes,
                Health = BlockHealth.Valid
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
