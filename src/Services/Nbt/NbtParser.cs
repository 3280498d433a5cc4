using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

/// <summary>
/// Parses NBT (Node BTree) pages from a PST file. Each NBT page is a 512-byte
/// physical block with page type 0x81 containing node entries with NIDs and
/// BID references.
/// </summary>
public sealed class NbtParser
{
    private const int PageSize = 512;
    /// <summary>
    /// Entry data occupies bytes 0 to 487; the entry count is read from byte 488.
    /// </summary>
    private const int PageDataSize = 488;
    private const int PageTrailerOffset = 496;
    private const byte NbtPageType = 0x81;
    private const int LeafEntrySize = 32;
    private const int BranchEntrySize = 24;

    /// <summary>
    /// Parses NBT pages from the PST file at the given path.
    /// </summary>
    public List<NbtPage> Parse(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            var pages = new List<NbtPage>();

            if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
            {
                return pages;
            }

            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long fileLength = stream.Length;

            // Pages lie on 512-byte boundaries, so they are read from the first boundary after the
            // 564-byte header in 512-byte steps; any tail shorter than a full page is not read.
            long firstBlockPageOffset = 1024;

            for (long pageOffset = firstBlockPageOffset; pageOffset + PageSize <= fileLength; pageOffset += PageSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pageBuffer = new byte[PageSize];
                stream.Position = pageOffset;

                // A short read ends the scan instead of parsing a partially filled page.
                if (stream.Read(pageBuffer, 0, pageBuffer.Length) != pageBuffer.Length)
                {
                    break;
                }

                // The page type is the first trailer byte; pages of any other type are skipped,
                // not reported.
                byte pageType = pageBuffer[PageTrailerOffset];
                if (pageType != NbtPageType)
                {
                    continue;
                }

                bool crcValid = ValidatePageCrc(pageBuffer);
                // Level comes from cLevel, three bytes after the entry count; 0 selects leaf
                // parsing, anything else branch parsing.
                int level = pageBuffer.Length > PageDataSize + 3 ? pageBuffer[PageDataSize + 3] : 0;

                var entries = level == 0
                    ? ParseLeafEntries(pageBuffer, pageOffset, fileLength)
                    : ParseBranchEntries(pageBuffer, pageOffset);

                pages.Add(new NbtPage
                {
                    Offset = (ulong)pageOffset,
                    PageType = pageBuffer[PageTrailerOffset],
                    Level = level,
                    IsValid = crcValid,
                    CrcValid = crcValid,
                    Entries = entries
                });
            }

            return pages;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and I/O errors reach the caller, so a file that cannot be read is not
            // taken for one without pages.
            throw;
        }
    }

    /// <summary>
    /// Parses leaf (level 0) NBT entries from a page. Each leaf entry is
    /// 32 bytes containing NID, BID_DATA, BID_SUB, and NID_PARENT.
    /// </summary>
    private static List<NbtEntry> ParseLeafEntries(byte[] page, long pageOffset, long fileLength)
    {
        var entries = new List<NbtEntry>();

        try
        {
            // The stored count is trusted only from 1 to 15; otherwise the entries are counted by
            // scanning for a zero NID.
            int cEnt = page.Length > PageDataSize ? page[PageDataSize] : 0;

            if (cEnt <= 0 || cEnt > 15)
            {
                cEnt = CountValidLeafEntries(page, fileLength);
            }

            // The size bound keeps every entry inside the 488-byte data area, so at most 15
            // entries of 32 bytes are read.
            for (int i = 0; i < cEnt && (i + 1) * LeafEntrySize <= PageDataSize; i++)
            {
                int offset = i * LeafEntrySize;
                ulong nid = ReadUInt64(page, offset);
                ulong bidData = ReadUInt64(page, offset + 8);
                ulong bidSub = ReadUInt64(page, offset + 16);
                // The parent NID is read as 4 bytes at offset 24 and widened to 64 bits.
                ulong nidParent = ReadUInt32(page, offset + 24);

                // A leaf entry is valid when its NID is non-zero and each BID is either zero or
                // smaller than the file length.
                bool isValid = nid != 0
                    && (bidData == 0 || bidData < (ulong)fileLength)
                    && (bidSub == 0 || bidSub < (ulong)fileLength);

                entries.Add(new NbtEntry
                {
                    Nid = nid,
                    BidData = bidData,
                    BidSub = bidSub,
                    NidParent = nidParent,
                    PageOffset = (ulong)pageOffset,
                    EntryOffset = offset,
                    IsValid = isValid
                });
            }
        }
        catch
        {
            // Gracefully handle malformed page entries.
        }

        return entries;
    }

    /// <summary>
    /// Parses branch (level 1+) NBT entries from a page. Each branch entry
    /// is 24 bytes containing a NID and the BID of the child page.
    /// </summary>
    private static List<NbtEntry> ParseBranchEntries(byte[] page, long pageOffset)
    {
        var entries = new List<NbtEntry>();

        try
        {
            int cEnt = page.Length > PageDataSize ? page[PageDataSize] : 0;

            // Branch pages with a count outside 1 to 20 produce no entries; unlike leaves, there
            // is no fallback count.
            if (cEnt <= 0 || cEnt > 20)
            {
                return entries;
            }

            for (int i = 0; i < cEnt && (i + 1) * BranchEntrySize <= PageDataSize; i++)
            {
                int offset = i * BranchEntrySize;
                ulong nid = ReadUInt64(page, offset);
                ulong bidChild = ReadUInt64(page, offset + 8);

                entries.Add(new NbtEntry
                {
                    Nid = nid,
                    BidData = bidChild,
                    BidSub = 0,
                    PageOffset = (ulong)pageOffset,
                    EntryOffset = offset,
                    IsValid = nid != 0 && bidChild >= 512
                });
            }
        }
        catch
        {
        }

        return entries;
    }

    /// <summary>
    /// Counts the number of valid leaf entries by scanning until an all-zero
    /// NID is found. Limits the search to the page data area.
    /// </summary>
    private static int CountValidLeafEntries(byte[] page, long fileLength)
    {
        int count = 0;

        // Scanning stops at the first zero NID or after 15 entries, whichever comes first.
        for (int i = 0; i * LeafEntrySize + LeafEntrySize <= PageDataSize; i++)
        {
            int offset = i * LeafEntrySize;
            ulong nid = ReadUInt64(page, offset);
            if (nid == 0)
            {
                break;
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Validates the CRC32 checksum of an NBT page.
    /// </summary>
    private static bool ValidatePageCrc(byte[] page)
    {
        try
        {
            if (page.Length < PageSize)
            {
                return false;
            }

            // The stored checksum sits 4 bytes into the trailer and is compared with the CRC of
            // bytes 0 to 495.
            uint storedCrc = ReadUInt32(page, PageTrailerOffset + 4);
            uint computedCrc = PstCrc32.Compute(page, 0, PageTrailerOffset);

            return storedCrc == computedCrc;
        }
        catch
        {
            return false;
        }
    }

    private static ulong ReadUInt64(byte[] b, int o)
    {
        // Out-of-range reads return 0, which callers treat as an empty NID or BID instead of
        // throwing.
        return o >= 0 && o + 8 <= b.Length ? BitConverter.ToUInt64(b, o) : 0;
    }

    private static uint ReadUInt32(byte[] b, int o)
    {
        return o >= 0 && o + 4 <= b.Length ? BitConverter.ToUInt32(b, o) : 0;
    }
}
