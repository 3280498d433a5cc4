using System;
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

/// <summary>
/// Repairs parsed NBT pages by dropping zero and duplicate NIDs and
/// flagging entries with unknown NID types as invalid.
/// </summary>
public sealed class NbtRepairer
{
    private static readonly HashSet<byte> ValidNidTypes = new HashSet<byte>
    {
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A,
        0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14,
        0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F
    };

    /// <summary>
    /// Repairs the submitted NBT pages. Removes null, zero and duplicate
    /// entries while preserving the original page structure.
    /// </summary>
    public List<NbtPage> Repair(IEnumerable<NbtPage> pages)
    {
        try
        {
            var repairedPages = new List<NbtPage>();

            if (pages == null)
            {
                return repairedPages;
            }

            // The NID set spans all leaf pages, so only the first occurrence of each NID survives,
            // in input order. Branch keys repeat the first NID of their child and are not counted.
            var seenNids = new HashSet<ulong>();

            foreach (var page in pages)
            {
                if (page?.Entries == null)
                {
                    continue;
                }

                var cleanEntries = new List<NbtEntry>();
                foreach (var entry in page.Entries)
                {
                    // Null entries, zero NIDs and repeated NIDs are dropped, not just marked.
                    if (entry == null || entry.Nid == 0 || (page.Level == 0 && !seenNids.Add(entry.Nid)))
                    {
                        continue;
                    }

                    // An unknown NID type keeps the entry but marks it invalid; the parser's BID
                    // checks are discarded here.
                    bool isValidType = ValidNidTypes.Contains(entry.NidType);
                    cleanEntries.Add(new NbtEntry
                    {
                        Nid = entry.Nid,
                        BidData = entry.BidData,
                        BidSub = entry.BidSub,
                        NidParent = entry.NidParent,
                        PageOffset = entry.PageOffset,
                        EntryOffset = entry.EntryOffset,
                        IsValid = isValidType
                    });
                }

                // Pages left with no entries are dropped, so the output can hold fewer pages than
                // the input.
                if (cleanEntries.Count > 0)
                {
                    repairedPages.Add(new NbtPage
                    {
                        Offset = page.Offset,
                        PageType = page.PageType,
                        Level = page.Level,
                        IsValid = cleanEntries.Any(e => e.IsValid),
                        CrcValid = page.CrcValid,
                        Entries = cleanEntries
                    });
                }
            }

            return repairedPages;
        }
        catch (Exception ex)
        {
            IxsaTra.loggers.CLogger.GetObject().WriteLog("NBT page repair failed: " + ex.Message, IxsaTra.loggers.CLogger.GetLineNumber(), nameof(Repair));
            return new List<NbtPage>();
        }
    }
}
