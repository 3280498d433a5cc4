/*
 * Keeps one candidate per offset, the one with the highest TotalScore, using the same rule as
 * RecoveryEvidenceService.Rank but without sorting.
 */
using System.Collections.Generic;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic
{
    public sealed class RedundancyAnalyzer
    {
        public List<PstRecoveryCandidate> FindAlternatives(IEnumerable<PstRecoveryCandidate> candidates)
        {
            try
            {
                var bestByOffset = new Dictionary<ulong, PstRecoveryCandidate>();

                foreach (var candidate in candidates ?? new List<PstRecoveryCandidate>())
                {
                    // A null candidate is passed over. The strict greater-than keeps the earliest
                    // candidate when scores tie.
                    if (candidate == null)
                        continue;

                    // Either an unseen offset or a strictly higher score replaces the stored
                    // candidate; an exception returns an empty list.
                    if (!bestByOffset.TryGetValue(candidate.Offset, out var existing) ||
                        candidate.TotalScore > existing.TotalScore)
                    {
                        bestByOffset[candidate.Offset] = candidate;
                    }
                }

                // The list follows the dictionary's enumeration order, which is not sorted by
                // offset or score.
                return new List<PstRecoveryCandidate>(bestByOffset.Values);
            }
            catch
            {
                return new List<PstRecoveryCandidate>();
            }
        }
    }
}
