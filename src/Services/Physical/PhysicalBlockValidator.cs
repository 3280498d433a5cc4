using System;
using System.IO;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Physical;

/// <summary>
/// Validates physical blocks at the byte level and optionally verifies
/// MS-PST CRC32 checksums within the block trailer.
/// </summary>
public sealed class PhysicalBlockValidator
{
    /// <summary>
    /// Offsets below this value are rejected, so a block can never start inside the first 512 bytes
    /// of the file.
    /// </summary>
    private const ulong MinimumOffset = 512;

    /// <summary>
    /// Performs basic physical validation: offset, size, and EOF bounds.
    /// </summary>
    public bool Validate(string pstPath, PhysicalBlock block)
    {
        try
        {
            // A missing block, a blank path or a missing file fails validation without touching
            // the disk.
            if (block == null || string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(pstPath);
            long fileLength = fileInfo.Length;

            // Reject header block (first 512 bytes contain the PST header)
            if (block.Offset < MinimumOffset)
            {
                return false;
            }

            // Block must start within the file
            if (block.Offset >= (ulong)fileLength)
            {
                return false;
            }

            // Block size must be non-zero
            if (block.Size == 0)
            {
                return false;
            }

            // Block must not extend past EOF
            if (block.Offset + block.Size > (ulong)fileLength)
            {
                return false;
            }

            // Health is set to Valid only on success; a failed check leaves the existing Health
            // unchanged.
            block.Health = BlockHealth.Valid;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Validates a block and additionally verifies its CRC32 checksum against
    /// the bytes in the trailer region (last 16 bytes of the 512-byte block).
    /// </summary>
    public bool ValidateWithCrc(string pstPath, PhysicalBlock block)
    {
        try
        {
            if (!Validate(pstPath, block))
            {
                return false;
            }

            // The CRC step runs only on blocks of exactly 512 bytes; any other length keeps the
            // result of the physical checks and leaves CrcValid and Health as set by Validate.
            if (block.RawBytes == null || block.RawBytes.Length != 512)
            {
                return true; // Cannot verify CRC without sufficient bytes; pass physical checks.
            }

            // MS-PST page trailer: bytes 500-503 contain the checksum.
            uint storedCrc = BitConverter.ToUInt32(block.RawBytes, 500);
            // The checksum covers bytes 0 to 495, the region before the trailer.
            uint computedCrc = PstCrc32.Compute(block.RawBytes, 0, 496);

            bool crcOk = storedCrc == computedCrc;
            block.CrcValid = crcOk;
            // Unlike Validate, this also downgrades Health to Corrupted when the checksums differ.
            block.Health = crcOk ? BlockHealth.Valid : BlockHealth.Corrupted;

            return crcOk;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks whether the raw bytes of a block are all zero (empty page).
    /// </summary>
    public bool IsAllZero(PhysicalBlock block)
    {
        try
        {
            // A block with no bytes is treated as an empty page, so a null block or a null buffer
            // returns true.
            if (block?.RawBytes == null)
            {
                return true;
            }

            foreach (byte b in block.RawBytes)
            {
                if (b != 0)
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
