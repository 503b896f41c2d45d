using System;
using UnityEngine;

namespace Quantum {
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class RangeExAttribute : DrawerPropertyAttribute {
    public Double Max           { get; }
    public Double Min           { get; }
    /// <summary>
    /// All three flags default to true, so clamping and the slider must be turned off explicitly by
    /// named arguments.
    /// </summary>
    public Boolean ClampMin   = true;
    public Boolean ClampMax   = true;
    public Boolean UseSlider  = true;

    /// <summary>
    /// Attribute used to make a float labeled and passes the min and max values to the float to be drawn by a slider in the inspector.
    /// </summary>
    /// <param name="min">With value it will change the property to that min value</param>
    /// <param name="max">With value it will change the property to that max value</param>
    public RangeExAttribute(Double min, Double max) {
      Max = max;
      Min = min;
    }
  }
}
