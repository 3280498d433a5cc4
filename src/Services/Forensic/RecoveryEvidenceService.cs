/*
 * Reduces candidates to one per offset and orders them for review. Rank keeps, for each offset,
 * the candidate with the highest TotalScore, then sorts by score, then by CRC validity, then by
 * offset. FilterByMinScore ranks first and then applies the threshold.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic
{
    public sealed class RecoveryEvidenceService
    {
        public List<PstRecoveryCandidate> Rank(IEnumerable<PstRecoveryCandidate> candidates)
        {
            try
            {
                // Deduplicate by offset, keeping highest scored candidate
                var uniqueCandidates = new Dictionary<ulong, PstRecoveryCandidate>();
                foreach (var candidate in candidates ?? new List<PstRecoveryCandidate>())
                {
                    if (candidate == null)
                        continue;

                    if (uniqueCandidates.TryGetValue(candidate.Offset, out var existing))
                    {
                        // The comparison is strict, so on a tie the candidate seen first stays.
                        if (candidate.TotalScore > existing.TotalScore)
                            uniqueCandidates[candidate.Offset] = candidate;
                    }
                    else
                    {
                        uniqueCandidates[candidate.Offset] = candidate;
                    }
                }

                // Sort by total score descending: highest confidence first
                return uniqueCandidates.Values
                    .OrderByDescending(c => c.TotalScore)
                    .ThenByDescending(c => c.IsCrcValid ? 1 : 0)
                    .ThenBy(c => c.Offset)
                    .ToList();
            }
            catch
            {
                return new List<PstRecoveryCandidate>();
            }
        }

        public List<PstRecoveryCandidate> FilterByMinScore(IEnumerable<PstRecoveryCandidate> candidates, int minimumScore = 30)
        {
            try
            {
                // The threshold is inclusive: with the default 30, a score of 30 is kept and 29 is
                // dropped.
                return Rank(candidates)
                    .Where(c => c.TotalScore >= minimumScore)
                    .ToList();
            }
            catch
            {
                return new List<PstRecoveryCandidate>();
            }
        }
    }
}
