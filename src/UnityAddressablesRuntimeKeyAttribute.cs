/*
 * Plain PropertyAttribute marker with no settings and default attribute usage.
 */
using UnityEngine;

namespace Quantum {
  public class UnityAddressablesRuntimeKeyAttribute : PropertyAttribute { }
}
