/*
 * Cross-checks NBT entries against the block IDs present in BBT pages. Each public method first
 * collects the BBT BIDs into a set or map, built once per call, and then walks every NBT entry; a
 * BID of 0 never counts as a reference. The results are broken references as a count or as (node,
 * BID) pairs, a node-to-data-block map, and the BBT entries that no NBT entry names. Each public
 * method returns 0 or an empty collection if anything throws.
 */
using System;
using System.Collections.Generic;
using IxsaTra.Models.Bbt;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.CrossReference
{
    public sealed class NbtBbtCrossReferenceService
    {
        /// <summary>
        /// BidData and BidSub are checked separately, so one node can add two to the count; the
        /// total equals the length of FindBrokenReferences' list for the same input.
        /// </summary>
        public int CountBrokenReferences(IEnumerable<NbtPage> nbtPages, IEnumerable<BbtPage> bbtPages)
        {
            try
            {
                var bidSet = BuildBidSet(bbtPages);
                int broken = 0;

                foreach (var page in nbtPages ?? new List<NbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        if (entry.BidData != 0 && !bidSet.Contains(entry.BidData))
                            broken++;
                        if (entry.BidSub != 0 && !bidSet.Contains(entry.BidSub))
                            broken++;
                    }
                }

                return broken;
            }
            catch
            {
                return 0;
            }
        }

        public Dictionary<ulong, BbtEntry> BuildNidToDataBlockMap(
            IEnumerable<NbtPage> nbtPages,
            IEnumerable<BbtPage> bbtPages)
        {
            try
            {
                // The map keeps the first BBT entry for a repeated BID.
                var bbtByBid = BuildBidMap(bbtPages);
                var result = new Dictionary<ulong, BbtEntry>();

                foreach (var page in nbtPages ?? new List<NbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        // Only BidData is followed here; a repeated Nid takes the block of its
                        // last NBT entry, so later pages override earlier ones.
                        if (entry.Nid != 0 && entry.BidData != 0 && bbtByBid.TryGetValue(entry.BidData, out var block))
                            result[entry.Nid] = block;
                    }
                }

                return result;
            }
            catch
            {
                return new Dictionary<ulong, BbtEntry>();
            }
        }

        public List<BbtEntry> FindOrphanedBlocks(
            IEnumerable<NbtPage> nbtPages,
            IEnumerable<BbtPage> bbtPages)
        {
            try
            {
                // Both BidData and BidSub count as references, so a block named only as a subnode
                // block is not an orphan.
                var referencedBids = new HashSet<ulong>();

                foreach (var page in nbtPages ?? new List<NbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        if (entry.BidData != 0)
                            referencedBids.Add(entry.BidData);
                        if (entry.BidSub != 0)
                            referencedBids.Add(entry.BidSub);
                    }
                }

                var orphans = new List<BbtEntry>();

                foreach (var page in bbtPages ?? new List<BbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        // A BBT entry with BID 0 is never reported, and an unreferenced BID that
                        // repeats is reported once for each entry.
                        if (entry.Bid != 0 && !referencedBids.Contains(entry.Bid))
                            orphans.Add(entry);
                    }
                }

                return orphans;
            }
            catch
            {
                return new List<BbtEntry>();
            }
        }

        public List<(ulong NodeId, ulong BadReference)> FindBrokenReferences(
            IEnumerable<NbtPage> nbtPages,
            IEnumerable<BbtPage> bbtPages)
        {
            try
            {
                var bidSet = BuildBidSet(bbtPages);
                var brokenRefs = new List<(ulong NodeId, ulong BadReference)>();

                foreach (var page in nbtPages ?? new List<NbtPage>())
                {
                    foreach (var entry in page.Entries)
                    {
                        // Example: a node with Nid 33, BidData 8 and BidSub 12, where only BID 8
                        // is in the BBT, adds the single pair (33, 12).
                        if (entry.BidData != 0 && !bidSet.Contains(entry.BidData))
                            brokenRefs.Add((entry.Nid, entry.BidData));

                        if (entry.BidSub != 0 && !bidSet.Contains(entry.BidSub))
                            brokenRefs.Add((entry.Nid, entry.BidSub));
                    }
                }

                return brokenRefs;
            }
            catch
            {
                return new List<(ulong, ulong)>();
            }
        }

        /// <summary>
        /// Neither helper catches; an exception here reaches the catch of the public method that
        /// called it.
        /// </summary>
        private static HashSet<ulong> BuildBidSet(IEnumerable<BbtPage> bbtPages)
        {
            var bidSet = new HashSet<ulong>();
            foreach (var page in bbtPages ?? new List<BbtPage>())
            {
                foreach (var entry in page.Entries)
                {
                    if (entry.Bid != 0)
                        bidSet.Add(entry.Bid);
                }
            }
            return bidSet;
        }

        private static Dictionary<ulong, BbtEntry> BuildBidMap(IEnumerable<BbtPage> bbtPages)
        {
            var bidMap = new Dictionary<ulong, BbtEntry>();
            foreach (var page in bbtPages ?? new List<BbtPage>())
            {
                foreach (var entry in page.Entries)
                {
                    if (entry.Bid != 0 && !bidMap.ContainsKey(entry.Bid))
                        bidMap[entry.Bid] = entry;
                }
            }
            return bidMap;
        }
    }
}
