namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Web addresses the application shows; the knowledge base can override each of them by key
  /// (its DownloadPathURLMap), otherwise the default is used.
  /// </summary>
  public static class Urls
  {
    public const string UwpInstallNote = "UwpInstallNote";
    public const string UwpInstallNoteDefault = "https://support.vendor.example/document/uwp-install-note";

    /// <summary>
    /// Gets the address of the key from the knowledge base, or the default one
    /// </summary>
    public static string Get(string key, string defaultUrl)
    {
      string url;
      var map = KnowledgeBase.DownloadPathURLMap;
      if (!string.IsNullOrEmpty(key) && map != null && map.TryGetValue(key, out url) && !string.IsNullOrEmpty(url))
      {
        return url;
      }
      return defaultUrl;
    }
  }
}
