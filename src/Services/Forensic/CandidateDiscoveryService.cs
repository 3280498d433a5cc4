using System;
using System.Collections.Generic;
using System.Threading;
using IxsaTra.Models.Physical;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic;

/// <summary>
/// Scores physical blocks as recovery candidates by computing structural
/// and physical scores from each block's classification, health,
/// CRC validity and readability.
/// </summary>
public sealed class CandidateDiscoveryService
{
    private const int ValidPageBonus = 40;
    private const int CrcValidBonus = 30;
    private const int ReadableBonus = 20;
    /// <summary>
    /// Partial health scores 20, any other non-valid health 5, against 40 for Valid.
    /// </summary>
    private const int PartialPercentBonus = 10;
    private const int BbtPageStructuralScore = 60;
    private const int NbtPageStructuralScore = 60;
    private const int AMapPageStructuralScore = 20;
    private const int DataBlockStructuralScore = 10;

    /// <summary>
    /// Discovers recovery candidates from a collection of validated physical blocks.
    /// Each candidate receives a structural and a physical score; semantic and
    /// cross-reference scores start at zero.
    /// </summary>
    public List<PstRecoveryCandidate> Discover(IEnumerable<PhysicalBlock> blocks, CancellationToken cancellationToken)
    {
        try
        {
            var results = new List<PstRecoveryCandidate>();

            foreach (var block in blocks ?? new List<PhysicalBlock>())
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (block == null)
                {
                    continue;
                }

                int structuralScore = ComputeStructuralScore(block);
                int physicalScore = ComputePhysicalScore(block);

                results.Add(new PstRecoveryCandidate
                {
                    Offset = block.Offset,
                    Size = block.Size,
                    Type = block.Classification,
                    IsReadable = block.RawBytes?.Length == (long)block.Size,
                    IsCrcValid = block.CrcValid,
                    StructuralScore = structuralScore,
                    PhysicalScore = physicalScore,
                    SemanticScore = 0,
                    CrossReferenceScore = 0
                });
            }

            return results;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new List<PstRecoveryCandidate>();
        }
    }

    /// <summary>
    /// Scores a block structurally by its classification, provided that
    /// at least a full 512-byte page is available.
    /// </summary>
    private static int ComputeStructuralScore(PhysicalBlock block)
    {
        // Blocks shorter than one 512-byte page score 0 regardless of classification.
        if (block.RawBytes == null || block.RawBytes.Length < 512)
        {
            return 0; // Insufficient bytes for structural validation
        }

        // Classification is matched by exact string; any other label, including null, scores 5.
        int score = block.Classification switch
        {
            "BBT Page" => BbtPageStructuralScore,
            "NBT Page" => NbtPageStructuralScore,
            "AMap Page" => AMapPageStructuralScore,
            "Data Block" => DataBlockStructuralScore,
            _ => 5
        };

        return score;
    }

    /// <summary>
    /// Scores the physical validity of a block: corresponding page health,
    /// CRC validity, and readability.
    /// </summary>
    private static int ComputePhysicalScore(PhysicalBlock block)
    {
        // Maximum physical score is 90: 40 for Valid, plus 30 for a CRC match, plus 20 for being
        // readable.
        int score = block.Health switch
        {
            BlockHealth.Valid => ValidPageBonus,
            BlockHealth.Partial => PartialPercentBonus * 2,
            _ => PartialPercentBonus / 2
        };

        if (block.CrcValid)
        {
            score += CrcValidBonus;
        }

        // A zero size never earns the readable bonus, even when the buffer is empty too.
        if (block.RawBytes?.Length == (long)block.Size && block.Size > 0)
        {
            score += ReadableBonus;
        }

        return score;
    }
}
