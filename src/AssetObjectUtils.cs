/*
 * These are null and identity checks for AssetObject that cast to object first. That makes them
 * compare references directly instead of using the == operator that UnityEngine.Object defines.
 */
using System.Runtime.CompilerServices;

namespace Quantum {
  internal static class AssetObjectUtils {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNull(this AssetObject obj) => (object)obj == null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNotNull(this AssetObject obj) => (object)obj != null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreSame(AssetObject a, AssetObject b) => (object)a == (object)b;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreNotSame(AssetObject a, AssetObject b) => (object)a != (object)b;

    /// <summary>
    /// Two nulls give false here, while AreSame returns true for them.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AreSameNotNull(AssetObject a, AssetObject b) => (object)a != null && ((object)a == (object)b);
  }
}
