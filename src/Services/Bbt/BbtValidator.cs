/*
 * Validate gives a strict pass or fail. It returns false at the first null, invalid or CRC-failed
 * page or entry, repeated BID, or size or offset out of range, and an empty sequence passes.
 * CountErrors applies similar checks without stopping and totals them; a null sequence gives 0
 * errors there but fails Validate.
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt
{
    /// <summary>
    /// Validates BBT structure integrity and reference consistency.
    /// </summary>
    public sealed class BbtValidator
    {
        /// <summary>
        /// Validates BBT pages and entries.
        /// </summary>
        public bool Validate(IEnumerable<BbtPage> pages)
        {
            try
            {
                if (pages is null)
                {
                    return false;
                }

                var bids = new HashSet<ulong>();

                foreach (var page in pages)
                {
                    if (page is null)
                    {
                        return false;
                    }

                    if (!page.IsValid)
                    {
                        return false;
                    }

                    if (!page.CrcValid)
                    {
                        return false;
                    }

                    foreach (var entry in page.Entries)
                    {
                        if (entry is null)
                        {
                            return false;
                        }

                        if (!entry.IsValid)
                        {
                            return false;
                        }

                        // The BID set spans all pages, so the same BID appearing on two pages
                        // fails.
                        if (!bids.Add(entry.Bid))
                        {
                            return false;
                        }

                        // Every branch entry BbtParser builds has Cb 0, so any branch page makes
                        // Validate fail.
                        if (entry.Cb == 0)
                        {
                            return false;
                        }

                        if (entry.Cb > 8192)
                        {
                            return false;
                        }

                        if (entry.Ib < 512)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts BBT validation errors.
        /// </summary>
        public int CountErrors(IEnumerable<BbtPage> pages)
        {
            int errors = 0;

            try
            {
                var bids = new HashSet<ulong>();

                foreach (var page in pages ?? [])
                {
                    if (page is null)
                    {
                        errors++;
                        continue;
                    }

                    // A page that is both invalid and CRC-failed counts twice, before any of its
                    // entries are counted.
                    if (!page.IsValid)
                    {
                        errors++;
                    }

                    if (!page.CrcValid)
                    {
                        errors++;
                    }

                    foreach (var entry in page.Entries)
                    {
                        // An invalid entry counts once and skips the remaining checks. A valid
                        // entry can add up to three errors: a repeated BID with Cb 0 and Ib 100
                        // counts 3.
                        if (entry is null || !entry.IsValid)
                        {
                            errors++;
                            continue;
                        }

                        if (!bids.Add(entry.Bid))
                        {
                            errors++;
                        }

                        if (entry.Cb == 0 || entry.Cb > 8192)
                        {
                            errors++;
                        }

                        if (entry.Ib < 512)
                        {
                            errors++;
                        }
                    }
                }
            }
            catch
            {

            }

            // An exception stops counting and returns the errors tallied so far, so a partial
            // count looks the same as a complete one.
            return errors;
        }
    }
}
