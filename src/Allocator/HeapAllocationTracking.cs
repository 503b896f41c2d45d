/*
 * Provides the allocation trackers a frame heap reports to. Two no-op variants accept everything,
 * a set-based tracker detects double allocation, unknown frees and leaks, and a traced variant
 * also keeps each allocation's stack trace for its reports. The tracking variants hold every Ptr
 * from TrackAlloc until TrackFree, and CheckAllocations logs each held Ptr missing from a
 * caller-supplied collection. Reset must run before any tracking call, since it creates the
 * collection on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Quantum.Allocator;

namespace Quantum.Allocator
{
    /// <summary>
    /// Interface members are explicit, so apart from the public Reset they are reachable only
    /// through IHeapAllocationTracker or a type parameter constrained to it.
    /// </summary>
    unsafe struct DisabledHeapAllocTrackerStruct : IHeapAllocationTracker
    {
        public void Reset()
        {

        }

        void IHeapAllocationTracker.TrackAlloc(Ptr ptr)
        {
        }

        void IHeapAllocationTracker.TrackFree(Ptr ptr)
        {
        }

        bool IHeapAllocationTracker.CheckAllocations(ICollection<Ptr> ptrs)
        {
            return true;
        }
    }
    
    /// <summary>
    /// Same no-op behaviour as the struct above; FrameHeap.GetAllocationTrackerForMode returns it
    /// for Disabled.
    /// </summary>
    unsafe class DisabledHeapAllocTracker : IHeapAllocationTracker
    {
        public void Reset()
        {

        }

        void IHeapAllocationTracker.TrackAlloc(Ptr ptr)
        {
        }

        void IHeapAllocationTracker.TrackFree(Ptr ptr)
        {
        }

        bool IHeapAllocationTracker.CheckAllocations(ICollection<Ptr> ptrs)
        {
            return true;
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    public unsafe class SimpleHeapAllocTracker : IHeapAllocationTracker
    {
        private HashSet<Ptr> _trackedAlloc;
        private List<Ptr> _leaks;

        public void Reset()
        {
            if (_trackedAlloc == null)
            {
                _trackedAlloc = new HashSet<Ptr>();
            }
            else
            {
                _trackedAlloc.Clear();
            }
            // Ptr.Null starts out tracked after every Reset: a later TrackAlloc(Ptr.Null) throws
            // as a duplicate, and CheckAllocations reports it as a leak unless the collection
            // passed in also contains Ptr.Null.
            _trackedAlloc.Add(Ptr.Null);
        }

        void IHeapAllocationTracker.TrackAlloc(Ptr ptr)
        {
            // A Ptr can be tracked again only after TrackFree has removed it, so handing out the
            // same Ptr twice without a free throws here.
            if (_trackedAlloc.Contains(ptr))
            {
                throw new ArgumentException($"Attempting to track Ptr that is already being tracked: {ptr}");
            }

            _trackedAlloc.Add(ptr);
        }

        void IHeapAllocationTracker.TrackFree(Ptr ptr)
        {
            // Remove returns false for a Ptr that was never tracked or was already freed, so a
            // double free also ends in this exception.
            if (!_trackedAlloc.Remove(ptr))
            {
                throw new Exception($"Tried to free {ptr} which was not allocated");
            }
        }

        bool IHeapAllocationTracker.CheckAllocations(ICollection<Ptr> ptrs)
        {
            // The leak list is reused across calls and created only when the first leak is found.
            // Example: tracked {Null, A, B} checked against {Null, A} leaves [B], logs one report
            // containing Leak #1 and returns false.
            _leaks?.Clear();
            foreach (var ptr in _trackedAlloc)
            {
                if (!ptrs.Contains(ptr))
                {
                    if (_leaks == null)
                    {
                        _leaks = new List<Ptr>();
                    }
                    _leaks.Add(ptr);
                }
            }

            // Before any leak list exists, the lifted comparison null > 0 is false, so the method
            // returns true.
            if (_leaks?.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Found {_leaks.Count} allocation(s) that leaked memory in the Frame Heap.");
                sb.AppendLine("Remark: allocating a QCollection can normally cause 2 or more separate blocks to be allocated on the heap, which are tracked and flagged individually.");
                sb.AppendLine("Enable Trace Allocations mode in the Simulation Config in order to trace allocations' call stacks (warning: tracing can be very slow).");

                for (int i = 0; i < _leaks.Count; i++)
                {
                    sb.AppendLine($"Leak #{i + 1}, Ptr{_leaks[i]}");
                }
                Quantum.Log.Error(sb.ToString());
                return false;
            }

            return true;
        }
    }

    public unsafe class TracedHeapAllocTracker : IHeapAllocationTracker
    {
        private Dictionary<Ptr, string> _trackedAlloc;
        private List<Ptr> _leaks;

        public void Reset()
        {
            if (_trackedAlloc == null)
            {
                _trackedAlloc = new Dictionary<Ptr, string>();
            }
            else
            {
                _trackedAlloc.Clear();
            }

            // Ptr.Null is seeded with an empty trace, so if it is reported as a leak its
            // allocated-at section is blank.
            _trackedAlloc.Add(Ptr.Null, "");
        }

        void IHeapAllocationTracker.TrackAlloc(Ptr ptr)
        {
            if (_trackedAlloc.ContainsKey(ptr))
            {
                throw new ArgumentException($"Attempting to track Ptr that is already being tracked: {ptr}\n" +
                                            $"Previous allocation stack trace: \n{_trackedAlloc[ptr]}");
            }
            // The trace captured here is kept until TrackFree removes the Ptr, and it is the one
            // shown by the duplicate check above and by the leak report below.
            _trackedAlloc.Add(ptr, Environment.StackTrace);
        }

        void IHeapAllocationTracker.TrackFree(Ptr ptr)
        {
            if (!_trackedAlloc.Remove(ptr))
            {
                throw new Exception($"Tried to free {ptr} which was not allocated");
            }
        }

        bool IHeapAllocationTracker.CheckAllocations(ICollection<Ptr> ptrs)
        {
            _leaks?.Clear();
            foreach (var kvp in _trackedAlloc)
            {
                if (!ptrs.Contains(kvp.Key))
                {
                    if (_leaks == null)
                    {
                        _leaks = new List<Ptr>();
                    }
                    _leaks.Add(kvp.Key);
                }
            }

            if (_leaks?.Count > 0)
            {
                Quantum.Log.Error($"Found {_leaks.Count} allocation(s) that leaked memory in the Frame Heap.\n" +
                                  $"Remark: allocating a QCollection can normally cause 2 or more separate blocks to be allocated on the heap, which are tracked and flagged individually.");

                for (int i = 0; i < _leaks.Count; i++)
                {
                    // Unlike the set-based tracker, each leak is logged as its own error after the
                    // header, together with its allocation trace.
                    Quantum.Log.Error($"Leak #{i + 1}, Ptr{_leaks[i]}, allocated at:\n{_trackedAlloc[_leaks[i]]}\n" +
                                      $"-------------------------------------------------------------------------");
                }
                return false;
            }

            return true;
        }
    }
}
