/*
 * Extension methods that serialize engine handle and reference types through an IBitStream by
 * handing each one's primitive backing fields to the stream's own Serialize overloads. Nothing is
 * converted or checked along the way.
 */
using Photon.Deterministic;
using Quantum;

namespace Quantum {
  public static class BitStreamExtensionsCore {
    /// <summary>
    /// Index goes before Version, so both ends of the stream must handle them in that order.
    /// </summary>
    public static void Serialize(this IBitStream stream, ref EntityRef value) {
      stream.Serialize(ref value.Index);
      stream.Serialize(ref value.Version);
    }

    public static void Serialize(this IBitStream stream, ref AssetGuid value) {
      stream.Serialize(ref value.Value);
    }

    public static void Serialize(this IBitStream stream, ref PlayerRef value) {
      stream.Serialize(ref value._index);
    }

    public static void Serialize(this IBitStream stream, ref AssetRef value) {
      stream.Serialize(ref value.Id.Value);
    }

    public static void Serialize(this IBitStream stream, ref ComponentTypeRef value) {
      stream.Serialize(ref value.RawValue);
    }

    public static void Serialize<T>(this IBitStream stream, ref AssetRef<T> value) where T : AssetObject {
      stream.Serialize(ref value.Id.Value);
    }
  }
}
