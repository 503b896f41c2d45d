namespace Quantum {
  using System.Collections.Generic;

  //! Stores the physics layers of the simulation and offers functions to map the String layer identifiers to indices and masks.
  public sealed class LayerInfo {
    Dictionary<string, int> _nameToIndex = new Dictionary<string, int>();
    Dictionary<int, string> _indexToName = new Dictionary<int, string>();

    int[] _defaultMatrix;

    //! Gets the default layer matrix for the simulation.
    public int[] DefaultLayerMatrix {
      get { return _defaultMatrix; }
    }

    //! Initializes a new instance of the <see cref="LayerInfo"/> class.
    //!<param name="layers">an array of strings that represents the layers of the simulation.</param>
    //!<param name="defaulMatrix">default matrix to define the interaction between layers.</param>
    public LayerInfo(string[] layers, int[] defaultMatrix) {
      // The fields are already set by their initializers, so this only clears new dictionaries.
      if (_nameToIndex == null) {
        _nameToIndex = new Dictionary<string, int>();
      }
      else {
        _nameToIndex.Clear();
      }

      if (_indexToName == null) {
        _indexToName = new Dictionary<int, string>();
      }
      else {
        _indexToName.Clear();
      }

      _defaultMatrix = defaultMatrix;
      if (_defaultMatrix == null || _defaultMatrix.Length == 0) {
        // An invalid matrix or layer list is only logged; construction goes on.
        Log.Error("Layer matrix is invalid or empty, make sure your SimulationConfig has valid physics layers");
      }
      if (layers == null || layers.Length == 0) {
        Log.Error("Layer list is invalid or empty, make sure your SimulationConfig has valid physics layers");
      }

      // A null layers array throws here, after the error has been logged.
      for (int i = 0; i < layers.Length; ++i) {
        // Empty names are skipped, so the index keeps the array slot and gaps stay unnamed. A
        // duplicate name makes Add throw.
        if (!string.IsNullOrEmpty(layers[i])) {
          _nameToIndex.Add(layers[i], i);
          _indexToName.Add(i, layers[i]);
        }
      }
    }

    //! Verifies if there is a layer with certain name.
    //!<param name="name">name of the layer.</param>
    //!<returns><c>true</c>true if there is a layer with the given name; otherwise, <c>false</c>.</returns>
    public bool LayerExists(string name) {
      return _nameToIndex.ContainsKey(name);
    }

    //! Gets the index of a layer with the given name.
    //!<param name="name">name of the layer.</param>
    public int GetLayerIndex(string name) {
      if (_nameToIndex.TryGetValue(name, out var index))
        return index;

      // -1 means the name is unknown; the mask methods skip it.
      return -1;
    }

    //! Gets the mask of the layer with the given name.
    //!<param name="layer">name of the layer.</param>
    //!<returns>the layer bit mask.</returns>
    public int GetLayerMask(string layer) {
      int mask = 0;
      var index = GetLayerIndex(layer);
      if (index != -1) {
        // The index is used as a bit position; an index of 32 or more wraps around, because C#
        // masks the shift count to 5 bits.
        mask |= 1 << index;
      }
      return mask;
    }

    //! Gets the layer mask of the layers with the given names.
    //!<param name="layer0">name of the first layer.</param>
    //!<param name="layer1">name of the second layer.</param>
    //!<returns>the layer bit mask made from the given layers.</returns>
    public int GetLayerMask(string layer0, string layer1) {
      int mask = 0;
      var index0 = GetLayerIndex(layer0);
      var index1 = GetLayerIndex(layer1);
      if (index0 != -1) {
        mask |= 1 << index0;
      }
      if (index1 != -1) {
        mask |= 1 << index1;
      }
      return mask;
    }

    //! Gets the layer mask of the layers with the given names.
    //!<param name="layer0">name of the first layer.</param>
    //!<param name="layer1">name of the second layer.</param>
    //!<param name="layer2">name of the third layer.</param>
    //!<returns>the layer bit mask made from the given layers.</returns>
    public int GetLayerMask(string layer0, string layer1, string layer2) {
      int mask = 0;
      var index0 = GetLayerIndex(layer0);
      var index1 = GetLayerIndex(layer1);
      var index2 = GetLayerIndex(layer2);
      if (index0 != -1) {
        mask |= 1 << index0;
      }
      if (index1 != -1) {
        mask |= 1 << index1;
      }
      if (index2 != -1) {
        mask |= 1 << index2;
      }
      return mask;
    }

    //! Gets the layer mask of the layers with the given names.
    //!<param name="layer">names of the layers.</param>
    //!<returns>the layer bit mask made from the given layers.</returns>
    public int GetLayerMask(params string[] layers) {
      int mask = 0;
      // Unknown names add no bit, so if none of the names are known the mask is 0.
      foreach (var layer in layers) {
        var index = GetLayerIndex(layer);
        if (index != -1) {
          mask |= 1 << index;
        }
      }
      return mask;
    }

    //! Gets the layer name of a layer for the givel index.
    //!<param name="index">index of the layer.</param>
    //!<returns>the name of the layer.</returns>
    public string GetLayerName(int index) {
      if (_indexToName.TryGetValue(index, out var name))
        return name;

      // An unknown index gives an empty string, never null.
      return "";
    }
  }
}
