using System;
using System.IO;
using System.Linq;
using System.Net;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadJobHttp: downloads over HTTP(S) with the proxy and credentials the job holds
  /// </summary>
  public class DownloadJobHttp : DownloadJob
  {
    #region Nested types

    /// <summary>
    /// One downloaded file held in memory
    /// </summary>
    public class Info : IDisposable
    {
      /// <summary>
      /// the downloaded content
      /// </summary>
      public DownloadItem Content;

      /// <summary>
      /// The Dispose
      /// </summary>
      public void Dispose()
      {
        Content?.Dispose();
        Content = null;
      }
    }

    #endregion Nested types

    #region Fields

    /// <summary>
    /// Defines the _Response
    /// </summary>
    private HttpWebResponse _Response;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Gets the UseHttps: scheme put in front of an url that has none
    /// </summary>
    public bool UseHttps { get; private set; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadJobHttp"/> class.
    /// </summary>
    /// <param name="url">The base url<see cref="string"/></param>
    /// <param name="useHttps">The useHttps<see cref="bool"/></param>
    /// <param name="requestParam">The requestParam<see cref="WebRequestParam"/></param>
    public DownloadJobHttp(string url, bool useHttps, WebRequestParam requestParam)
      : base(url, requestParam)
    {
      UseHttps = useHttps;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// The Clone
    /// </summary>
    /// <returns>The <see cref="DownloadJob"/></returns>
    public override DownloadJob Clone()
    {
      DownloadJobHttp job = new DownloadJobHttp(URL, UseHttps, RequestParam);
      job.Copy(this);
      return job;
    }

    /// <summary>
    /// send the GET request and keep the response
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <returns>The <see cref="object"/></returns>
    public override object GetAndSetWebResponse(string url)
    {
      CloseResponse();

      string uri = url;
      if (_uriPrefix.All(q => !uri.StartsWith(q, StringComparison.OrdinalIgnoreCase)))
      {
        uri = (UseHttps ? "https://" : "http://") + uri;
      }
      if (RequestParam != null)
      {
        uri = RequestParam.AddParams(uri);
      }

      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
      request.UserAgent = UserAgent;
      request.Timeout = WebDownloadJob.DEFAULT_TIMEOUT;
      SetCredentialsAndProxy(request);

      _Response = (HttpWebResponse)request.GetResponse();
      return _Response;
    }

    /// <summary>
    /// use the proxy this job holds, else the one of the settings
    /// </summary>
    /// <param name="request">The request<see cref="WebRequest"/></param>
    public override void SetCredentialsAndProxy(WebRequest request)
    {
      if (string.IsNullOrEmpty(ProxyURL) || ProxyPort == 0)
      {
        base.SetCredentialsAndProxy(request);
        return;
      }

      WebProxy proxy = new WebProxy(ValidateUri(ProxyURL, ProxyPort)) { UseDefaultCredentials = true };
      if (!string.IsNullOrEmpty(ProxyUsername) && ProxyPassword != null && ProxyPassword.Length > 0)
      {
        proxy.UseDefaultCredentials = false;
        proxy.Credentials = string.IsNullOrEmpty(ProxyDomain)
          ? new NetworkCredential(ProxyUsername, ProxyPassword)
          : new NetworkCredential(ProxyUsername, ProxyPassword, ProxyDomain);
      }
      request.Proxy = proxy;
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
