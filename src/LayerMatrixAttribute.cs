/*
 * Settings-free marker with default attribute usage, acting only through a custom drawer.
 */
namespace Quantum {
  public class LayerMatrixAttribute : DrawerPropertyAttribute {
  }
}
