using System;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Put this on a <code>String</code> field to be able to pick a scene/level as the value of the field.
  /// Gets rid of the problem of misspelling the scene/level path.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class ScenePathAttribute : DrawerPropertyAttribute {
  }
}
