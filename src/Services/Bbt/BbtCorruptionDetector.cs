/*
 * Scans parsed BBT pages, marks each bad entry and page invalid in place, and returns the pages
 * that failed. The checks cover CRC, zero or repeated BIDs, offsets below 512 or at the maximum,
 * leaf sizes outside 1 to 8192, leaf BID order, and byte ranges that overlap an entry accepted
 * earlier. BID and range state is shared across all pages, so the results depend on page order.
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt
{
    /// <summary>
    /// Detects structural BBT corruption using logical validation checks.
    /// </summary>
    public sealed class BbtCorruptionDetector
    {
        /// <summary>
        /// Detects corrupted BBT pages and entries.
        /// </summary>
        public List<BbtPage> Detect(IEnumerable<BbtPage> pages)
        {
            try
            {
                var corrupted = new List<BbtPage>();

                if (pages is null)
                {
                    return corrupted;
                }

                // Every entry of every page claims its BID here, branch entries included and even
                // one already judged invalid. The second holder of a BID is therefore the one
                // flagged.
                var seenBids = new HashSet<ulong>();
                var ranges = new List<(ulong Start, ulong End, ulong Bid)>();

                foreach (var page in pages)
                {
                    if (page is null)
                    {
                        // A null page is added to the result as a null element, so callers walking
                        // the list will meet it.
                        corrupted.Add(page!);
                        continue;
                    }

                    bool pageCorrupted = false;

                    if (!page.CrcValid)
                    {
                        pageCorrupted = true;
                    }

                    ulong lastBid = 0;

                    foreach (var entry in page.Entries)
                    {
                        if (entry is null)
                        {
                            pageCorrupted = true;
                            continue;
                        }

                        bool invalid = false;

                        if (entry.Bid == 0)
                        {
                            invalid = true;
                        }

                        if (!seenBids.Add(entry.Bid))
                        {
                            invalid = true;
                        }

                        if (entry.Ib < 512)
                        {
                            invalid = true;
                        }

                        // Only leaf entries carry a size; branch entries point at child pages.
                        if (page.Level == 0 && (entry.Cb == 0 || entry.Cb > 8192))
                        {
                            invalid = true;
                        }

                        if (entry.Ib == ulong.MaxValue)
                        {
                            invalid = true;
                        }

                        // Ranges are half-open. An entry at 1024 with size 100 covers 1024 up to
                        // 1124, so a later entry at 1100 overlaps and is flagged, while one
                        // starting at 1124 does not.
                        if (!invalid && entry.Cb > 0)
                        {
                            ulong start = entry.Ib;
                            ulong end = entry.Ib + entry.Cb;

                            foreach (var range in ranges)
                            {
                                if (start < range.End && end > range.Start)
                                {
                                    invalid = true;
                                    break;
                                }
                            }

                            if (!invalid)
                            {
                                ranges.Add((start, end, entry.Bid));
                            }
                        }

                        // Leaf BIDs must rise strictly within a page, so a BID of 8 followed by 4
                        // fails. lastBid follows every nonzero BID, even an invalid one, and
                        // restarts at 0 for each page.
                        if (page.Level == 0 && entry.Bid <= lastBid && lastBid != 0)
                        {
                            invalid = true;
                        }

                        if (entry.Bid > 0)
                        {
                            lastBid = entry.Bid;
                        }

                        if (invalid)
                        {
                            entry.IsValid = false;
                            pageCorrupted = true;
                        }
                    }

                    if (pageCorrupted)
                    {
                        page.IsValid = false;
                        corrupted.Add(page);
                    }
                }

                return corrupted;
            }
            catch
            {
                // Any exception discards the partial list and returns an empty one. Entries and
                // pages already marked keep their flags.
                return [];
            }
        }
    }
}
