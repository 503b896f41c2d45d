using System;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Each constructor sets one of EnumType or EnumTypeMemberName, so the other stays null. A drawer
  /// must handle either being set.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class DisplayAsEnumAttribute : DrawerPropertyAttribute {
    /// <summary>
    /// Use if enum to display is not nested within the class using this attribute, and the enum type
    /// must be provided directly.
    /// </summary>
    /// <param name="enumType">Type of enum to display.</param>
    public DisplayAsEnumAttribute(Type enumType) {
      // The type is stored as passed. Nothing here checks that it is an enum.
      EnumType = enumType;
    }

    /// <summary>
    /// Use if enum to display is nested within class using this attribute. For example, if this instance
    /// of <see cref="DisplayAsEnumAttribute"/> is used to draw an <see cref="Int32"/> variable named "Number" which
    /// is nested within a <c>struct</c> named "SomeData", which then has a nested <c>enum</c> named "NumberType",
    /// the <paramref name="enumTypeMemberName"/> parameter could be used as either "this.NumberType" or simply "NumberType".
    /// </summary>
    /// <param name="enumTypeMemberName">Member that references or contains enum type to be used to display value.</param>
    public DisplayAsEnumAttribute(String enumTypeMemberName) {
      // The member path is kept as a string and resolved only when drawing, so a misspelt name is
      // not caught here.
      EnumTypeMemberName = enumTypeMemberName;
    }

    /// <summary>
    /// Enum type to display value as.
    /// </summary>
    public Type EnumType { get; }

    /// <summary>
    /// "Relative" path to an enum member, which provides the active enum type to use when drawing a value.
    /// </summary>
    public String EnumTypeMemberName { get; }
  }
}
