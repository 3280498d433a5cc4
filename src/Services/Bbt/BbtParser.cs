/*
 * Reads a PST file page by page and turns each page whose trailer type byte marks it as BBT into a
 * BbtPage with its CRC status, level and entries. Level 0 pages use leaf parsing, which falls back
 * to counting plausible entries when the stored count is unusable. Other levels use branch
 * parsing, which has no fallback. Entries judged invalid are still kept, carrying a false IsValid
 * flag for later stages. Reads go through bounds-checked helpers that return 0 outside the buffer,
 * and the validity rules treat those zeros as failures.
 */
using System.IO;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt
{
    /// <summary>
    /// Parses BBT tree pages and extracts BBT entries.
    /// </summary>
    public sealed class BbtParser
    {
        /// <summary>
        /// Pages are 512 bytes. The first 488 bytes hold entries, byte 488 holds the entry count,
        /// and the trailer starts at 496 with the page type byte. At 24 bytes per entry, 488 bytes
        /// fit at most 20 entries, which is why counts above 20 are treated as unusable.
        /// </summary>
        private const int PageSize = 512;
        private const int PageDataSize = 488;
        private const int PageTrailerOffset = 496;
        private const byte BbtPageType = 0x80;
        private const int BtEntrySize = 24;

        /// <summary>
        /// Parses BBT pages from a PST file.
        /// </summary>
        public List<BbtPage> Parse(string pstPath, CancellationToken cancellationToken)
        {
            try
            {
                var pages = new List<BbtPage>();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return pages;
                }

                using var stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                long fileLength = stream.Length;

                // Pages lie on 512-byte boundaries, so scanning starts at the first boundary after
                // the 0x234-byte header and steps by whole pages.
                for (long offset = 0x400; offset + PageSize <= fileLength; offset += PageSize)
                {
                    // Checked once per page, so cancellation takes effect between page reads.
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page = new byte[PageSize];

                    stream.Position = offset;

                    // A short read ends the scan instead of skipping ahead, and the pages already
                    // collected are kept.
                    if (stream.Read(page, 0, page.Length) != page.Length)
                    {
                        break;
                    }

                    if (page[PageTrailerOffset] != BbtPageType)
                    {
                        continue;
                    }

                    bool crcValid = ValidatePageCrc(page);

                    // Level comes from byte 0x1EB (cLevel); zero selects leaf parsing, anything else
                    // branch parsing.
                    int level = page.Length > 0x1EB
                        ? page[0x1EB]
                        : 0;

                    var entries = level == 0
                        ? ParseLeafEntries(page, offset, fileLength)
                        : ParseBranchEntries(page, offset);

                    // IsValid starts equal to the CRC result; later stages such as the corruption
                    // detector can clear it.
                    pages.Add(new BbtPage
                    {
                        Offset = (ulong)offset,
                        PageType = page[PageTrailerOffset],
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
                // Cancellation is rethrown so the caller sees it, as are I/O errors, so a file
                // that cannot be read is not taken for one without pages.
                throw;
            }
        }

        private static List<BbtEntry> ParseLeafEntries(byte[] page, long pageOffset, long fileLength)
        {
            var entries = new List<BbtEntry>();

            try
            {
                int count = page.Length > PageDataSize
                    ? page[PageDataSize]
                    : 0;

                // A count of 0 or above 20 is treated as damaged, and the page is scanned for a
                // leading run of plausible entries instead.
                if (count <= 0 || count > 20)
                {
                    count = CountValidLeafEntries(page, fileLength);
                }

                // The second bound stops at index 19, since entry 20 would end at byte 504, past
                // the 488-byte data area.
                for (int index = 0; index < count && (index + 1) * BtEntrySize <= PageDataSize; index++)
                {
                    int entryOffset = index * BtEntrySize;

                    ulong bid = ReadUInt64(page, entryOffset + 0);
                    ulong ib = ReadUInt64(page, entryOffset + 8);
                    ulong cb = ReadUInt16(page, entryOffset + 16);
                    ulong cref = ReadUInt16(page, entryOffset + 18);

                    // In a 4096-byte file, Ib 1024 with Cb 64 is valid. Ib 4090 with Cb 64 fails
                    // because the entry would end at 4154, past the file length.
                    bool valid =
                        bid != 0 &&
                        ib >= 512 &&
                        ib < (ulong)fileLength &&
                        cb > 0 &&
                        cb <= 8192 &&
                        ib + cb <= (ulong)fileLength;

                    entries.Add(new BbtEntry
                    {
                        Bid = bid,
                        Ib = ib,
                        Cb = cb,
                        CRef = cref,
                        PageOffset = (ulong)pageOffset,
                        EntryOffset = entryOffset,
                        IsValid = valid
                    });
                }
            }
            catch
            {

            }

            return entries;
        }

        private static List<BbtEntry> ParseBranchEntries(byte[] page, long pageOffset)
        {
            var entries = new List<BbtEntry>();

            try
            {
                int count = page.Length > PageDataSize
                    ? page[PageDataSize]
                    : 0;

                // Unlike leaf pages, a branch page with an unusable count yields no entries rather
                // than a scan.
                if (count <= 0 || count > 20)
                {
                    return entries;
                }

                for (int index = 0; index < count && (index + 1) * BtEntrySize <= PageDataSize; index++)
                {
                    int entryOffset = index * BtEntrySize;

                    // A branch entry is the lowest BID below the child (8 bytes), then the child
                    // page's BID and file offset.
                    ulong bid = ReadUInt64(page, entryOffset + 8);
                    ulong ib = ReadUInt64(page, entryOffset + 16);

                    // Branch entries carry no size, so Cb is left at 0. The corruption detector
                    // skips size checks above level 0, while BbtRepairer drops entries whose Cb is
                    // 0.
                    entries.Add(new BbtEntry
                    {
                        Bid = bid,
                        Ib = ib,
                        Cb = 0,
                        PageOffset = (ulong)pageOffset,
                        EntryOffset = entryOffset,
                        IsValid = bid != 0 && ib >= 512
                    });
                }
            }
            catch
            {

            }

            return entries;
        }

        /// <summary>
        /// Counts consecutive entries from the start of the page that pass the leaf checks and
        /// stops at the first failure. If entries 0 and 1 pass and entry 2 has BID 0, the count is
        /// 2, even if later slots look plausible.
        /// </summary>
        private static int CountValidLeafEntries(byte[] page, long fileLength)
        {
            int count = 0;

            for (int index = 0; index * BtEntrySize + BtEntrySize <= PageDataSize; index++)
            {
                int entryOffset = index * BtEntrySize;

                ulong bid = ReadUInt64(page, entryOffset + 0);
                ulong ib = ReadUInt64(page, entryOffset + 8);
                ulong cb = ReadUInt16(page, entryOffset + 16);

                if (bid == 0 || ib < 512 || cb == 0 || cb > 8192 || ib + cb > (ulong)fileLength)
                {
                    break;
                }

                count++;
            }

            return count;
        }

        private static bool ValidatePageCrc(byte[] page)
        {
            try
            {
                if (page.Length < PageSize)
                {
                    return false;
                }

                uint storedCrc = ReadUInt32(page, 500);
                // The CRC covers bytes 0 to 495, everything before the trailer, and is compared
                // with the value stored at byte 500.
                uint computedCrc = PstCrc32.Compute(page, 0, PageTrailerOffset);

                return storedCrc == computedCrc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// These readers return 0 for any offset that would run past the buffer. ReadUInt16 returns
        /// a ulong, so a size can be added to a 64-bit offset without a cast.
        /// </summary>
        private static ulong ReadUInt64(byte[] buffer, int offset)
        {
            if (offset >= 0 && offset + 8 <= buffer.Length)
            {
                return BitConverter.ToUInt64(buffer, offset);
            }

            return 0;
        }

        private static ulong ReadUInt16(byte[] buffer, int offset)
        {
            if (offset >= 0 && offset + 2 <= buffer.Length)
            {
                return BitConverter.ToUInt16(buffer, offset);
            }

            return 0;
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            if (offset >= 0 && offset + 4 <= buffer.Length)
            {
                return BitConverter.ToUInt32(buffer, offset);
            }

            return 0;
        }
    }
}
