/*
 * Keeps the best capacity candidates a search offers. Offer fills the heap until capacity, then
 * only swaps a better arrival for the root, the worst entry held. ToSortedArray copies the held
 * entries out best-first, by key then uid rank. A capacity of zero keeps nothing.
 */
using System;

namespace TalroVia.Application.Catalog.Search;

/*
 * The best page of a search, kept as a max-heap of at most capacity candidates: the root is the worst entry held, so a
 * better arrival replaces it and sifts down instead of being sorted into a page-sized array.
 */
internal sealed class TopMatches
{
    private const int InitialLength = 64;

    internal void Offer(in RankedCandidate candidate)
    {
        if (count < capacity)
        {
            if (count == heap.Length)
            {
                // Doubles the array but never past capacity, so with capacity 100 it grows from 64
                // to 100, not 128.
                Array.Resize(ref heap, Math.Min(capacity, heap.Length * 2));
            }

            heap[count] = candidate;
            SiftUp(count);
            count++;
            return;
        }

        // Once full, a candidate no better than the worst held is dropped; count > 0 covers a zero
        // capacity, whose heap has no root.
        if (count > 0 && MatchRanking.IsBetter(candidate, heap[0]))
        {
            heap[0] = candidate;
            SiftDown(0);
        }
    }

    internal RankedCandidate[] ToSortedArray()
    {
        var sorted = heap.AsSpan(0, count).ToArray();
        Array.Sort(sorted, MatchRanking.Compare);
        return sorted;
    }

    private void SiftUp(int index)
    {
        while (index > 0)
        {
            var parent = (index - 1) >> 1;
            // Stops once the parent is no better than the child, so worse entries rise toward the
            // root.
            if (!MatchRanking.IsBetter(heap[parent], heap[index]))
            {
                break;
            }

            (heap[index], heap[parent]) = (heap[parent], heap[index]);
            index = parent;
        }
    }

    private void SiftDown(int index)
    {
        while (true)
        {
            var worst = (2 * index) + 1;
            if (worst >= count)
            {
                break;
            }

            var right = worst + 1;
            // Moves up the worse of the two children, so the root stays the worst.
            if (right < count && MatchRanking.IsBetter(heap[worst], heap[right]))
            {
                worst = right;
            }

            if (!MatchRanking.IsBetter(heap[index], heap[worst]))
            {
                break;
            }

            (heap[index], heap[worst]) = (heap[worst], heap[index]);
            index = worst;
        }
    }

    private readonly int capacity;
    private RankedCandidate[] heap;
    private int count;

    internal TopMatches(int capacity)
    {
        this.capacity = capacity;
        heap = new RankedCandidate[Math.Min(capacity, InitialLength)];
    }
}
