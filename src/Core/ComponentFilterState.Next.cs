using System;
using System.Runtime.CompilerServices;

namespace Quantum.Core
{
    internal unsafe ref partial struct ComponentFilterState
    {
        /// <summary>
        /// Single-component walk: the entity must have the component (_t0BlockIndex,
        /// _t0BitIndex) and pass the any/without sets, compared over the first four mask blocks.
        /// <typeparamref name="TSet"/> is the layout of the frame's per-entity mask
        /// (ComponentSet or ComponentSet256).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean NextUnsafeSingle256<TSet>(out EntityRef entity) where TSet : unmanaged
        {
            Assert.Check(sizeof(TSet) == _registry._componentMaskSize);
            return NextMatch(out entity, ComponentSet256.BLOCK_COUNT, true);
        }

        /// <summary>
        /// Like <see cref="NextUnsafeSingle256{TSet}"/>, but compares all eight mask blocks of a
        /// 512-component mask.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean NextUnsafeSingle512<TSet>(out EntityRef entity) where TSet : unmanaged
        {
            Assert.Check(sizeof(TSet) == _registry._componentMaskSize);
            return NextMatch(out entity, sizeof(TSet) / sizeof(UInt64), true);
        }

        /// <summary>
        /// Set walk: the entity must have every component of the with set and pass the any/without
        /// sets. On the 256 path (every set of rank 4 or less) four mask blocks are compared;
        /// otherwise all blocks of <typeparamref name="TSet"/>, so ids of 256 and above are never
        /// ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean NextUnsafeMany256<TSet>(out EntityRef entity) where TSet : unmanaged
        {
            Assert.Check(sizeof(TSet) == _registry._componentMaskSize);
            return NextMatch(out entity, _use256Path ? ComponentSet256.BLOCK_COUNT : sizeof(TSet) / sizeof(UInt64), false);
        }

        /// <summary>
        /// Walks the entries until an entity of this frame has the component (single) or the with
        /// set, passes the any/without sets and is not culled. Handles of entities destroyed this
        /// frame fail Exists: Destroy changes the version at once, while the entries stay in the
        /// buffers until the destroy is committed.
        /// </summary>
        private Boolean NextMatch(out EntityRef entity, Int32 blocks, Boolean single)
        {
            var bit = 1UL << _t0BitIndex;
            for (;;)
            {
                while (_blockIndex < _blockCount)
                {
                    var candidate = _blockEntityHandles[_blockIndex++];
                    if (!_registry.Exists(candidate))
                    {
                        continue;
                    }

                    // The mask bit is cleared as soon as the component is removed, while its entry
                    // stays in the buffer until the removal is committed.
                    var mask = _registry._componentMasks + (candidate.Index << _registry._componentMaskIndexShift);
                    var has  = single ? (mask[_t0BlockIndex] & bit) != 0 : HasAll(mask, _with, blocks);
                    if (!has || !PassesAnyAndWithout(mask, blocks) || IsCulled(candidate))
                    {
                        continue;
                    }

                    entity = candidate;
                    return true;
                }

                if (!NextBlock())
                {
                    entity = default;
                    return false;
                }
            }
        }

        /// <summary>
        /// Fetches the next run of entries from the block iterator.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean NextBlock()
        {
            _blockIndex = 0;
            return _blockIterator.NextBlock(out _blockEntityHandles, out _blockComponentData, out _blockCount);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean PassesAnyAndWithout(ulong* mask, Int32 blocks)
        {
            if (!_anySuccess && !HasAny(mask, _any, blocks))
            {
                return false;
            }

            if (!_withoutSuccess && HasAny(mask, _without, blocks))
            {
                return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Boolean IsCulled(EntityRef candidate)
        {
            if (_cullingSuccess)
            {
                return false;
            }

            return (_registry._culled[candidate.Index / FrameBase.CULLED_WORD_BIT_SIZE] & (1L << (candidate.Index % FrameBase.CULLED_WORD_BIT_SIZE))) != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Boolean HasAll(ulong* mask, in ComponentSet set, Int32 blocks)
        {
            for (var i = 0; i < blocks; ++i)
            {
                if ((mask[i] & set.Set[i]) != set.Set[i])
                {
                    return false;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Boolean HasAny(ulong* mask, in ComponentSet set, Int32 blocks)
        {
            for (var i = 0; i < blocks; ++i)
            {
                if ((mask[i] & set.Set[i]) != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
