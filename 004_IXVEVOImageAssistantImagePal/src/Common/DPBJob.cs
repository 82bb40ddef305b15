using System;
using System.IO;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Helpers of the driver pack jobs
  /// </summary>
  public static class DPBJob
  {
    /// <summary>
    /// Deletes a folder and its content; read-only files are made writable first. Errors are logged, not thrown.
    /// </summary>
    /// <returns>true if the folder no longer exists</returns>
    public static bool TryDeleteDirectory(string path)
    {
      if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
      {
        return true;
      }

      try
      {
        foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
        {
          File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(path, true);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Default.WriteLine("Unable to delete folder {0}: {1}", path, ex.Message);
        return false;
      }
    }
  }
}
