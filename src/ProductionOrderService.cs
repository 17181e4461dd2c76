/*
 * Shifts each selected job one place earlier or later in the list, in place, and reports whether
 * anything moved. A selected job only swaps with an unselected neighbour, so adjacent selected
 * jobs move as one block, and a block already at the edge stays put.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeltaTra
{
    public static class ProductionOrderService
    {
        public static bool MoveSelected(List<ProductionJob> jobs, IEnumerable<ProductionJob> selectedJobs, bool earlier)
        {
            if (jobs == null || jobs.Count < 2)
            {
                return false;
            }

            // Null selections and null entries are dropped, and an empty selection returns false.
            var selected = new HashSet<ProductionJob>((selectedJobs ?? new ProductionJob[0]).Where(job => job != null));
            if (selected.Count == 0)
            {
                return false;
            }

            var moved = false;
            if (earlier)
            {
                // Scanning upward lets a block follow its leader: [A, B*, C*] becomes [B, A, C] at
                // index 1, then [B, C, A] at index 2.
                for (var index = 1; index < jobs.Count; index++)
                {
                    if (!selected.Contains(jobs[index]) || selected.Contains(jobs[index - 1]))
                    {
                        continue;
                    }

                    var job = jobs[index];
                    jobs.RemoveAt(index);
                    jobs.Insert(index - 1, job);
                    moved = true;
                }
            }
            else
            {
                for (var index = jobs.Count - 2; index >= 0; index--)
                {
                    if (!selected.Contains(jobs[index]) || selected.Contains(jobs[index + 1]))
                    {
                        continue;
                    }

                    var job = jobs[index];
                    jobs.RemoveAt(index);
                    jobs.Insert(index + 1, job);
                    moved = true;
                }
            }

            return moved;
        }
    }
}
