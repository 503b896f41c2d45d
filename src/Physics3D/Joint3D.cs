/*
 * Stores a 3D joint as one 144-byte explicit-layout record: a user tag, the joint type and an
 * enabled flag in the first 8 bytes, then a union of the distance, hinge and spring variants
 * starting at byte 8. Anchor, ConnectedAnchor and ConnectedEntity overlay the same bytes as the
 * matching fields of DistanceJoint3D. DistanceJoint3D keeps its minimum no greater than its
 * maximum in its constructor and setters, and CreateJoint wraps it with the type set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Physics3D
{
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct Joint3D
    {
        public const int SIZE = 144;

        [FieldOffset(0)]
        public Int32 UserTag;
        [FieldOffset(4)]
        internal JointType3D _type;
        /// <summary>
        /// Stored inverted, so zero-initialised memory reads as an enabled joint.
        /// </summary>
        [FieldOffset(6)]
        private UInt16 _disabled;

        private const int OverlapStart = 8;

        /// <summary>
        /// Offsets 8, 32 and 56 match DistanceJoint3D's 0, 24 and 48 shifted by OverlapStart.
        /// </summary>
        [FieldOffset(OverlapStart)]
        [FieldOverlap(OverlapStart)]
        public FPVector3 Anchor;
        [FieldOffset(32)]
        [FieldOverlap(OverlapStart)]
        public FPVector3 ConnectedAnchor;
        [FieldOffset(56)]
        [FieldOverlap(OverlapStart)]
        public EntityRef ConnectedEntity;

        /// <summary>
        /// All three variants start at byte 8; only the one matching _type holds meaningful data.
        /// </summary>
        [FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] public DistanceJoint3D DistanceJoint;
        [FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] public HingeJoint3D HingeJoint;
        [FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] public SpringJoint3D SpringJoint;

        public JointType3D Type
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _type;
        }

        public Boolean Enabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _disabled == 0;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _disabled = (UInt16)(value ? 0 : 1);
        }

        public override Int32 GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + UserTag.GetHashCode();
                hash = hash * 31 + _disabled.GetHashCode();
                hash = hash * 31 + _type.GetHashCode();

                // Only the active variant's hash is mixed in, so bytes of the union left from
                // other variants do not change the result; a type not listed adds nothing from the
                // union.
                switch (_type)
                {
                    case JointType3D.DistanceJoint:
                        hash = hash * 31 + DistanceJoint.GetHashCode();
                        break;
                    case JointType3D.SpringJoint:
                        hash = hash * 31 + SpringJoint.GetHashCode();
                        break;
                    case JointType3D.HingeJoint:
                        hash = hash * 31 + HingeJoint.GetHashCode();
                        break;
                }

                return hash;
            }
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct DistanceJoint3D
    {
        /// <summary>
        /// 24 + 24 bytes of anchors, 8 for the entity, then two 8-byte distances: 72 bytes.
        /// </summary>
        public const int SIZE = 72;

        [FieldOffset(0)]
        public FPVector3 Anchor;
        [FieldOffset(24)]
        public FPVector3 ConnectedAnchor;
        [FieldOffset(48)]
        public EntityRef ConnectedEntity;
        [FieldOffset(56)]
        internal FP _minDistance;
        [FieldOffset(64)]
        internal FP _maxDistance;

        public FP MinDistance
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _minDistance;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Raising the minimum above the maximum drags the maximum up with it, e.g. max 2
                // and new min 5 leave both at 5.
                if (_maxDistance.RawValue < value.RawValue)
                {
                    _maxDistance = value;
                }

                _minDistance = value;
            }
        }
        public FP MaxDistance
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _maxDistance;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Lowering the maximum below the minimum drags the minimum down, e.g. min 3 and
                // new max 1 leave both at 1.
                if (_minDistance.RawValue > value.RawValue)
                {
                    _minDistance = value;
                }

                _maxDistance = value;
            }
        }

        public DistanceJoint3D(FP minDistance, FP maxDistance, EntityRef connectedEntity, FPVector3 anchor, FPVector3 connectedAnchor)
        {
            Anchor = anchor;
            ConnectedAnchor = connectedAnchor;
            ConnectedEntity = connectedEntity;

            // Arguments given in reverse order are swapped, e.g. (3, 1) stores min 1 and max 3.
            _minDistance = FPMath.Min(minDistance, maxDistance);
            _maxDistance = FPMath.Max(minDistance, maxDistance);
        }

        public static Joint3D CreateJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity = default, FPVector3 anchor = default, FPVector3 connectedAnchor = default)
        {
            // Sets _type together with the overlapping variant so Joint3D.GetHashCode and other
            // type switches read DistanceJoint.
            return new Joint3D
            {
                _type = JointType3D.DistanceJoint,
                DistanceJoint = new DistanceJoint3D(minDistance, maxDistance, connectedEntity, anchor, connectedAnchor)
            };
        }

        public override Int32 GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + Anchor.GetHashCode();
                hash = hash * 31 + ConnectedAnchor.GetHashCode();
                hash = hash * 31 + ConnectedEntity.GetHashCode();
                hash = hash * 31 + _minDistance.GetHashCode();
                hash = hash * 31 + _maxDistance.GetHashCode();

                return hash;
            }
        }
    }
}
