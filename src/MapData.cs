/*
 * Wraps a polygon collider's vertex and normal arrays as native pointer buffers, and exposes them
 * through a lightweight view. `Create` turns managed arrays into buffers through the given
 * allocator. `Free` must be passed that same allocator, and the caller keeps its returned default
 * value. `PolygonVertices` pairs the vertex buffer with a count taken from the owning object's
 * managed `Vertices` array.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;

  public readonly unsafe struct PolygonColliderRuntimeData {
    public readonly FPVector2* VerticesBuffer;
    public readonly FPVector2* NormalsBuffer;

    /// <summary>
    /// Valid only when both buffers are non-null; a default instance or the value returned by
    /// `Free` reports false.
    /// </summary>
    public Boolean IsValid => VerticesBuffer != null & NormalsBuffer != null;

    public PolygonColliderRuntimeData(FPVector2* verticesBuffer, FPVector2* normalsBuffer) {
      VerticesBuffer = verticesBuffer;
      NormalsBuffer = normalsBuffer;
    }

    public static PolygonColliderRuntimeData Create(FPVector2[] vertices, FPVector2[] normals, Native.Allocator allocator) {
      FPVector2* verticesBuffer = vertices.ToNativeBuffer(allocator);
      FPVector2* normalsBuffer = normals.ToNativeBuffer(allocator);
      return new PolygonColliderRuntimeData(verticesBuffer, normalsBuffer);
    }

    /// <summary>
    /// Returns default so the caller can overwrite its copy and drop the freed pointers, since this
    /// readonly struct cannot clear its own fields.
    /// </summary>
    public PolygonColliderRuntimeData Free(Native.Allocator allocator) {
      if (VerticesBuffer != null) {
        allocator.Free(VerticesBuffer);
      }
      if (NormalsBuffer != null) {
        allocator.Free(NormalsBuffer);
      }
      return default;
    }
  }

  readonly unsafe struct PolygonVertices {
    public readonly FPVector2* VerticesBuffer;
    public readonly Int32 VertexCount;

    public PolygonVertices(FPVector2* verticesBuffer, Int32 vertexCount) {
      this.VerticesBuffer = verticesBuffer;
      this.VertexCount = vertexCount;
    }

    /// <summary>
    /// Requires a non-null buffer and at least one vertex, so the default produced for a null
    /// source is invalid.
    /// </summary>
    public Boolean IsValid => VerticesBuffer != null && VertexCount > 0;

    /// <summary>
    /// `VertexCount` comes from the managed `Vertices.Length`, so the native buffer is assumed to
    /// hold exactly that many entries.
    /// </summary>
    public static implicit operator PolygonVertices(MapStaticCollider2DPolygonData obj) => obj == null ? default(PolygonVertices) : new PolygonVertices(obj.RuntimeData.VerticesBuffer, obj.Vertices.Length);
    public static implicit operator PolygonVertices(PolygonCollider obj) => AssetObjectUtils.IsNull(obj) ? default(PolygonVertices) : new PolygonVertices(obj.RuntimeData.VerticesBuffer, obj.Vertices.Length);
  }
}
