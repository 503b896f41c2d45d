namespace Quantum
{
    using System;
    using Photon.Deterministic;
    using Quantum.Core;
    using Quantum.Physics2D;
    using Hit = Quantum.Physics2D.Hit;

    /// <summary>
    /// Shared by the 2D and 3D character controllers.
    /// </summary>
    public enum CharacterMovementType
    {
        None,
        FreeFall,
        SlopeFall,
        Horizontal
    }

    /// <summary>
    /// Per-move contact summary for the 2D character controller; normals and tangents describe the
    /// contacts found during this move.
    /// </summary>
    public struct CharacterController2DMovement
    {
        /// <summary>
        /// The current movement type.
        /// </summary>
        public CharacterMovementType Type;
        /// <summary>
        /// The normal of the current nearest contact.
        /// </summary>
        public FPVector2 NearestNormal;
        /// <summary>
        /// The average contact normal.
        /// </summary>
        public FPVector2 AvgNormal;
        /// <summary>
        /// The average normal of contacts representing the nearest ground.
        /// </summary>
        public FPVector2 GroundNormal;
        /// <summary>
        /// A tangent to the current nearest contact.
        /// </summary>
        public FPVector2 Tangent;
        /// <summary>
        /// Tangent input movement will be projected onto for slope falling segments.
        /// </summary>
        public FPVector2 SlopeTangent;
        /// <summary>
        /// The move correction vector based on the penetration depth.
        /// </summary>
        public FPVector2 Correction;
        /// <summary>
        /// The amount of penetration to the nearest contact.
        /// </summary>
        public FP Penetration;
        /// <summary>
        /// True if the CharacterController2D detects contact with ground/slope.
        /// </summary>
        public Boolean Grounded;
        /// <summary>
        /// The total number of contacts the CharacterController2D is currently touching.
        /// </summary>
        public Int32 Contacts;
    }
}
