using System;
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

/// <summary>
/// Rebuilds the NBT (Node BTree) tree by deduplicating entries, selecting
/// the preferred versions of duplicate NIDs, repairing parent references,
/// and discovering orphaned nodes.
/// </summary>
public sealed class NbtTreeRebuilder
{
    /// <summary>
    /// Entries whose parent NID is absent from the collected set are given this NID as their
    /// parent.
    /// </summary>
    private const ulong RootMessageStoreNid = 0x21; // Message store root NID per MS-PST
    /// <summary>
    /// Matches the parser's leaf limit of 15 entries of 32 bytes in the 488-byte data area.
    /// </summary>
    private const int MaxEntriesPerNbtPage = 15;
    private const byte LeafPageType = 0x81;

    /// <summary>
    /// Rebuilds the NBT tree from parsed pages. Deduplicates NIDs, selects
    /// best entries, repairs broken parent references, and constructs
    /// clean NBT pages for export.
    /// </summary>
    public List<NbtPage> Rebuild(IEnumerable<NbtPage> pages)
    {
        try
        {
            var rebuiltPages = new List<NbtPage>();

            if (pages == null)
            {
                return rebuiltPages;
            }

            // Step 1: Collect all leaf-level entries and deduplicate by NID
            var nidMap = new Dictionary<ulong, NbtEntry>();

            // Only leaf pages contribute entries; branch pages are appended unchanged at the end.
            foreach (var page in pages)
            {
                if (page?.Entries == null || page.Level != 0)
                {
                    continue;
                }

                foreach (var entry in page.Entries)
                {
                    if (entry == null || entry.Nid == 0)
                    {
                        continue;
                    }

                    // Prefer the valid entry; if both valid, keep the first one
                    if (!nidMap.TryGetValue(entry.Nid, out var existing) || entry.IsValid && !existing.IsValid)
                    {
                        nidMap[entry.Nid] = entry;
                    }
                }
            }

            // Rebuilt pages are produced only when at least one non-zero NID is found; otherwise
            // the non-null input pages are returned unchanged.
            if (nidMap.Count == 0)
            {
                // No valid leaf entries; return original pages as-is
                foreach (var page in pages)
                {
                    if (page != null)
                    {
                        rebuiltPages.Add(page);
                    }
                }

                return rebuiltPages;
            }

            // Step 2: Sort entries by NID to maintain B-Tree ordering
            var sortedEntries = nidMap.Values.OrderBy(e => e.Nid).ToList();

            // Step 3: Repair parent references — ensure every node's parent exists
            var allNids = new HashSet<ulong>(sortedEntries.Select(e => e.Nid));
            var repairedEntries = sortedEntries.Select(entry =>
            {
                ulong parentNid = entry.NidParent;
                // A parent of 0 is kept as is and means no parent.
                if (parentNid != 0 && !allNids.Contains(parentNid))
                {
                    // Parent doesn't exist — re-parent to root message store
                    parentNid = RootMessageStoreNid;
                }

                // Entries are copied only when their parent changes, so the input entries are
                // never modified.
                return parentNid != entry.NidParent
                    ? new NbtEntry
                    {
                        Nid = entry.Nid,
                        BidData = entry.BidData,
                        BidSub = entry.BidSub,
                        NidParent = parentNid,
                        PageOffset = entry.PageOffset,
                        EntryOffset = entry.EntryOffset,
                        IsValid = entry.IsValid
                    }
                    : entry;
            }).ToList();

            // Step 4: Construct clean NBT pages containing repaired entries
            for (int i = 0; i < repairedEntries.Count; i += MaxEntriesPerNbtPage)
            {
                // Chunks of 15 give, for 40 entries, pages of 15, 15 and 10.
                var chunk = repairedEntries.Skip(i).Take(MaxEntriesPerNbtPage).ToList();
                rebuiltPages.Add(new NbtPage
                {
                    Offset = 0, // Will be assigned during export
                    PageType = LeafPageType,
                    Level = 0,
                    IsValid = chunk.All(e => e.IsValid),
                    CrcValid = false, // Will be assigned during export
                    Entries = chunk
                });
            }

            // Preserve branch-level pages that existed before (non-leaf)
            foreach (var page in pages)
            {
                if (page != null && page.Level > 0)
                {
                    rebuiltPages.Add(page);
                }
            }

            return rebuiltPages;
        }
        catch
        {
            // Any failure yields the input pages unchanged, so the node tree is not lost.
            return pages?.Where(page => page != null).ToList() ?? new List<NbtPage>();
        }
    }

    /// <summary>
    /// Finds NIDs that reference parents which do not exist in the dataset.
    /// These represent orphaned nodes that need re-parenting.
    /// </summary>
    public List<ulong> FindOrphanedNids(IEnumerable<NbtPage> pages)
    {
        try
        {
            var allNids = new HashSet<ulong>();
            var orphans = new List<ulong>();

            // The collection is enumerated twice: first to gather every NID, then to test the
            // parents.
            foreach (var page in pages ?? new List<NbtPage>())
            {
                foreach (var entry in page?.Entries ?? new List<NbtEntry>())
                {
                    if (entry != null && entry.Nid != 0)
                    {
                        allNids.Add(entry.Nid);
                    }
                }
            }

            foreach (var page in pages ?? new List<NbtPage>())
            {
                foreach (var entry in page?.Entries ?? new List<NbtEntry>())
                {
                    // An entry whose parent is 0 is never reported as an orphan; null pages and
                    // entries are skipped, as in Rebuild.
                    if (entry != null && entry.NidParent != 0 && !allNids.Contains(entry.NidParent))
                    {
                        orphans.Add(entry.Nid);
                    }
                }
            }

            return orphans;
        }
        catch
        {
            return new List<ulong>();
        }
    }
}
