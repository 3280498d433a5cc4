/*
 * Rebuild collects the level-0 entries into one set keyed by BID, sorts them, and repacks them
 * into fresh leaf pages of up to 20 entries, then appends the original branch pages unchanged.
 * FindMissingBids returns the referenced BIDs that no entry in the given pages carries. Rebuild
 * walks its input up to three times, so a lazily computed sequence is evaluated once per pass.
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt
{
    /// <summary>
    /// Rebuilds missing BBT structures using scanned pages and entries.
    /// </summary>
    public sealed class BbtTreeRebuilder
    {
        /// <summary>
        /// Rebuilds the BBT tree from valid discovered entries.
        /// </summary>
        public List<BbtPage> Rebuild(IEnumerable<BbtPage> pages)
        {
            try
            {
                var rebuiltPages = new List<BbtPage>();

                if (pages is null)
                {
                    return rebuiltPages;
                }

                var uniqueEntries = new Dictionary<ulong, BbtEntry>();

                foreach (var page in pages)
                {
                    if (page is null)
                    {
                        continue;
                    }

                    if (page.Level != 0)
                    {
                        continue;
                    }

                    foreach (var entry in page.Entries)
                    {
                        if (entry is null)
                        {
                            continue;
                        }

                        if (entry.Bid == 0)
                        {
                            continue;
                        }

                        // The first entry seen for a BID is kept unless a later one is valid and
                        // the kept one is not. Between two valid entries, the one from the earlier
                        // page wins.
                        if (!uniqueEntries.ContainsKey(entry.Bid))
                        {
                            uniqueEntries[entry.Bid] = entry;
                        }
                        else
                        {
                            var existing = uniqueEntries[entry.Bid];

                            if (entry.IsValid && !existing.IsValid)
                            {
                                uniqueEntries[entry.Bid] = entry;
                            }
                        }
                    }
                }

                // With no usable leaf entries, the input pages come back as they were, minus nulls
                // and including branch pages.
                if (uniqueEntries.Count == 0)
                {
                    foreach (var page in pages)
                    {
                        if (page is null)
                        {
                            continue;
                        }

                        rebuiltPages.Add(page);
                    }

                    return rebuiltPages;
                }

                var sortedEntries = uniqueEntries.Values
                    .OrderBy(e => e.Bid)
                    .ToList();

                // Forty-five entries give three pages holding 20, 20 and 5 entries, in ascending
                // BID order.
                for (int index = 0; index < sortedEntries.Count; index += 20)
                {
                    var pageEntries = sortedEntries
                        .Skip(index)
                        .Take(20)
                        .ToList();

                    // Rebuilt pages have offset 0 and no computed CRC, so CrcValid is false and
                    // BbtValidator rejects them. IsValid holds only when every entry in the chunk
                    // is valid.
                    rebuiltPages.Add(new BbtPage
                    {
                        Offset = 0,
                        PageType = 0x80,
                        Level = 0,
                        IsValid = pageEntries.All(e => e.IsValid),
                        CrcValid = false,
                        Entries = pageEntries
                    });
                }

                foreach (var page in pages)
                {
                    if (page is null)
                    {
                        continue;
                    }

                    // Branch pages come after all leaf pages in the result, in their input order.
                    if (page.Level > 0)
                    {
                        rebuiltPages.Add(page);
                    }
                }

                return rebuiltPages;
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Detects missing BBT references by comparing referenced BIDs against available BBT entries.
        /// </summary>
        public List<ulong> FindMissingBids(
            IEnumerable<BbtPage> bbtPages,
            IEnumerable<ulong> referencedBids)
        {
            try
            {
                // Available BIDs come from pages of every level, so a branch entry's BID also
                // counts as present.
                var available = new HashSet<ulong>();

                // A null page or null entry is skipped, as in the other methods.
                foreach (var page in bbtPages ?? [])
                {
                    if (page?.Entries is null)
                    {
                        continue;
                    }

                    foreach (var entry in page.Entries)
                    {
                        if (entry is not null && entry.Bid != 0)
                        {
                            available.Add(entry.Bid);
                        }
                    }
                }

                var missing = new List<ulong>();

                // The order and duplicates of referencedBids carry through: references 5, 9, 5
                // against an available set holding 9 give 5, 5.
                foreach (var bid in referencedBids ?? [])
                {
                    if (!available.Contains(bid))
                    {
                        missing.Add(bid);
                    }
                }

                return missing;
            }
            catch
            {
                // Any exception returns an empty list, which looks the same as a result with
                // nothing missing.
                return [];
            }
        }
    }
}
