namespace Quantum {
  using System;
  using System.Reflection;
  using Quantum.Core;
  
  using static Quantum.ComponentTypeId;
  
  [Serializable]
  public abstract class ComponentPrototype : IPrototype {
    /// <summary>
    /// The id is not serialized; it is looked up lazily on first access, and zero means not yet
    /// looked up.
    /// </summary>
    [NonSerialized]
    int _componentTypeId;

    /// <summary>
    /// Initialize a prototype based on its type. The type must be
    /// in the list of ComponentTypes per ComponentTypeId.
    /// </summary>
    protected ComponentPrototype() {
    }

    /// <summary>
    /// Build a component and add it to an entity from its prototype.
    /// </summary>
    public abstract bool AddToEntity(FrameBase f, EntityRef entity,
      in PrototypeMaterializationContext context);

    /// <summary>
    /// Component type id must be positive and all related component types
    /// must be in the list of ComponentTypes per ComponentTypeId.
    /// </summary>
    public int ComponentTypeId {
      get {
        // Zero is the cache-empty marker. A lookup that returns zero is retried on each access and
        // then fails the assertion below.
        if (_componentTypeId == 0) {
          _componentTypeId = GetComponentIndex(ComponentType);
        }
        Assert.Always(_componentTypeId > 0,
          "Component type must be greater than 0");
        return _componentTypeId;
      }
    }

    public bool AddToEntity(FrameBase f, EntityRef entity) {
      // Materializes with no asset context, only the entity and this prototype's type id.
      return AddToEntity(f, entity, new PrototypeMaterializationContext(entity, default, default, ComponentTypeId));
    }
    
    /// <summary>
    /// Returns the component type this prototype represents.
    /// </summary>
    public abstract System.Type ComponentType { get; }

    /// <summary>
    /// Returns the component type this prototype represents in its generic form.
    /// </summary>
    /// <param name="prototypeType">Component Prototype type.</param>
    /// <returns>Component Type</returns>
    public static System.Type PrototypeTypeToComponentType(System.Type prototypeType) {
      if (prototypeType == null) {
       throw new ArgumentNullException(nameof(prototypeType));  
      }

      // Only types derived from ComponentPrototype are accepted, and the component type comes from
      // their PrototypeAttribute, not from the generic argument.
      if (prototypeType.IsSubclassOf(typeof(ComponentPrototype)) == false) {
        throw new ArgumentException(
          $"Type {prototypeType} is not a subclass of {typeof(ComponentPrototype)}", 
          nameof(prototypeType));
      }
      

      var attribute = prototypeType.GetCustomAttribute<Prototypes.PrototypeAttribute>();
      if (attribute == null) {
        throw new ArgumentException(
          $"Type {prototypeType} is does not have an attribute of type {typeof(Prototypes.PrototypeAttribute)}", 
          nameof(prototypeType));
      }
     

      return attribute.Type;
    }
  }

  /// <summary>
  /// Strongly typed <see cref="ComponentPrototype"/>,
  /// may convenient if extensions are added to components.
  /// </summary>
  public abstract class ComponentPrototype<T> : ComponentPrototype
    where T : IComponent {
    public override System.Type ComponentType => typeof(T);
    
    protected ComponentPrototype() {
    }
  }

}
