/*
 * Keeps the global registry of component types. Reset allocates the parallel Type, Size, Flags and
 * Callbacks arrays plus three lookups, sized count + 1 with index 0 reserved, and returns a
 * Builder. Builder.Add gives each type the next index from 1, writing it into the arrays, the
 * lookups and the generic ComponentTypeId<T> statics. Finish asserts that every slot was filled.
 * The GetComponentIndex overloads read the dictionaries, so they need Reset to have run first.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Profiling;

namespace Quantum {
  
  /// <summary>
  /// Contains information about the known set of component types.
  /// </summary>
  public static class ComponentTypeId {

    #pragma warning disable 1591
    /// <summary>
    /// Number of built-in components.
    /// </summary>
    public const int BuiltInComponentCount = 19;
    /// <summary>
    /// Keyed by Type, by the short Type.Name, and by ComponentTypeRef; all three map to the same
    /// index.
    /// </summary>
    private static Dictionary<Type, int> _reverseLookup;
    private static Dictionary<string, int> _reverseStringLookup;
    private static Dictionary<ComponentTypeRef, int> _hashLookup;
    public static Type[]            Type;
    public static int[]             Size;
    public static ComponentFlags[]  Flags;
    public static ComponentCallbacks[] Callbacks;
    #pragma warning restore 1591

    /// <summary>
    /// Throws InvalidOperationException for any type not added through the Builder.
    /// </summary>
    public static int GetComponentIndex(Type type) {
      int index;
      if (_reverseLookup.TryGetValue(type, out index)) {
        return index;
      }

      throw new InvalidOperationException("Type not registered: " + type.FullName);
    }

    /// <summary>
    /// Uses Type.Name without namespace; two registered types with the same short name make the
    /// second Dictionary.Add throw an ArgumentException.
    /// </summary>
    public static int GetComponentIndex(string shortTypeName) {
      int index;
      if (_reverseStringLookup.TryGetValue(shortTypeName, out index)) {
        return index;
      }

      throw new InvalidOperationException("Type not registered: " + shortTypeName);
    }

    public static int GetComponentIndex(ComponentTypeRef componentType) {
      int index;
      if (_hashLookup.TryGetValue(componentType, out index)) {
        return index;
      }

      throw new InvalidOperationException("Type not registered");
    }

    /// <summary>
    /// Length of the component type table, including the reserved index 0.
    /// </summary>
    public static int Count {
      // Includes the reserved index 0, so Reset(19) gives a Count of 20.
      get { return Type.Length; }
    }

    /// <summary>
    /// Index 0 is the placeholder entry, so callers must pass a real type index.
    /// </summary>
    public static int GetComponentSize(int index) {
      Assert.Check(index > 0);
      return Size[index];
    }

    public static Type GetComponentType(int index) {
      Assert.Check(index > 0);
      return Type[index];
    }

    public static ComponentTypeRef GetComponentTypeRef(int typeIndex) {
      return ComponentTypeRef.FromType(GetComponentType(typeIndex));
    }

    /// <summary>
    /// Replaces all arrays and lookups, discarding earlier registrations.
    /// </summary>
    public static unsafe Builder Reset(int componentCount) {
      Type          = new Type[componentCount + 1];
      Size          = new int[componentCount + 1];
      Flags         = new ComponentFlags[componentCount + 1];
      Callbacks     = new ComponentCallbacks[componentCount + 1];

      Type[0]       = null;
      // Size -1 and a throwing Serialize delegate mark index 0 as holding no real component.
      Size[0]       = -1;
      Flags[0]      = ComponentFlags.None;
      Callbacks[0]  = new ComponentCallbacks {
        Serialize = (_, __) => { throw new NotImplementedException(); }
      };

      _reverseLookup = new Dictionary<Type, int>();
      _reverseStringLookup = new Dictionary<string, int>();
      _hashLookup    = new Dictionary<ComponentTypeRef, int>();
      return new Builder();
    }

    /// <summary>
    /// The running count lives in the struct value, so each Add must be made on the returned
    /// builder or on the same variable; a new Builder starts again at 0 and would reuse index 1.
    /// </summary>
    public struct Builder {

      private int count;

      #pragma warning disable 1591
      /// <summary>
      /// Adds 19 built-in types, matching BuiltInComponentCount, in a fixed order: called first,
      /// Transform2D gets index 1 and MapEntityLink index 19. Reordering these calls changes the
      /// indices. The three transform types, the two character controllers, View and MapEntityLink
      /// register only a serialize delegate.
      /// </summary>
      public unsafe Builder AddBuiltInComponents() {
        Add<Transform2D>(new ComponentCallbacks((ComponentSerializeDelegate)Transform2D.Serialize));
        Add<Transform3D>(new ComponentCallbacks((ComponentSerializeDelegate)Transform3D.Serialize));
        Add<Transform2DVertical>(new ComponentCallbacks((ComponentSerializeDelegate)Transform2DVertical.Serialize));
        Add<PhysicsCollider2D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsCollider2D.Serialize, (ComponentChangedDelegate)PhysicsCollider2D.OnAdded, (ComponentChangedDelegate)PhysicsCollider2D.OnRemoved));
        Add<PhysicsBody2D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsBody2D.Serialize, (ComponentChangedDelegate)PhysicsBody2D.OnAdded, (ComponentChangedDelegate)PhysicsBody2D.OnRemoved));
        Add<PhysicsCollider3D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsCollider3D.Serialize, (ComponentChangedDelegate)PhysicsCollider3D.OnAdded, (ComponentChangedDelegate)PhysicsCollider3D.OnRemoved));
        Add<PhysicsBody3D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsBody3D.Serialize, (ComponentChangedDelegate)PhysicsBody3D.OnAdded, (ComponentChangedDelegate)PhysicsBody3D.OnRemoved));
        Add<PhysicsJoints2D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsJoints2D.Serialize, (ComponentChangedDelegate)PhysicsJoints2D.OnAdded, (ComponentChangedDelegate)PhysicsJoints2D.OnRemoved));
        Add<PhysicsJoints3D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsJoints3D.Serialize, (ComponentChangedDelegate)PhysicsJoints3D.OnAdded, (ComponentChangedDelegate)PhysicsJoints3D.OnRemoved));
        Add<PhysicsCallbacks2D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsCallbacks2D.Serialize, (ComponentChangedDelegate)PhysicsCallbacks2D.OnAdded, (ComponentChangedDelegate)PhysicsCallbacks2D.OnRemoved));
        Add<PhysicsCallbacks3D>(new ComponentCallbacks((ComponentSerializeDelegate)PhysicsCallbacks3D.Serialize, (ComponentChangedDelegate)PhysicsCallbacks3D.OnAdded, (ComponentChangedDelegate)PhysicsCallbacks3D.OnRemoved));
        Add<CharacterController2D>(new ComponentCallbacks((ComponentSerializeDelegate)CharacterController2D.Serialize));
        Add<CharacterController3D>(new ComponentCallbacks((ComponentSerializeDelegate)CharacterController3D.Serialize));
        Add<NavMeshPathfinder>(new ComponentCallbacks((ComponentSerializeDelegate)NavMeshPathfinder.Serialize, (ComponentChangedDelegate)NavMeshPathfinder.OnAdded, (ComponentChangedDelegate)NavMeshPathfinder.OnRemoved));
        Add<NavMeshSteeringAgent>(new ComponentCallbacks((ComponentSerializeDelegate)NavMeshSteeringAgent.Serialize, (ComponentChangedDelegate)NavMeshSteeringAgent.OnAdded, (ComponentChangedDelegate)NavMeshSteeringAgent.OnRemoved));
        Add<NavMeshAvoidanceAgent>(new ComponentCallbacks((ComponentSerializeDelegate)NavMeshAvoidanceAgent.Serialize, (ComponentChangedDelegate)NavMeshAvoidanceAgent.OnAdded, (ComponentChangedDelegate)NavMeshAvoidanceAgent.OnRemoved));
        Add<NavMeshAvoidanceObstacle>(new ComponentCallbacks((ComponentSerializeDelegate)NavMeshAvoidanceObstacle.Serialize, (ComponentChangedDelegate)NavMeshAvoidanceObstacle.OnAdded, (ComponentChangedDelegate)NavMeshAvoidanceObstacle.OnRemoved));
        Add<View>(new ComponentCallbacks((ComponentSerializeDelegate)View.Serialize));
        Add<MapEntityLink>(new ComponentCallbacks((ComponentSerializeDelegate)MapEntityLink.Serialize));
        return this;
      }
#pragma warning restore 1591

      /// <summary>
      /// Adds a new component to the registry.
      /// </summary>
      /// <typeparam name="T">The new component to add.</typeparam>
      /// <param name="callbacks">The callbacks which handle the component.</param>
      /// <param name="flags">Optional flags.</param>
      /// <exception cref="ArgumentException">Thrown when a component of this type is already registered.</exception>
      public unsafe Builder Add<T>(ComponentCallbacks callbacks, ComponentFlags flags = ComponentFlags.None)
          where T : unmanaged, IComponent {

        // Pre-increment makes the first registered type index 1, keeping 0 reserved.
        var index = ++count;
        
        // Fails once more types are added than Reset was told to expect.
        Assert.Check(index < Type.Length, "Reached max Components declared: {0}", Type.Length);
        // Per-type static cache that lets generic code read the index and size without a
        // dictionary lookup.
        ComponentTypeId<T>.Id        = index;
        ComponentTypeId<T>.Size      = sizeof(T);
        ComponentTypeId<T>.Flags     = flags;
        ComponentTypeId<T>.Callbacks = callbacks;

        // Registering the same type twice throws an ArgumentException here, from Dictionary.Add.
        _reverseLookup.Add(typeof(T), index);
        _reverseStringLookup.Add(typeof(T).Name, index);
        _hashLookup.Add(ComponentTypeRef.FromType(typeof(T)), index);
        Type[index] = typeof(T);
        Size[index] = sizeof(T);
        Flags[index] = flags;
        Callbacks[index] = callbacks;
        return this;
      }

      /// <summary>
      /// Adds a new component to the registry.
      /// </summary>
      /// <typeparam name="T">The new component to add.</typeparam>
      /// <param name="serialize">An nullable method which serializes the component.</param>
      /// <param name="onAdded">An nullable method which handles adding the component to an entity.</param>
      /// <param name="onRemoved">An nullable method which handles removing the component from an entity.</param>
      /// <param name="flags">Optional flags.</param>
      /// <exception cref="ArgumentException">Thrown when a component of this type is already registered.</exception>
      public Builder Add<T>(ComponentSerializeDelegate serialize, ComponentChangedDelegate onAdded, ComponentChangedDelegate onRemoved, ComponentFlags flags = ComponentFlags.None)
          where T : unmanaged, IComponent {
        // Wraps the three delegates into ComponentCallbacks and forwards to the main Add.
        Add<T>(new ComponentCallbacks(serialize, onAdded, onRemoved), flags);
        return this;
      }

      /// <summary>
      /// Asserts that every declared component has been added.
      /// </summary>
      public void Finish() {
        // Holds only when the number of types added equals the componentCount given to Reset;
        // fewer adds would leave null Type entries at the end.
        Assert.Check(count == Type.Length - 1);
      }
    }
  }
}
