/*
 * Gives systems that run on worker threads a frame view: a struct that pairs a FrameBase with a
 * thread index and forwards entity, component, asset, collection and singleton calls to that
 * frame. The thread index is only used to pick the per-thread physics API, and IsMainThread treats
 * index 0 as the main thread. A FrameBase converts implicitly back out of the struct, and an
 * explicit cast from FrameBase gives a view for thread 0. Since almost every member reads _frame,
 * a default instance with no frame fails on first use, except IsMainThread, which checks for null.
 */
namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Collections;

  public struct FrameThreadSafe {
    /// <summary>
    /// Frame that every member forwards to; it is set only by the internal constructor, so a
    /// default struct leaves it null.
    /// </summary>
    private Quantum.Core.FrameBase _frame;
    /// <summary>
    /// Worker index that selects this view's slot in the physics ThreadSafe arrays; 0 counts as the
    /// main thread.
    /// </summary>
    private Int32 _thread;

    public Int32 Thread {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _thread; }
    }

    public Int32 UpdateRate {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.UpdateRate; }
    }

    /// <summary>
    /// Checks both the frame and the index, so a default-constructed struct returns false here
    /// instead of throwing.
    /// </summary>
    public Boolean IsMainThread {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame != null && _thread == 0; }
    }

    public Int32 Number {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Number; }
    }

    public Boolean IsPredicted {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.IsPredicted; }
    }

    public Boolean IsVerified {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.IsVerified; }
    }

    public Core.FrameContext Context {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Context; }
    }

    public LayerInfo Layers {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Layers; }
    }

    public Map Map {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Map; }
    }

    public FP DeltaTime {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.DeltaTime; }
    }

    /// <summary>
    /// Indexes the frame's per-thread physics APIs by _thread, so each worker uses its own entry;
    /// an index outside that array's range fails here. Physics3D below works the same way.
    /// </summary>
    public Quantum.Physics2D.PhysicsEngine2D.Api.ThreadSafeApi Physics2D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Physics2D.ThreadSafe[_thread]; }
    }

    public Quantum.Physics3D.PhysicsEngine3D.Api.ThreadSafeApi Physics3D {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _frame.Physics3D.ThreadSafe[_thread]; }
    }

    /// <summary>
    /// Converts a heap Ptr to a raw address through the frame's heap; the overload below converts a
    /// raw address back to a Ptr.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* Void(Ptr ptr) {
      return _frame.Heap.Void(ptr);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Ptr Void(void* ptr) {
      return _frame.Heap.Void(ptr);
    }

    /// <summary>
    /// Internal pass-through to the frame's physics engine state pointers, for engine code that
    /// needs them from a thread-safe view.
    /// </summary>
    internal unsafe PhysicsEngineState* _physicsStateInternal2D => _frame._physicsStateInternal2D;

    internal unsafe PhysicsEngineState* _physicsStateInternal3D => _frame._physicsStateInternal3D;

    /// <summary>
    /// Internal, so outside code gets an instance only through the explicit cast below or from
    /// engine code that calls this constructor.
    /// </summary>
    internal FrameThreadSafe(Quantum.Core.FrameBase frame, Int32 thread) {
      _frame  = frame;
      _thread = thread;
    }


    /// <summary>
    /// Gives back the frame itself, so a thread-safe view can be passed wherever a FrameBase is
    /// expected.
    /// </summary>
    public static implicit operator Quantum.Core.FrameBase(FrameThreadSafe f) { return f._frame; }
    /// <summary>
    /// Explicit because the result always uses thread 0, which is only correct for the main thread.
    /// </summary>
    public static explicit operator FrameThreadSafe(Quantum.Core.FrameBase f) { return new FrameThreadSafe(f, 0); }

    /// <summary>
    /// Returns a copy of the component; use GetPointer to change it in the frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T Get<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.Get<T>(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGet<T>(EntityRef entityRef, out T value) where T : unmanaged, IComponent {
      return _frame.TryGet(entityRef, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean Has<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.Has<T>(entityRef);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean Has(EntityRef entityRef, Int32 componentIndex) {
      return _frame.Has(entityRef, componentIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean Exists(EntityRef entityRef) {
      return _frame.Exists(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean IsCulled(EntityRef entityRef) {
      return _frame.IsCulled(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean IsCullable(EntityRef entityRef) {
      return _frame.IsCullable(entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean LoadAsset(AssetGuid guid) {
      return _frame.LoadAsset(guid);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean DisposeAsset(AssetGuid guid) {
      return _frame.DisposeAsset(guid);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DisposeAsset(string path, DatabaseType dbType = DatabaseType.AssetDB) {
      _frame.DisposeAsset(path, dbType);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject {
      return _frame.FindAssetInternal<T>(guid);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef assetRef) where T : AssetObject {
      return _frame.FindAssetInternal<T>(assetRef.Id);
    }

    /// <summary>
    /// Marked obsolete; returns the result of AssetObjectUtils.IsNotNull on the looked-up asset,
    /// and asset receives the lookup result either way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [System.Obsolete("Use TryFindAsset<T>(AssetRef, out T) instead.")]
    public Boolean FindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      asset = _frame.FindAssetInternal<T>(assetRef.Id);
      return AssetObjectUtils.IsNotNull(asset);
    }

    /// <summary>
    /// The typed AssetRef&lt;T&gt; overload forwards only assetRef.Id, the same lookup as the
    /// untyped AssetRef overload.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(AssetRef<T> assetRef) where T : AssetObject {
      return _frame.FindAssetInternal<T>(assetRef.Id);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryFindAsset<T>(AssetGuid guid, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(guid, out asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryFindAsset<T>(AssetRef assetRef, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(assetRef.Id, out asset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryFindAsset<T>(AssetRef<T> assetRef, out T asset) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(assetRef.Id, out asset);
    }

    /// <summary>
    /// Lookup by path defaults to the asset database; dbType picks another DatabaseType.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T FindAsset<T>(string path, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return _frame.FindAssetInternal<T>(path, dbType);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryFindAsset<T>(string path, out T asset, DatabaseType dbType = DatabaseType.AssetDB) where T : AssetObject {
      return _frame.TryFindAssetInternal<T>(path, dbType, out asset);
    }

    /// <summary>
    /// The pointer points into the frame's component storage, so writes through it change the
    /// frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean TryGetPointer<T>(EntityRef entityRef, out T* value) where T : unmanaged, IComponent {
      return _frame.TryGetPointer(entityRef, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean TryGetPointer(EntityRef entityRef, Int32 componentIndex, out void* value) {
      return _frame.TryGetPointer(entityRef, componentIndex, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe T* GetPointer<T>(EntityRef entityRef) where T : unmanaged, IComponent {
      return _frame.GetPointer<T>(entityRef);
    }

    /// <summary>
    /// Untyped form for callers that know only the component index; the caller casts the void* to
    /// the right component type.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* GetPointer(EntityRef entityRef, Int32 componentIndex) {
      return _frame.GetPointer(entityRef, componentIndex);
    }

    /// <summary>
    /// The iterators come straight from the frame, with no per-thread state taken from this view.
    /// </summary>
    public ComponentIterator<T> GetComponentIterator<T>() where T : unmanaged, IComponent {
      return _frame.GetComponentIterator<T>();
    }

    public ComponentBlockIterator<T> GetComponentBlockIterator<T>() where T : unmanaged, IComponent {
      return _frame.GetComponentBlockIterator<T>();
    }

    /// <summary>
    /// start and offset go to the frame unchanged.
    /// </summary>
    public ComponentBlockIterator<T> GetComponentBlockIterator<T>(Int32 start, Int32 offset) where T : unmanaged, IComponent {
      return _frame.GetComponentBlockIterator<T>(start, offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentSet GetComponentSet(EntityRef entityRef) {
      return _frame.GetComponentSet(entityRef);
    }

    /// <summary>
    /// Casts the plain index to PlayerRef before asking the frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Photon.Deterministic.DeterministicInputFlags GetPlayerInputFlags(Int32 index) {
      return _frame.GetPlayerInputFlags((PlayerRef)index);
    }

    /// <summary>
    /// Turns a stored QListPtr into a usable QList through the frame; the dictionary and hash set
    /// resolvers below do the same for their types.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QList<T> ResolveList<T>(QListPtr<T> ptr) where T : unmanaged {
      return _frame.ResolveList(ptr);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr) where K : unmanaged, System.IEquatable<K> where V : unmanaged {
      return _frame.ResolveDictionary(ptr);
    }

    /// <summary>
    /// tag is never read, and the frame always gets default. It only separates this overload from
    /// the one above, because C# cannot overload on generic constraints alone.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QEnumDictionary<K, V> ResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, EnumEqualityComparer.Tag tag = default) where K : unmanaged, System.Enum where V : unmanaged {
      return _frame.ResolveDictionary(ptr, default(EnumEqualityComparer.Tag));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public QHashSet<T> ResolveHashSet<T>(QHashSetPtr<T> ptr) where T : unmanaged, System.IEquatable<T> {
      return _frame.ResolveHashSet(ptr);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryResolveList<T>(QListPtr<T> ptr, out QList<T> list) where T : unmanaged {
      return _frame.TryResolveList(ptr, out list);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QDictionary<K, V> dictionary) where K : unmanaged, System.IEquatable<K> where V : unmanaged {
      return _frame.TryResolveDictionary(ptr, out dictionary);
    }

    /// <summary>
    /// No tag is needed here, because the out parameter types QDictionary and QEnumDictionary
    /// already tell the overloads apart.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryResolveDictionary<K, V>(QDictionaryPtr<K, V> ptr, out QEnumDictionary<K, V> dictionary) where K : unmanaged, System.Enum where V : unmanaged {
      return _frame.TryResolveDictionary(ptr, out dictionary, default(EnumEqualityComparer.Tag));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryResolveHashSet<T>(QHashSetPtr<T> ptr, out QHashSet<T> hashSet) where T : unmanaged, System.IEquatable<T> {
      return _frame.TryResolveHashSet(ptr, out hashSet);
    }
    /// <summary>
    /// Singleton access goes straight to the frame; the Try forms below report whether the
    /// singleton was found instead of failing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T GetSingleton<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetSingleton<T>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetSingletonEntityRef<T>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public EntityRef GetSingletonEntityRef(Int32 componentIndex) {
      return _frame.GetSingletonEntityRef(componentIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetSingleton<T>(out T component) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetSingleton(out component);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetSingletonEntityRef<T>(out EntityRef entityRef) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetSingletonEntityRef<T>(out entityRef);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetSingletonEntityRef(Int32 componentIndex, out EntityRef entityRef) {
      return _frame.TryGetSingletonEntityRef(componentIndex, out entityRef);
    }

    /// <summary>
    /// Pointer access to the singleton component in the frame's storage; the index overload below
    /// returns an untyped pointer for callers that know only the component index.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton {
      return _frame.GetPointerSingleton<T>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void* GetPointerSingleton(Int32 componentIndex) {
      return _frame.GetPointerSingleton(componentIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean TryGetPointerSingleton<T>(out T* component) where T : unmanaged, IComponentSingleton {
      return _frame.TryGetPointerSingleton<T>(out component);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean TryGetPointerSingleton(Int32 componentIndex, out void* component) {
      return _frame.TryGetPointerSingleton(componentIndex, out component);
    }

    /// <summary>
    /// without and any default to empty ComponentSets and go to the frame unchanged; the overloads
    /// up to eight component types differ only in arity.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0> Filter<T0>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent {
      return _frame.Filter<T0>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1> Filter<T0, T1>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent {
      return _frame.Filter<T0, T1>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2> Filter<T0, T1, T2>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2, T3> Filter<T0, T1, T2, T3>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2, T3, T4> Filter<T0, T1, T2, T3, T4>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2, T3, T4, T5> Filter<T0, T1, T2, T3, T4, T5>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6> Filter<T0, T1, T2, T3, T4, T5, T6>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5, T6>(without, any);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilter<T0, T1, T2, T3, T4, T5, T6, T7> Filter<T0, T1, T2, T3, T4, T5, T6, T7>(ComponentSet without = default, ComponentSet any = default) where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent where T7 : unmanaged, IComponent {
      return _frame.Filter<T0, T1, T2, T3, T4, T5, T6, T7>(without, any);
    }

    /// <summary>
    /// offset and count stay null unless given and are passed as they are; the call goes through
    /// the frame's Unsafe API.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentFilterStruct<T> FilterStruct<T>(ComponentSet without = default, ComponentSet any = default, Int32? offset = null, Int32? count = null) where T : unmanaged {
      return _frame.Unsafe.FilterStruct<T>(without, any, offset, count);
    }

    /// <summary>
    /// Also goes through the frame's Unsafe API.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ComponentGetter<T> ComponentGetter<T>() where T : unmanaged {
      return _frame.Unsafe.ComponentGetter<T>();
    }
    /// <summary>
    /// Returns a copy of this struct, so code written as frame.Unsafe.X also compiles against this
    /// view and reaches the members above.
    /// </summary>
    [System.Obsolete("This is for convenience only, when Frame/FrameBase with FrameThreadSafe. Please use the FrameThreadSafe directly.")]
    public FrameThreadSafe Unsafe {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => this;
    }
  }
}
