using System;
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

/// <summary>
/// Validates parsed NBT pages by checking page integrity, entry uniqueness,
/// and nid type validity. Returns true only when all checks pass.
/// </summary>
public sealed class NbtValidator
{
    /// <summary>
    /// NID types 0x01 to 0x1F are accepted; 0x00 and anything above 0x1F fail.
    /// </summary>
    private static readonly HashSet<byte> ValidNidTypes = new HashSet<byte>
    {
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A,
        0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14,
        0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F
    };

    /// <summary>
    /// Validates the collection of NBT pages. Returns true if all pages,
    /// entries, and nid types pass basic structural checks.
    /// </summary>
    public bool Validate(IEnumerable<NbtPage> pages)
    {
        try
        {
            if (pages == null)
            {
                return false;
            }

            // The NID set spans all pages, so a NID repeated on two different pages counts as a
            // duplicate.
            var seenNids = new HashSet<ulong>();

            // Validation stops at the first failure, so a false result names no cause; CountErrors
            // gives the total.
            foreach (var page in pages)
            {
                if (page == null)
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
                    if (entry == null)
                    {
                        return false;
                    }

                    if (!entry.IsValid)
                    {
                        return false;
                    }

                    if (!seenNids.Add(entry.Nid))
                    {
                        return false; // duplicate NID
                    }

                    if (!ValidNidTypes.Contains(entry.NidType))
                    {
                        return false;
                    }

                    if (entry.Nid == 0)
                    {
                        return false; // NID 0 is reserved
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
    /// Counts the total number of validation errors across all NBT pages.
    /// </summary>
    public int CountErrors(IEnumerable<NbtPage> pages)
    {
        int errors = 0;

        try
        {
            var seenNids = new HashSet<ulong>();
            // A null collection counts as zero errors here, whereas Validate returns false for it.
            foreach (var page in pages ?? new List<NbtPage>())
            {
                if (page == null)
                {
                    errors++;
                    continue;
                }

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
                    // An invalid or null entry is counted once and skips the duplicate and type
                    // checks, so it is never added to the NID set.
                    if (entry == null || !entry.IsValid)
                    {
                        errors++;
                        continue;
                    }

                    if (!seenNids.Add(entry.Nid))
                    {
                        errors++;
                    }

                    if (!ValidNidTypes.Contains(entry.NidType))
                    {
                        errors++;
                    }
                }
            }
        }
        catch
        {
            // Return error count accumulated so far.
        }

        return errors;
    }
}
