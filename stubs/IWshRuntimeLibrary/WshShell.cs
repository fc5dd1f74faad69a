// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary.WshShell): only the members this program calls.
// The shortcut is written as a freedesktop .desktop text at the path given.
using System.IO;

namespace IWshRuntimeLibrary {

  /// <summary>
  /// Creates shortcut objects.
  /// </summary>
  public class WshShell {

    /// <summary>
    /// Returns a shortcut for the file at <paramref name="path"/>; nothing is written until Save is called.
    /// </summary>
    public object CreateShortcut(string path) {
      return new Shortcut { FullName = Path.GetFullPath(path) };
    }

    /// <summary>
    /// A shortcut that writes its target and description to its file on Save.
    /// </summary>
    private class Shortcut : IWshShortcut {

      /// <inheritdoc/>
      public string FullName { get; set; }

      /// <inheritdoc/>
      public string Description { get; set; }

      /// <inheritdoc/>
      public string TargetPath { get; set; }

      /// <inheritdoc/>
      public void Save() {
        File.WriteAllText(FullName, "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(FullName)
          + "\nComment=" + Description + "\nExec=" + TargetPath + "\n");
      }
    }
  }
}
