/*
 * Builds a new list of pages that keeps only entries with a nonzero BID, an offset of at least
 * 512, a nonzero size, and a BID not already kept from an earlier page. Surviving entries are
 * copied with sizes above 8192 clamped, and pages left with no entries are dropped. The input
 * pages and entries are not modified.
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt
{
    /// <summary>
    /// Repairs damaged BBT trees using validated BBT references.
    /// </summary>
    public sealed class BbtRepairer
    {
        /// <summary>
        /// Repairs corrupted BBT entries and page structures.
        /// </summary>
        public List<BbtPage> Repair(IEnumerable<BbtPage> pages)
        {
            try
            {
                var repaired = new List<BbtPage>();

                if (pages is null)
                {
                    return repaired;
                }

                var usedBids = new HashSet<ulong>();

                foreach (var page in pages)
                {
                    if (page is null)
                    {
                        continue;
                    }

                    var repairedEntries = new List<BbtEntry>();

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

                        if (entry.Ib < 512)
                        {
                            continue;
                        }

                        // Entries with Cb 0 are dropped. This includes every entry BbtParser
                        // creates for a branch page, so branch pages do not reach the result.
                        if (entry.Cb == 0)
                        {
                            continue;
                        }

                        // Only an entry kept here claims its BID, so a dropped entry does not
                        // take a later valid one with it.
                        if (!usedBids.Add(entry.Bid))
                        {
                            continue;
                        }

                        // Ib is already at least 512 here, so validity turns on size alone. An
                        // entry with Cb 10000 is copied with Cb 8192 but marked invalid, while one
                        // with Cb 4096 stays valid.
                        bool valid =
                            entry.Cb <= 8192 &&
                            entry.Ib >= 512;

                        repairedEntries.Add(new BbtEntry
                        {
                            Bid = entry.Bid,
                            Ib = entry.Ib,
                            Cb = entry.Cb > 8192
                                ? 8192
                                : entry.Cb,
                            CRef = entry.CRef,
                            PageOffset = entry.PageOffset,
                            EntryOffset = entry.EntryOffset,
                            IsValid = valid
                        });
                    }

                    if (repairedEntries.Count == 0)
                    {
                        continue;
                    }

                    // The page counts as valid if any one of its entries is. CrcValid is copied
                    // from the source page and is not recomputed for the filtered entries.
                    repaired.Add(new BbtPage
                    {
                        Offset = page.Offset,
                        PageType = page.PageType,
                        Level = page.Level,
                        IsValid = repairedEntries.Any(e => e.IsValid),
                        CrcValid = page.CrcValid,
                        Entries = repairedEntries
                    });
                }

                return repaired;
            }
            catch
            {
                // Any exception returns an empty list, discarding the pages already repaired.
                return [];
            }
        }
    }
}
