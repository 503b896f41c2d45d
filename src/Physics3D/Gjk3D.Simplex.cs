using System.Runtime.CompilerServices;

namespace Quantum.Physics3D
{
    internal static partial class Gjk3D
    {
        public partial struct SimplexDataPointers3D
        {
            /// <summary>
            /// Points the simplex pointers at the given simplex data and empties the simplex: the
            /// lambdas pointer at Lambda0 and the four vertex pointers at Vertex0..Vertex3.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe void ResetPointers(SimplexDataPointers3D* ptrs, SimplexData3D* simplex)
            {
                ptrs->UsedCount    = 0;
                ptrs->_simplexAddr = (long)simplex;
                ptrs->_lambdasAddr = (long)(&simplex->Lambda0);
                ptrs->_vertexPtr0  = (long)(&simplex->Vertex0);
                ptrs->_vertexPtr1  = (long)(&simplex->Vertex1);
                ptrs->_vertexPtr2  = (long)(&simplex->Vertex2);
                ptrs->_vertexPtr3  = (long)(&simplex->Vertex3);
            }
        }
    }
}
