namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Linq;
  using Photon.Deterministic;
  
  /// <summary>
  /// Utility class to iterate types on <see cref="System.AppDomain"/> by or filtered by the <see cref="QuantumUserAssembly"/> class defined in the project.
  /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
  /// </summary>
  [LastSupportedVersion("3.0")]
  [Obsolete]
  public static class TypeUtils {
    #region Assembly-filtered query

    /// <summary>
    /// Gets all types that derive from the type parameter and are located in one of the specified assemblies.
    /// NOTE: Deprecated. Replace with IEnumerable&lt;Type&gt;.GetSubClasses()
    /// </summary>
    public static IEnumerable<Type> GetSubClasses(this Type type, params string[] assemblies) {
      // Only assemblies already loaded in the current domain are searched, matched by exact simple
      // name. The result is lazy, so nothing is scanned until it is enumerated.
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        if (assemblies.Contains(asm.GetName().Name)) {
          foreach (var t in GetLoadableTypes(asm)) {
            // IsAssignableFrom also accepts the type itself and, for an interface, every
            // implementer. The query type is therefore part of the result when it lives in a
            // listed assembly.
            if (type.IsAssignableFrom(t)) {
              yield return t;
            }
          }
        }
      }
    }
    #endregion
    #region .Net 4.5 Extensions

    /// <summary>
    /// Gets all types that derive from the type parameter and are located in one of the specified assemblies.
    /// NOTE: Deprecated. Replace with IEnumerable&lt;Type&gt;.GetSubClasses()
    /// </summary>
    public static IEnumerable<Type> GetSubClasses(this Type type, params Assembly[] assemblies) {
      foreach (var asm in assemblies) {
        foreach (var t in type.GetSubClasses(asm)) {
          yield return t;
        }
      }
    }

    /// <summary>
    /// Gets all types that derive from the type parameter and are located in an <see cref="System.Reflection.Assembly"/>.
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    public static IEnumerable<Type> GetSubClasses(this Type type, Assembly asm) {
      foreach (Type t in  GetLoadableTypes(asm)) {
        if(type.IsAssignableFrom(t)) {
          yield return t;
        }
      }
    }

    /// <summary>
    /// Gets all types that implement an interface type and are located in an <see cref="System.Reflection.Assembly"/>.
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    public static IEnumerable<Type> GetTypesImplementingInterface(this Type type, Assembly asm) {
      foreach (Type t in  GetLoadableTypes(asm)) {
        // The interface is looked up by full name and then compared by identity, so a same-named
        // interface from another assembly does not count.
        if(t.GetInterface(type.FullName) == type) {
          yield return t;
        }
      }
    }

    /// <summary>
    /// Gets all types that have the attribute type parameter and are located on assemblies passed in the convenient string param.
    /// NOTE: Deprecated. Replace with IEnumerable&lt;Tuple&lt;Type, Attribute&gt;&gt;.GetTypesWithAttribute()
    /// </summary>
    public static IEnumerable<QTuple<Type, T>> GetTypesWithAttribute<T>(params string[] assemblies) where T : Attribute {
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        if (assemblies.Contains(asm.GetName().Name)) {
          foreach (Type t in  GetLoadableTypes(asm)) {
            // Inherited attributes are ignored, and when several are applied only the first one
            // returned is paired with the type.
            var attrs = t.GetCustomAttributes(typeof(T), false);
            if (attrs.Length > 0) {
              yield return new QTuple<Type, T>(t, attrs[0] as T);
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets all types that have the attribute type parameter and are located in an <see cref="System.Reflection.Assembly"/>.
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    public static IEnumerable<QTuple<Type, T>> GetTypesWithAttribute<T>(Assembly asm) where T : Attribute {
        foreach (Type t in  GetLoadableTypes(asm)) {
        var attrs = t.GetCustomAttributes(typeof(T), false);
        if (attrs.Length > 0) {
          yield return new QTuple<Type, T>(t, attrs[0] as T);
        }
      }
    }

    /// <summary>
    /// Returns an attribute of type T, or default(T) if the type has no attribute of such type.
    /// </summary>
    public static T GetAttribute<T>(this Type t) where T : System.Attribute {
      var attrs = t.GetCustomAttributes(typeof(T), false);
      // Returns null when the attribute is absent, since T is a reference type.
      return attrs.Length > 0 ? attrs[0] as T : default(T);
    }

    /// <summary>
    /// Finds a type by its name in all project's assemblies.
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    public static Type FindType(string typeName) {
      // Matches the short Name case-sensitively, so when names repeat across namespaces the first
      // hit in GetAssemblies order wins. Returns null when nothing matches.
      var asmList = AppDomain.CurrentDomain.GetAssemblies();
      foreach (var asm in asmList) {
        var types = asm.GetLoadableTypes();
        foreach (Type t in (types)) {
            if (t != null && t.Name.Equals(typeName)) {
                return t;
            }
        }
      }

      return null;
    }

    /// <summary>
    /// Gets all loadable types defined in an <see cref="System.Reflection.Assembly"/>.
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly) {
        if (assembly == null) throw new ArgumentNullException("assembly");
        try {
            return assembly.GetTypes();
        } catch (ReflectionTypeLoadException e) {
            // Types that failed to load appear as null entries in the exception; dropping them
            // keeps the rest usable.
            return e.Types.Where(t => t != null);
        }
    }

    /// <summary>
    /// NOTE: This is not a stable API, it will be deprecated in Quantum 3
    /// </summary>
    [Obsolete("This is broken")]
    static bool ImplementsInterface(this Type type, Type interfaceType) {
      foreach (var @interface in type.GetInterfaces()) {
        if (@interface.IsGenericType && @interface.GetGenericTypeDefinition() == interfaceType) {
          return true;
        }
      }
      
      return false;
    }

    #endregion
  }
}
