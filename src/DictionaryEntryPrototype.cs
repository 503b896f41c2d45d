namespace Quantum {
  using System;
  
  /// <summary>
  /// Represents a wrapper prototype on Quantum Dictionary.
  /// This was made because the Dictionary Prototype does not support structs and other abstract classes.
  /// </summary>
  [Obsolete("Use Quantum.Prototypes.DictionaryEntry instead", true)]
  public abstract class DictionaryEntryPrototype : IPrototype  {
    /// <summary>
    /// Obsolete with error set to true, so any use in code fails to compile. Only derived types can
    /// exist.
    /// </summary>
    protected DictionaryEntryPrototype() { }
  }
}
