using System;
using System.Collections.Generic;
using System.Threading;
using IxsaTra.Models.Physical;
using IxsaTra.Services.Forensic;

namespace IxsaTra.Services.Physical;

/// <summary>
/// Thin wrapper around <see cref="RawPstScanner"/> that returns physical blocks.
/// </summary>
public sealed class PhysicalBlockScanner
{
    /// <summary>
    /// One scanner instance is reused for every call on this wrapper.
    /// </summary>
    private readonly RawPstScanner _scanner = new RawPstScanner();

    /// <summary>
    /// Scans the PST file from disk, producing classified physical blocks.
    /// </summary>
    public List<PhysicalBlock> Scan(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            return _scanner.Scan(pstPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new List<PhysicalBlock>();
        }
    }
}
