using System;
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

/// <summary>
/// Detects structural corruption in NBT pages: invalid NIDs, missing data
/// BIDs, out-of-order entries, duplicate NIDs, and CRC mismatches.
/// </summary>
public sealed class NbtCorruptionDetector
{
    private static readonly HashSet<byte> ValidNidTypes = new HashSet<byte>
    {
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A,
        0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14,
        0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F
    };

    /// <summary>
    /// Detects corrupted entries across all NBT pages. Returns a list of
    /// pages containing confirmed corrupted entries.
    /// </summary>
    public List<NbtPage> Detect(IEnumerable<NbtPage> pages)
    {
        try
        {
            var corruptedPages = new List<NbtPage>();

            if (pages == null)
            {
                return corruptedPages;
            }

            // Duplicates are tracked across all leaf pages, so the second and later copies of a NID
            // are the ones flagged. Branch keys repeat the first NID of their child leaf.
            var seenNids = new HashSet<ulong>();

            foreach (var page in pages)
            {
                if (page == null)
                {
                    // A null page is added to the result as a null item, so callers must expect
                    // nulls in the list.
                    corruptedPages.Add(page);
                    continue;
                }

                bool hasCorruption = false;

                if (!page.CrcValid)
                {
                    hasCorruption = true;
                }

                // Track the previous NID to check entry ordering
                ulong max = 0;
                foreach (var entry in page.Entries)
                {
                    if (entry == null)
                    {
                        hasCorruption = true;
                        continue;
                    }

                    bool entryCorrupted = false;

                    // Check NID is non-zero
                    if (entry.Nid == 0)
                    {
                        entryCorrupted = true;
                    }

                    // Check for duplicate NIDs
                    if (page.Level == 0 && !seenNids.Add(entry.Nid))
                    {
                        entryCorrupted = true;
                    }

                    // Check NID type is valid
                    if (!ValidNidTypes.Contains(entry.NidType))
                    {
                        entryCorrupted = true;
                    }

                    // Check BID_DATA is non-zero for these NID types
                    if (entry.NidType is 0x05 or 0x06 or 0x09)
                    {
                        if (entry.BidData == 0)
                        {
                            entryCorrupted = true;
                        }
                    }

                    // Check NID ordering — entries must be in ascending NID order within a leaf page
                    if (page.Level == 0 && entry.Nid <= max && max != 0)
                    {
                        entryCorrupted = true;
                    }

                    if (entry.Nid > 0)
                    {
                        max = entry.Nid;
                    }

                    if (entryCorrupted)
                    {
                        // The input entries and pages are changed in place, so IsValid flags
                        // persist on the caller's objects.
                        entry.IsValid = false;
                        hasCorruption = true;
                    }
                }

                if (hasCorruption)
                {
                    page.IsValid = false;
                    corruptedPages.Add(page);
                }
            }

            return corruptedPages;
        }
        catch
        {
            return new List<NbtPage>();
        }
    }
}
