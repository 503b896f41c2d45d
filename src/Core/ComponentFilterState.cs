using System;
using System.Runtime.CompilerServices;

namespace Quantum.Core
{
    /// <summary>
    /// Performs hot-loop iteration over the component block list.
    /// </summary>
    /// <remarks>
    /// For performance considerations the filter state does not bound check on access.
    /// </remarks>
    internal unsafe ref partial struct ComponentFilterState 
    {
        /// <summary>
        /// An empty any set means the any test always passes, so the per-entity check can be
        /// skipped.
        /// </summary>
        private readonly Boolean    _anySuccess;
        /// <summary>
        /// An empty without set means nothing is excluded, so the without test always passes.
        /// </summary>
        private readonly Boolean    _withoutSuccess;
        
        /// <summary>
        /// Starts true on verified frames, so prediction culling never drops entities from a
        /// verified frame.
        /// </summary>
        public  Boolean             _cullingSuccess;
        
        private readonly FrameBase  _registry;
        private          Int32      _blockIndex;
        private          Int32      _blockCount;
        private          Byte*      _blockComponentData;

        private EntityRef*             _blockEntityHandles;
        private ComponentBlockIterator _blockIterator;

        private readonly ComponentSet          _any;
        private readonly ComponentSet          _with;
        private readonly ComponentSet          _without;
        /// <summary>
        /// Word index and bit index of the single required component, used only by the
        /// single-component constructor; the set-based constructor leaves both at 0.
        /// </summary>
        private readonly Int32                 _t0BlockIndex;
        private readonly Int32                 _t0BitIndex;
        private readonly Boolean               _use256Path;
        private readonly Boolean               _useFullComponentSet;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentFilterState"/> struct.
        /// </summary>
        /// <param name="f">Frame.</param>
        /// <param name="with">The with set.</param>
        /// <param name="any">The any set.</param>
        /// <param name="without">The without set.</param>
        /// <param name="blockIterator">Block iterator.</param>
        public ComponentFilterState(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without, ComponentBlockIterator blockIterator)
        {
            _t0BlockIndex          = 0;
            _t0BitIndex            = 0;
            _registry              = f;
            _any                   = any;
            _with                  = with;
            _without               = without;
            _anySuccess            = any.IsEmpty;
            _withoutSuccess        = without.IsEmpty;
            _cullingSuccess        = f.IsVerified;
            _blockIndex            = 0;
            _blockCount            = 0;
            _blockComponentData    = null;
            _blockEntityHandles    = null;
            _blockIterator         = blockIterator;
            // Eight mask blocks means the frame tracks the full component set; any other count
            // takes the 256-bit path, which the Next methods assert is allowed.
            _useFullComponentSet   = _registry._componentMaskBlockCount == 8;
            // The 256-bit path is used only when every set fits in four 64-bit blocks, that is
            // rank 4 or lower in all three sets.
            _use256Path            = with.Rank <= 4 && any.Rank <= 4 && without.Rank <= 4;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentFilterState"/> struct with a single component.
        /// </summary>
        /// <param name="f">Frame.</param>
        /// <param name="with">Include entities with this component id.</param>
        /// <param name="any">The any set.</param>
        /// <param name="without">The without set.</param>
        /// <param name="blockIterator">Block iterator.</param>
        public ComponentFilterState(FrameBase f, Int32 with, ComponentSet any, ComponentSet without, ComponentBlockIterator blockIterator)
            : this(f, default(ComponentSet), any, without, blockIterator)
        {
            // Splits the component id into a 64-bit word and a bit within it, e.g. id 70 gives
            // block 1, bit 6.
            _t0BlockIndex = with / 64;
            _t0BitIndex   = with % 64;
        }

        /// <summary>
        /// Gets the next <see cref="EntityRef"/> and assumes there's at least one available.
        /// </summary>
        /// <param name="entity">The next entity.</param>
        /// <returns>Next entity, when there's one.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean NextUnsafe(out EntityRef entity)
        {
            // Dispatch picks the generic set type once per call, so the inner loop works with a
            // fixed mask width.
            if (_useFullComponentSet)
            {
                if (_use256Path)
                {
                    return NextUnsafeMany256<ComponentSet>(out entity);
                }
                else
                {
                    // Both branches call the 256 variant here, unlike NextUnsafeSingle, which has
                    // a 512 variant.
                    return NextUnsafeMany256<ComponentSet>(out entity);
                }
            }
            else
            {
                // A reduced mask block count holds only up to 256 components, so a rank above 4
                // would not fit.
                Assert.Check(_use256Path);
                return NextUnsafeMany256<ComponentSet256>(out entity);
            }
        }

        /// <summary>
        /// Gets the next <see cref="EntityRef"/> with bound check with one component in <see cref="With"/> set.
        /// </summary>
        /// <param name="entity">The next entity.</param>
        /// <returns>Next entity, when there's one.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean NextUnsafeSingle(out EntityRef entity)
        {
            if (_useFullComponentSet)
            {
                if (_use256Path)
                {
                    return NextUnsafeSingle256<ComponentSet>(out entity);
                }
                else
                {
                    return NextUnsafeSingle512<ComponentSet>(out entity);
                }
            }
            else
            {
                Assert.Check(_use256Path);
                return NextUnsafeSingle256<ComponentSet256>(out entity);
            }
        }

        /// <summary>
        /// Resets enumerator.
        /// </summary>
        public void Reset()
        {
            // Clearing the block index, count and pointers forces the next call to fetch a fresh
            // block from the iterator.
            _blockIndex               = 0;
            _blockCount               = 0;
            _blockComponentData       = null;
            _blockEntityHandles       = null;
            _blockIterator.Reset();
        }

        /// <summary>
        /// Changes the filter window to specified subset of block entities.
        /// </summary>
        /// <param name="offset">The windows start.</param>
        /// <param name="count">The window size.</param>
        public void Reset(Int32 offset, Int32 count)
        {
            _blockIndex               = 0;
            _blockCount               = 0;
            _blockComponentData       = null;
            _blockEntityHandles       = null;
            _blockIterator.Reset(offset, count);
        }
    }
}
