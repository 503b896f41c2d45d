/*
 * Helpers for joining paths and for cutting a path down to the part after a named folder, with
 * MakeSane first turning separators into forward slashes.
 */
using System;
using System.IO;
namespace Quantum {
  public static class PathUtils {
    [Obsolete("Use System.IO.Path")]
    public static string Combine(char separator, params string[] paths) {
      if (paths == null || paths.Length == 0) {
        return "";
      }
      return String.Join(separator.ToString(), paths);
    }

    /// <summary>
    /// Folds System.IO.Path.Combine left to right, so a rooted later segment discards what came
    /// before it.
    /// </summary>
    public static string Combine(params string[] paths) {
      if (paths == null || paths.Length == 0) {
        return "";
      }
      var result = paths[0];
      for (int i = 1; i < paths.Length; ++i) {
        result = System.IO.Path.Combine(result, paths[i]);
      }
      return result;
    }

    /// <summary>
    /// Slow relative path extraction.
    /// </summary>
    public static bool MakeRelativeToFolder(string path, string folder, out string result) {
      result = String.Empty;
      // Only the path is normalized; folder is matched as given, so it should use '/' and have no
      // slashes at its ends. For C:\proj\Assets\Art\a.png and Assets, the path becomes
      // C:/proj/Assets/Art/a.png, Assets/ is found at 8, and the result is Art/a.png.
      var p = MakeSane(path);
      // A path that is the folder itself, or ends with it, succeeds with an empty result.
      if (p.Equals(folder, StringComparison.Ordinal) || p.EndsWith("/" + folder, StringComparison.Ordinal)) {
        return true;
      }
      var start = p.IndexOf(folder + "/", StringComparison.Ordinal);
      var offset = folder.Length + 1;
      if (start < 0 || p.Length < offset) {
        return false;
      }
      result = p.Substring(start + offset, p.Length - start - offset);
      return true;
    }

    /// <summary>
    /// Doesn't do any checkes - assumes the path is relative.
    /// </summary>
    public static bool MakeRelativeToFolderFast(string path, string folderWithSlashes, out string result) {
      var start = path.IndexOf(folderWithSlashes, StringComparison.Ordinal);
      if (start < 0) {
        result = String.Empty;
        return false;
      } else if (folderWithSlashes[0] != '/' && start > 0) {
        result = String.Empty;
        return false;
      }
      result = path.Substring(start + folderWithSlashes.Length);
      return true;
    }

    /// <summary>
    /// fake alternative to Path.ChangeExtension
    /// </summary>
    public static string GetPathWithoutExtension(string path) {
      if (path is null)
        return null;

      int lastDotPosition = path.LastIndexOf('.');
      if (lastDotPosition == -1) return path;

      return path.Substring(0, lastDotPosition);
    }

    public static bool IsRelativeToFolder(string path, string folder) {
      string unused;
      return MakeRelativeToFolder(path, folder, out unused);
    }

    /// <summary>
    /// For example \a\b\ gives a/b; the leading slash of an absolute path is removed as well.
    /// </summary>
    public static string MakeSane(string path) => path
      .Replace(@"\", "/")
      .Replace(@"//", "/")
      .TrimEnd(new []{'\\', '/'})
      .TrimStart(new []{'\\', '/'});
  }
}
