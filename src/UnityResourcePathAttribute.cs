/*
 * Field attribute storing a resource Type, fixed at construction, for a custom drawer to read.
 */
using System;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class UnityResourcePathAttribute : DrawerPropertyAttribute {
    public UnityResourcePathAttribute(Type resourceType) {
      ResourceType = resourceType;
    }

    public Type ResourceType { get; }
  }
}
