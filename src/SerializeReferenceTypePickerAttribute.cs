/*
 * Field decorator at the default decorating order listing candidate types; called with no
 * arguments, Types is an empty array.
 */
using System;
using UnityEngine;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field)]
  public class SerializeReferenceTypePickerAttribute : DecoratingPropertyAttribute {
    public Boolean GroupTypesByNamespace = true;
    public Boolean ShowFullName          = false;
    public SerializeReferenceTypePickerAttribute(params Type[] types) {
      Types = types;
    }

    public Type[] Types { get; private set; }
  }
}
