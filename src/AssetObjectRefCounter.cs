/*
 * Pairs an AssetObject with a reference count and exposes the asset's guid, path and path flag
 * directly.
 */
namespace Quantum
{
  using System;
  using System.Runtime.CompilerServices;
  using Quantum.Collections;

  class AssetObjectRefCounter
  {
    public readonly AssetObject Asset;
    /// <summary>
    /// Volatile only orders and publishes reads and writes of the count. It does not make an
    /// increment atomic.
    /// </summary>
    public volatile Int32       RefCount;
    
    public AssetObjectRefCounter(AssetObject asset, Int32 refCount)
    {
      Asset    = asset;
      RefCount = refCount;
    }

    public AssetGuid Guid
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Asset.Guid;
    }
    
    public String Path
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Asset.Path;
    }
    
    public Boolean HasPath
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Asset.HasPath;
    }
  }
}
