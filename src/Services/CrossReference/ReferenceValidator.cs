/*
 * Checks BBT entries against file bounds and size limits, and finds NBT entries whose data block
 * is missing from the BBT. FindOutOfRangeEntries applies Validate to every entry.
 * FindUnresolvableNbtEntries builds a set of BBT BIDs and tests only each NBT entry's BidData
 * against it. Both lists are created before their try blocks, so an exception returns what was
 * found up to that point.
 */
using System;
using System.Collections.Generic;
using IxsaTra.Models.Bbt;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.CrossReference
{
    public sealed class ReferenceValidator
    {
        public bool Validate(BbtEntry entry, long fileLength)
        {
            try
            {
                if (entry == null)
                    return false;

                if (entry.Cb == 0)
                    return false;

                // Blocks must start at 512 or beyond and hold at most 8192 bytes; this size cap is
                // lower than the 32768 that BidResolver.ResolveBytes allows.
                if (entry.Ib < 512)
                    return false;

                if (entry.Cb > 8192)
                    return false;

                if (entry.Ib >= (ulong)fileLength)
                    return false;

                // Ib is already below fileLength here, so the cast and subtraction give the bytes
                // left. Example: Ib 1024, Cb 600 and fileLength 1500 leave 476 bytes, so the entry
                // fails.
                if (entry.Cb > (ulong)(fileLength - (long)entry.Ib))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public List<BbtEntry> FindOutOfRangeEntries(IEnumerable<BbtPage> bbtPages, long fileLength)
        {
            var outOfRange = new List<BbtEntry>();

            try
            {
                foreach (var page in bbtPages ?? new List<BbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        if (!Validate(entry, fileLength))
                            outOfRange.Add(entry);
                    }
                }
            }
            catch { }

            return outOfRange;
        }

        public List<NbtEntry> FindUnresolvableNbtEntries(IEnumerable<NbtPage> nbtPages, IEnumerable<BbtPage> bbtPages)
        {
            var unresolvable = new List<NbtEntry>();

            try
            {
                var bidSet = new HashSet<ulong>();
                foreach (var page in bbtPages ?? new List<BbtPage>())
                {
                    // Null entries are passed over, as in FindOutOfRangeEntries.
                    foreach (var entry in page.Entries)
                    {
                        if (entry != null && entry.Bid != 0)
                            bidSet.Add(entry.Bid);
                    }
                }

                foreach (var page in nbtPages ?? new List<NbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        if (entry != null && entry.BidData != 0 && !bidSet.Contains(entry.BidData))
                            unresolvable.Add(entry);
                    }
                }
            }
            catch { }

            return unresolvable;
        }
    }
}
