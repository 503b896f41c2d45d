/*
 * Base for Unity property attributes whose order field defaults to DefaultOrder (-10000) unless a
 * subclass passes its own value.
 */
using System;

namespace Quantum {
  using UnityEngine;

  public abstract class DecoratingPropertyAttribute : PropertyAttribute {
    public const Int32 DefaultOrder   = -10000;

    protected DecoratingPropertyAttribute() {
      order = DefaultOrder;
    }

    protected DecoratingPropertyAttribute(Int32 order) {
      this.order = order;
    }
  }
}
