using System;
using System.IO;
using System.Net;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadJobFtp: downloads from an FTP server with the FTP user and password of the settings
  /// </summary>
  public class DownloadJobFtp : DownloadJob
  {
    #region Fields

    /// <summary>
    /// Defines the _Response
    /// </summary>
    private FtpWebResponse _Response;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Gets the Username
    /// </summary>
    public string Username { get; private set; }

    /// <summary>
    /// Gets the Password
    /// </summary>
    public string Password { get; private set; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadJobFtp"/> class.
    /// </summary>
    /// <param name="url">The base url<see cref="string"/></param>
    /// <param name="username">The username<see cref="string"/></param>
    /// <param name="password">The password<see cref="string"/></param>
    public DownloadJobFtp(string url, string username, string password)
      : base(url)
    {
      Username = username;
      Password = password;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// The Clone
    /// </summary>
    /// <returns>The <see cref="DownloadJob"/></returns>
    public override DownloadJob Clone()
    {
      DownloadJobFtp job = new DownloadJobFtp(URL, Username, Password);
      job.Copy(this);
      return job;
    }

    /// <summary>
    /// start the RETR of the file and keep the response
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <returns>The <see cref="object"/></returns>
    public override object GetAndSetWebResponse(string url)
    {
      CloseResponse();

      string uri = url;
      if (uri.IndexOf("://", StringComparison.Ordinal) < 0)
      {
        uri = "ftp://" + uri;
      }

      FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
      request.Method = WebRequestMethods.Ftp.DownloadFile;
      request.UseBinary = true;
      request.UsePassive = true;
      request.Timeout = WebDownloadJob.DEFAULT_TIMEOUT;
      if (!string.IsNullOrEmpty(Username))
      {
        request.Credentials = new NetworkCredential(Username, Password);
      }
      SetCredentialsAndProxy(request);

      _Response = (FtpWebResponse)request.GetResponse();
      return _Response;
    }

    /// <summary>
    /// The GetResponseStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    public override Stream GetResponseStream()
    {
      return _Response?.GetResponseStream();
    }

    /// <summary>
    /// The HasWebResponse
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    public override bool HasWebResponse()
    {
      return _Response != null;
    }

    /// <summary>
    /// The ContentLength
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    public override long ContentLength()
    {
      return _Response == null ? 0 : _Response.ContentLength;
    }

    /// <summary>
    /// The CloseResponse
    /// </summary>
    private void CloseResponse()
    {
      _Response?.Close();
      _Response = null;
    }

    /// <summary>
    /// The Dispose
    /// </summary>
    /// <param name="disposing">The disposing<see cref="bool"/></param>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        CloseResponse();
      }
      base.Dispose(disposing);
    }

    #endregion Methods
  }
}
