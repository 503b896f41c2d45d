/*
 * Obsolete attribute marked non-functional; GenerateAsMainScript defaults to true and the other
 * two flags default to false.
 */
using System;
using UnityEngine;

namespace Quantum {
  [LastSupportedVersion("3.0")]
  [Obsolete("Non-functional, use [CodeGen] attribute")]
  public class EntityComponentConfigAttribute : Attribute {
    public Boolean GenerateAsMainScript     { get; set; } = true;
    public Boolean GenerateLinkingScripts   { get; set; }
    public Boolean GenerateAsAbstractScript { get; set; }
  }
}
