namespace Quantum {
  using System;
  using System.Diagnostics;

  /// <summary>
  /// Severity of a log message, from the most verbose to the most severe.
  /// </summary>
  public enum LogLevel {
    Trace,
    Debug,
    Info,
    Warn,
    Error
  }

  /// <summary>
  /// Marks a value that can be named as the source of a log message.
  /// </summary>
  public interface ILogSource {
  }

  /// <summary>
  /// The simulation log. Messages below <see cref="MinLevel"/> are dropped; the rest go to
  /// <see cref="Sink"/>, or to <see cref="Console.Error"/> as "[Level] message" lines when no sink is
  /// set. The physics and navigation variants prefix their messages with the subsystem name.
  /// </summary>
  public static class Log {
    /// <summary>
    /// Trace and Debug are off by default: the profiler and the task system trace every sample.
    /// </summary>
    public static LogLevel MinLevel = LogLevel.Info;

    /// <summary>
    /// Receives every message that passes <see cref="MinLevel"/>; null writes to Console.Error.
    /// </summary>
    public static Action<LogLevel, string> Sink;

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Error(object value) => Write(LogLevel.Error, value?.ToString());

    /// <summary>
    /// Logs the exception with its stack trace as an error.
    /// </summary>
    public static void Exception(Exception exception) => Write(LogLevel.Error, exception?.ToString());

    public static void ErrorPhysics2D(string message) => Write(LogLevel.Error, "[Physics2D] " + message);
    public static void ErrorPhysics3D(string message) => Write(LogLevel.Error, "[Physics3D] " + message);

    [Conditional("DEBUG")]
    public static void DebugWarnPhysics2D(string message) => Write(LogLevel.Warn, "[Physics2D] " + message);

    [Conditional("DEBUG")]
    public static void DebugWarnPhysics3D(string message) => Write(LogLevel.Warn, "[Physics3D] " + message);

    [Conditional("DEBUG")]
    public static void DebugErrorPhysics3D(string message) => Write(LogLevel.Error, "[Physics3D] " + message);

    public static void ErrorNavigation(string message) => Write(LogLevel.Error, "[Navigation] " + message);
    public static void WarnNavigation(string message) => Write(LogLevel.Warn, "[Navigation] " + message);

    static void Write(LogLevel level, string message) {
      if (level < MinLevel) {
        return;
      }

      message = message ?? "null";
      var sink = Sink;
      if (sink != null) {
        sink(level, message);
      } else {
        Console.Error.WriteLine("[" + level + "] " + message);
      }
    }
  }
}
