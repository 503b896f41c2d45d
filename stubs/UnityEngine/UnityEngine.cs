// Stand-in for the absent host engine (UnityEngine): the few types and members the library uses,
// so its code runs outside the engine. No engine behaviour is reproduced.
using System;

namespace UnityEngine {
  /// <summary>Base of serializable assets; outside the engine a plain object.</summary>
  public class ScriptableObject {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
  }

  /// <summary>A scene object; only referenced as a field type.</summary>
  public class GameObject {
  }

  /// <summary>Only imported under an alias.</summary>
  public static class Debug {
  }

  /// <summary>Implemented by the library; outside the engine nothing calls the callbacks.</summary>
  public interface ISerializationCallbackReceiver {
  }

  public abstract class PropertyAttribute : Attribute {
    public int order;
  }

  public class HeaderAttribute : PropertyAttribute {
    public HeaderAttribute(string header) { }
  }

  public class TooltipAttribute : PropertyAttribute {
    public TooltipAttribute(string tooltip) { }
  }

  public class RangeAttribute : PropertyAttribute {
    public RangeAttribute(float min, float max) { }
  }

  public class SpaceAttribute : PropertyAttribute {
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class HideInInspector : Attribute {
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class SerializeField : Attribute {
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class SerializeReference : Attribute {
  }
}

namespace UnityEngine.Scripting {
  /// <summary>Imported by the library; nothing of it is used.</summary>
  public class PreserveAttribute : Attribute {
  }
}

namespace UnityEngine.Profiling {
  /// <summary>Imported by the library; nothing of it is used.</summary>
  public static class Profiler {
  }
}
