/*
 * Declares an abstract serializable IPrototype base that only subclasses can construct.
 */
namespace Quantum {
  using System;
  
  [Serializable]
  public abstract class StructPrototype : IPrototype {
    protected StructPrototype() {}
  }
}
