/*
 * Resolves block IDs to BBT entries and reads the bytes that a block entry points to. BuildIndex
 * gives a dictionary for repeated lookups, and the first Resolve overload reads from it. The
 * second overload scans the pages linearly, and ResolveBytes uses that scan before opening the
 * file at the entry's Ib and reading Cb bytes. Both lookups return the first entry in page order
 * for a BID, and null where none matches.
 */
using System.Collections.Generic;
using System.IO;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.CrossReference
{
    public sealed class BidResolver
    {
        public Dictionary<ulong, BbtEntry> BuildIndex(IEnumerable<BbtPage> pages)
        {
            // Created outside the try, so an exception partway through the scan still returns the
            // entries gathered so far.
            var index = new Dictionary<ulong, BbtEntry>();
            try
            {
                foreach (var page in pages ?? new List<BbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        // Null entries and BID 0 are skipped, and a repeated BID keeps its first
                        // entry.
                        if (entry != null && entry.Bid != 0 && !index.ContainsKey(entry.Bid))
                            index[entry.Bid] = entry;
                    }
                }
            }
            catch { }
            return index;
        }

        public BbtEntry Resolve(Dictionary<ulong, BbtEntry> index, ulong bid)
        {
            try
            {
                if (index == null || bid == 0)
                    return null;

                return index.TryGetValue(bid, out var entry) ? entry : null;
            }
            catch
            {
                return null;
            }
        }

        public BbtEntry Resolve(IEnumerable<BbtPage> pages, ulong bid)
        {
            try
            {
                if (bid == 0)
                    return null;

                foreach (var page in pages ?? new List<BbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        if (entry != null && entry.Bid == bid)
                            return entry;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public byte[] ResolveBytes(IEnumerable<BbtPage> pages, ulong bid, string pstPath)
        {
            try
            {
                var entry = Resolve(pages, bid);
                // Sizes of 0 or above 32768 bytes are refused before the file is opened.
                if (entry == null || entry.Cb == 0 || entry.Cb > 32768)
                    return null;

                using var fs = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Example: Ib 1000 with Cb 200 in a 1100-byte file is refused because 1200 exceeds
                // 1100.
                if (entry.Ib >= (ulong)fs.Length || entry.Ib + entry.Cb > (ulong)fs.Length)
                    return null;

                var buffer = new byte[entry.Cb];
                fs.Position = (long)entry.Ib;
                int total = 0;
                // Read may return fewer bytes than asked, so this loops until the buffer is full;
                // a zero read means the file ended early and gives null.
                while (total < buffer.Length)
                {
                    int read = fs.Read(buffer, total, buffer.Length - total);
                    if (read <= 0) return null;
                    total += read;
                }
                return buffer;
            }
            catch
            {
                return null;
            }
        }
    }
}
