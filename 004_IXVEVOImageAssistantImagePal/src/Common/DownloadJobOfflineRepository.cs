using System;
using System.IO;
using System.Net;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadJobOfflineRepository: reads the files of the server layout from the /OfflineMode repository folder
  /// </summary>
  public class DownloadJobOfflineRepository : DownloadJob
  {
    #region Constants

    /// <summary>
    /// Defines the CDS_FILE_MARK: reference files ending so are CDS files
    /// </summary>
    private const string CDS_FILE_MARK = "_cds.";

    #endregion Constants

    #region Fields

    /// <summary>
    /// Defines the _FilePath: the file found by the last GetAndSetWebResponse
    /// </summary>
    private string _FilePath;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Gets the RepositoryPath
    /// </summary>
    public string RepositoryPath { get; private set; }

    /// <summary>
    /// Gets the ReferenceRelativePath
    /// </summary>
    public string ReferenceRelativePath { get; private set; }

    /// <summary>
    /// Gets the CDSRelativePath
    /// </summary>
    public string CDSRelativePath { get; private set; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadJobOfflineRepository"/> class.
    /// </summary>
    /// <param name="url">folder the relative names are read from; empty: the reference and CDS folders of the repository</param>
    /// <param name="repositoryPath">The repositoryPath<see cref="string"/></param>
    /// <param name="referenceRelativePath">The referenceRelativePath<see cref="string"/></param>
    /// <param name="cdsRelativePath">The cdsRelativePath<see cref="string"/></param>
    public DownloadJobOfflineRepository(string url, string repositoryPath, string referenceRelativePath, string cdsRelativePath)
      : base(url)
    {
      RepositoryPath = repositoryPath ?? string.Empty;
      ReferenceRelativePath = referenceRelativePath ?? string.Empty;
      CDSRelativePath = cdsRelativePath ?? string.Empty;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// The Clone
    /// </summary>
    /// <returns>The <see cref="DownloadJob"/></returns>
    public override DownloadJob Clone()
    {
      DownloadJobOfflineRepository job = new DownloadJobOfflineRepository(URL, RepositoryPath, ReferenceRelativePath, CDSRelativePath);
      job.Copy(this);
      return job;
    }

    /// <summary>
    /// find the file in the repository; a missing file fails as a server's 404 does
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <returns>The <see cref="object"/></returns>
    public override object GetAndSetWebResponse(string url)
    {
      _FilePath = null;

      string path = LocalPath(url);
      LogOfflineRepositoryFile = path;
      if (!File.Exists(path))
      {
        throw new WebException(string.Format("(404) Not Found: '{0}'", path), new FileNotFoundException(null, path), WebExceptionStatus.ProtocolError, null);
      }

      _FilePath = path;
      return new FileInfo(path);
    }

    /// <summary>
    /// map a server name to the repository file: a full url to its file name in the repository folder,
    /// a name under the job's folder to that folder, else a reference (or CDS) file to its repository subfolder
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <returns>The <see cref="string"/></returns>
    private string LocalPath(string url)
    {
      Uri uri;
      if (url.IndexOf("://", StringComparison.Ordinal) > 0 && Uri.TryCreate(url, UriKind.Absolute, out uri))
      {
        return Path.Combine(RepositoryPath, Path.GetFileName(uri.LocalPath));
      }

      string folder;
      string relative = url;
      if (!string.IsNullOrEmpty(URL))
      {
        folder = URL;
        if (relative.StartsWith(URL, StringComparison.OrdinalIgnoreCase))
        {
          relative = relative.Substring(URL.Length);
        }
      }
      else
      {
        folder = Path.Combine(RepositoryPath,
          relative.IndexOf(CDS_FILE_MARK, StringComparison.OrdinalIgnoreCase) >= 0 ? CDSRelativePath : ReferenceRelativePath);
      }

      relative = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
      return Path.Combine(folder, relative);
    }

    /// <summary>
    /// The GetResponseStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    public override Stream GetResponseStream()
    {
      return _FilePath == null ? null : new FileStream(_FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// The HasWebResponse
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    public override bool HasWebResponse()
    {
      return _FilePath != null;
    }

    /// <summary>
    /// The ContentLength
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    public override long ContentLength()
    {
      return _FilePath == null ? 0 : new FileInfo(_FilePath).Length;
    }

    #endregion Methods
  }
}
