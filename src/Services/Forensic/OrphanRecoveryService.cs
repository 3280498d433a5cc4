/*
 * Picks out candidates whose CrossReferenceScore is zero and passes them on unchanged, ranked by
 * TotalScore from high to low, or grouped under their Type. RecoverAndRank and GroupByType both
 * start from Recover, so they drop null candidates in the same way. Recover and RecoverAndRank
 * return an empty list on failure, and GroupByType returns the groups built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic
{
    public sealed class OrphanRecoveryService
    {
        public List<PstRecoveryCandidate> Recover(IEnumerable<PstRecoveryCandidate> candidates)
        {
            try
            {
                var orphans = new List<PstRecoveryCandidate>();

                foreach (var candidate in candidates ?? new List<PstRecoveryCandidate>())
                {
                    if (candidate == null)
                        continue;

                    // Filter candidates that have no cross-reference relationships
                    if (candidate.CrossReferenceScore == 0)
                    {
                        orphans.Add(candidate);
                    }
                }

                return orphans;
            }
            catch
            {
                return new List<PstRecoveryCandidate>();
            }
        }

        public List<PstRecoveryCandidate> RecoverAndRank(IEnumerable<PstRecoveryCandidate> candidates)
        {
            try
            {
                var orphans = Recover(candidates);
                // LINQ ordering is stable, so candidates with equal TotalScore keep the order
                // Recover gave them.
                return orphans.OrderByDescending(c => c.TotalScore).ToList();
            }
            catch
            {
                return new List<PstRecoveryCandidate>();
            }
        }

        public Dictionary<string, List<PstRecoveryCandidate>> GroupByType(IEnumerable<PstRecoveryCandidate> candidates)
        {
            var result = new Dictionary<string, List<PstRecoveryCandidate>>();
            try
            {
                var orphans = Recover(candidates);
                foreach (var candidate in orphans)
                {
                    // A null Type is filed under "Unknown"; keys match by exact, case-sensitive
                    // string.
                    string type = candidate.Type ?? "Unknown";
                    if (!result.TryGetValue(type, out var list))
                    {
                        list = new List<PstRecoveryCandidate>();
                        result[type] = list;
                    }
                    list.Add(candidate);
                }
            }
            catch { }
            return result;
        }
    }
}
