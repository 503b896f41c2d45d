namespace Quantum
{
    using System;
    using Photon.Deterministic;
    using Quantum.Core;
    using Quantum.Physics3D;

    /// <summary>
    /// 3D counterpart of CharacterController2DMovement with the same field meanings.
    /// </summary>
    public struct CharacterController3DMovement
    {
        /// <summary>
        /// The current movement type.
        /// </summary>
        public CharacterMovementType Type;
        /// <summary>
        /// The normal of the current nearest contact.
        /// </summary>
        public FPVector3 NearestNormal;
        /// <summary>
        /// The average contact normal.
        /// </summary>
        public FPVector3 AvgNormal;
        /// <summary>
        /// The average normal of contacts representing the nearest ground.
        /// </summary>
        public FPVector3 GroundNormal;
        /// <summary>
        /// A tangent to the current nearest contact.
        /// </summary>
        public FPVector3 Tangent;
        /// <summary>
        /// Tangent input movement will be projected onto for slope falling segments.
        /// </summary>
        public FPVector3 SlopeTangent;
        /// <summary>
        /// The move correction vector based on the penetration depth.
        /// </summary>
        public FPVector3 Correction;
        /// <summary>
        /// The amount of penetration to the nearest contact.
        /// </summary>
        public FP Penetration;
        /// <summary>
        /// True if the CharacterController3D detects contact with ground/slope.
        /// </summary>
        public Boolean Grounded;
        /// <summary>
        /// The total number of contacts the CharacterController3D is currently touching.
        /// </summary>
        public Int32 Contacts;
    }
}
