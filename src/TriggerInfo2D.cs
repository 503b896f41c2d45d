/*
 * Gives trigger callbacks a view of one trigger contact from the point of view of one entity. The
 * constructor stores pointers to the manifold and to both collider entries, plus two flags. The
 * inverse flag chooses which entry counts as the entity and which as the other side. The static
 * flag makes the other side report no entity and a tag of zero, and StaticData looks up static
 * collider data in the map for whichever entry is not dynamic.
 */
using Photon.Deterministic;
using Physics2D = Quantum.Physics2D;

namespace Quantum
{
    /// <summary>
    /// This small data structure is passed into user filters and callbacks of the physics system. It abstracts away the
    /// interpretation of the colliders and manifold collider order and makes it easier to just process the trigger.
    /// </summary>
    public unsafe struct TriggerInfo2D
    {
        Map                       _map;
        Physics2D.ManifoldData2D* _manifold;
        Physics2D.Entry2D*        _entryA;
        Physics2D.Entry2D*        _entryB;
        bool                      _isStatic;
        /// <summary>
        /// When true, entry B is the entity and entry A is the other side.
        /// </summary>
        bool                      _isInverse;

        public bool IgnoreTrigger
        {
            // Reads and writes through the manifold pointer, so setting it from any copy of this
            // struct changes the shared manifold.
            get { return _manifold->Ignore; }
            set { _manifold->Ignore = value; }
        }

        public bool IsStatic
        {
            get { return _isStatic; }
        }

        public EntityRef Entity
        {
            get { return _isInverse ? _entryB->Ref                     : _entryA->Ref; }
        }

        public ushort EntityShapeUserTag
        {
            get { return _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag; }
        }

        public EntityRef Other
        {
            get
            {
                if (_isStatic)
                    return EntityRef.None;

                return _isInverse ? _entryA->Ref : _entryB->Ref;
            }
        }

        public ushort OtherShapeUserTag
        {
            get
            {
                if (_isStatic)
                    return 0;

                return _isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag;
            }
        }

        public StaticColliderData StaticData
        {
            get
            {
                // Entry A is checked first, so if both entries are static, A's data is returned.
                // If neither is static, the default StaticColliderData is returned.
                if (_entryA->IsDynamic == false)
                    return _map.StaticColliders2D[_entryA->StaticColliderIndex].StaticData;
                if (_entryB->IsDynamic == false)
                    return _map.StaticColliders2D[_entryB->StaticColliderIndex].StaticData;

                return default;
            }
        }

        internal TriggerInfo2D(Physics2D.ManifoldData2D* manifold, Physics2D.Entry2D* entryA, Physics2D.Entry2D* entryB, Map map, bool isStatic, bool isInverse)
        {
            _map = map;
            _manifold = manifold;
            _entryA = entryA;
            _entryB = entryB;
            _isStatic = isStatic;
            _isInverse = isInverse;
        }
    }
}
