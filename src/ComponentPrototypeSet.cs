namespace Quantum {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using static Quantum.ComponentTypeId;
  
  [Serializable]
  public struct ComponentPrototypeSet {
    /// <summary>
    /// An array of <see cref="ComponentPrototype"/> elements. (Required)
    /// </summary>
    [UnityEngine.SerializeReference]
    [SerializeReferenceTypePicker(typeof(ComponentPrototype), GroupTypesByNamespace = false)]
    public ComponentPrototype[] Components;

    /// <summary>
    /// Optimization for complex components that respond to events and don't need the overhead of
    /// polling components for interfaces. Should always be calculated externally via
    /// <see cref="Initialize"/> before sending to a frame.
    /// </summary>
    [NonSerialized]
    public bool HasAnyListeners;

    /// <summary>
    /// Checks whether Components is not null.
    /// </summary>
    public bool IsValid => Components != null;

    /// <summary>
    /// Creates a new <see cref="ComponentPrototypeSet"/> from an array of <see cref="ComponentPrototype"/>.
    /// </summary>
    public static ComponentPrototypeSet FromArray(ComponentPrototype[] components) {
      var set = new ComponentPrototypeSet {
        Components = components,
      };
      
      set.Initialize();
      return set;
    }

    /// <summary>
    /// Gets a <see cref="ComponentPrototype"/> by component type. 
    /// </summary>
    public ComponentPrototype GetComponentPrototype(System.Type type) {
      return GetComponentPrototype(GetComponentIndex(type));
    }

    /// <summary>
    /// Gets a <see cref="ComponentPrototype"/> by component type id.
    /// </summary>
    public ComponentPrototype GetComponentPrototype(int componentTypeId) {

      // A null array throws here, while a set with no matching type returns null below.
      if (Components == null) {
        throw new InvalidOperationException("ComponentPrototypeSet is not initialized");
      }

      // The binary search needs Components sorted by type id, so Initialize must run after any
      // change to the array.
      var index = InternalBinarySearch(Components, componentTypeId);
      return index >= 0 ? Components[index] : null;
    }

    // Copied from System.Array.BinarySearch implementation
    private static int InternalBinarySearch(ComponentPrototype[] array, int componentTypeId) {
      int lo = 0;
      int hi = array.Length - 1;

      while (lo <= hi) {
        int i = lo + ((hi - lo) >> 1);
        // A subtraction is enough for ordering because type ids are positive, so the difference
        // cannot overflow.
        int c = array[i].ComponentTypeId - componentTypeId;

        if (c == 0) {
          return i;
        }
        else if (c < 0) {
          lo = i + 1;
        } else {
          hi = i - 1;
        }
      }

      // A miss returns the complement of the insertion point, which is always negative, so the
      // caller treats any negative value as not found.
      return ~lo;
    }

    /// <summary>
    /// Sorts <see cref="Components"/> by prototype type id and sets the <see cref="HasAnyListeners"/> flag.
    /// Call before committing to a frame. 
    /// </summary>
    /// <returns>Whether there was a reordering during sorting.</returns>
    public bool Initialize() {
      // Reset first, so a set that no longer holds a listener clears the flag.
      HasAnyListeners = false;
      
      // A null Components array throws here, unlike IsValid, which only reports it.
      for (int index = 0; index < Components.Length; index++) {
        var component = Components[index];
        if (component is IEntityPrototypeMaterializedListener) {
          HasAnyListeners = true;
          break;
        }
      }
      
      
      var comparer = ComponentPrototypeComparer.Instance;
      for (int i = 1; i < Components.Length; ++i) {
        // With greater-or-equal, an array that is already sorted is left alone, while a duplicate
        // or out-of-order pair triggers a full sort. For example, ids 3, 3 cause a sort that
        // cannot separate them.
        if (comparer.Compare(Components[i - 1], Components[i]) >= 0) {
          Array.Sort(Components, comparer);
          return true;
        }
      }

      return false;
    }

    public class ComponentPrototypeComparer : IComparer<ComponentPrototype> {
      public static readonly ComponentPrototypeComparer Instance = new ComponentPrototypeComparer();

      public int Compare(ComponentPrototype x, ComponentPrototype y) {
        // Subtraction stays in range because ComponentTypeId asserts that each id is positive.
        return x.ComponentTypeId - y.ComponentTypeId;
      }
    }
  }
}
