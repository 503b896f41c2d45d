using System;

namespace Quantum.Example {
  public static class Program {
    public static void Main() {
      Console.WriteLine("Quantum.Engine example");
    }
  }
}
