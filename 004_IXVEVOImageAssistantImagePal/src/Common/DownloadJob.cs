using IXVEVO.ImageAssistant.ImagePal.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadJob
  /// </summary>
  public abstract class DownloadJob : IDisposable
  {
    #region Constants

    /// <summary>
    /// Defines the LOG_DOWNLOADING_FMT
    /// </summary>
    public const string LOG_DOWNLOADING_FMT = "Downloading '{0}'";

    /// <summary>
    /// Defines the LOG_DOWNLOAD_COMPLETED
    /// </summary>
    public const string LOG_DOWNLOAD_COMPLETED = "Download completed";

    /// <summary>
    /// Defines the LOG_CANCEL_DOWNLOAD
    /// </summary>
    public const string LOG_CANCEL_DOWNLOAD = "Cancelling IXVEVO.com download";

    /// <summary>
    /// Defines the LOG_CONNECTING_HP
    /// </summary>
    public const string LOG_CONNECTING_HP = "Connecting to IXVEVO.com...";

    /// <summary>
    /// Defines the LOG_CONNECTING_AWS
    /// </summary>
    public const string LOG_CONNECTING_AWS = "Connecting to AWS...";

    /// <summary>
    /// Defines the LOG_OFFLINE_REPOSITORY
    /// </summary>
    public const string LOG_OFFLINE_REPOSITORY = "Connecting to Offline Repository...";

    #endregion Constants

    #region Fields

    /// <summary>
    /// Defines the _Disposed
    /// </summary>
    protected bool _Disposed;

    /// <summary>
    /// Defines the _uriPrefix
    /// </summary>
    public static string[] _uriPrefix = new string[] { "http://", "https://" };

    /// <summary>
    /// Defines the LogOfflineRepositoryFile
    /// </summary>
    public static string LogOfflineRepositoryFile = string.Empty;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Gets the RequestParam
    /// </summary>
    public WebRequestParam RequestParam { get; private set; }

    /// <summary>
    /// Gets the URL
    /// </summary>
    public string URL { get; protected set; }

    /// <summary>
    /// use default HTTP User Agent unless specified
    /// </summary>
    public string UserAgent { get; protected set; }

    /// <summary>
    /// Gets the ProxyURL
    /// </summary>
    protected string ProxyURL { get; set; }

    /// <summary>
    /// Gets the ProxyPort
    /// </summary>
    protected uint ProxyPort { get; set; }

    /// <summary>
    /// Gets the ProxyUsername
    /// </summary>
    protected string ProxyUsername { get; set; }

    /// <summary>
    /// Gets the ProxyPassword
    /// </summary>
    protected SecureString ProxyPassword { get; set; }

    /// <summary>
    /// Gets the ProxyDomain
    /// </summary>
    protected string ProxyDomain { get; set; }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadJob"/> class.
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <param name="requestParam">The requestParam<see cref="WebRequestParam"/></param>
    /// <param name="userAgent">The userAgent<see cref="string"/></param>
    public DownloadJob(string url, WebRequestParam requestParam = null, string userAgent = null)
    {
      RequestParam = requestParam;

      URL = url;
      // A null or empty agent falls back to the shared default.
      UserAgent = string.IsNullOrEmpty(userAgent) ? WebRequestParam.UserAgent : userAgent;
    }

    #endregion Constructor

    #region Destructor

    /// <summary>
    /// Releases unmanaged resources and performs other cleanup operations before the
    /// <see cref="DownloadJob"/> is reclaimed by garbage collection.
    /// </summary>
    ~DownloadJob()
    {
      // Finalizer path, so disposing is false and managed members must not be touched.
      Dispose(false);
    }

    #endregion Destructor

    #region Methods

    /// <summary>
    /// The Clone
    /// </summary>
    /// <returns>The <see cref="DownloadJob"/></returns>
    public abstract DownloadJob Clone();

    /// <summary>
    /// The GetAndSetWebResponse
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <returns>The <see cref="object"/></returns>
    public abstract object GetAndSetWebResponse(string url);

    /// <summary>
    /// The Dispose
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
      // Stops the finalizer from calling Dispose again after an explicit dispose.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// should dispose other IDisposable pndingInfo in derived class!
    /// </summary>
    /// <param name="disposing">The disposing<see cref="bool"/></param>
    protected virtual void Dispose(bool disposing)
    {
      // cannot use flag! this func may be called by Cancel()!
      _Disposed = true;
    }

    /// <summary>
    /// The GetResponseStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    public abstract Stream GetResponseStream();

    /// <summary>
    /// The HasWebResponse
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    public abstract bool HasWebResponse();

    /// <summary>
    /// The ContentLength
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    public abstract long ContentLength();

    /// <summary>
    /// The SetCredentialsAndProxy
    /// </summary>
    /// <param name="request">The request<see cref="WebRequest"/></param>
    public virtual void SetCredentialsAndProxy(WebRequest request)
    {
      IWebProxy proxy = GetWebProxy();
      // With no proxy configured, the request keeps its own default proxy setting.
      if (proxy != null)
      {
        request.Proxy = proxy;
      }
    }

    /// <summary>
    /// build the web proxy from the settings
    /// </summary>
    /// <returns></returns>
    public static IWebProxy GetWebProxy()
    {
      // Null means no proxy. The proxy is built only from Settings.Default, so every job gets the
      // same one.
      WebProxy proxy = null; // not use proxy default!

      // Both a URL and a non-zero port are required.
      if (!string.IsNullOrEmpty(Settings.Default.ProxyURL) && Settings.Default.ProxyPort > 0)
      {
        Uri proxyUri = ValidateUri(Settings.Default.ProxyURL, Settings.Default.ProxyPort);
        // Without a user and password, the process's default credentials are sent.
        proxy = new WebProxy(proxyUri) { UseDefaultCredentials = true };

        if (!string.IsNullOrEmpty(Settings.Default.ProxyUser) && Settings.Default.ProxyPassword.Length > 0)
        {
          // IE uses Basic authentication by default. Custom code would be required for Digest, NTLM, and other authentication types.
          proxy.UseDefaultCredentials = false;

          CredentialCache cache = new CredentialCache();
          // The stored password is decrypted here, and a domain is added to the Basic credential
          // only when one is configured.
          SecureString password = ProtectedString.Decrypt(Settings.Default.ProxyPassword);

          // IE uses Basic authentication by default. Custom code would be required for Digest, NTLM, and other authentication types.
          cache.Add(proxyUri, "Basic",
            string.IsNullOrEmpty(Settings.Default.ProxyDomain)
              ? new NetworkCredential(Settings.Default.ProxyUser, password)
              : new NetworkCredential(Settings.Default.ProxyUser, password, Settings.Default.ProxyDomain));
          // Negotiate uses the default network credentials, while Basic uses the configured user.
          cache.Add(proxyUri, "Negotiate", CredentialCache.DefaultNetworkCredentials);
          proxy.Credentials = cache;
        }
      }

      return proxy;
    }

    /// <summary>
    /// The ValidateUri
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <param name="port">The port<see cref="uint"/></param>
    /// <returns>The <see cref="Uri"/></returns>
    public static Uri ValidateUri(string url, uint port = 0)
    {
      // Port 0 leaves the URL as given, and null becomes empty. Example: "proxy.local" with 8080
      // gives "proxy.local:8080".
      string str = (port == 0) ? (url ?? "") : string.Format("{0}:{1}", url, port);
      string formatedProxyUrl = str;

      // prepend the scheme name if neither given
      if (_uriPrefix.All(q => formatedProxyUrl.IndexOf(q, StringComparison.OrdinalIgnoreCase) != 0))
      {
        formatedProxyUrl = "http://" + formatedProxyUrl;
      }

      // proxyUri stays null when the string is not a valid absolute URI, so the caller receives
      // null.
      Uri proxyUri; Uri.TryCreate(formatedProxyUrl, UriKind.Absolute, out proxyUri);

      return proxyUri;
    }

    /// <summary>
    /// The SetProxyInfo
    /// </summary>
    /// <param name="url">The url<see cref="string"/></param>
    /// <param name="port">The port<see cref="uint"/></param>
    /// <param name="username">The username<see cref="string"/></param>
    /// <param name="password">The password<see cref="SecureString"/></param>
    /// <param name="domain">The domain<see cref="string"/></param>
    public virtual void SetProxyInfo(string url, uint port, string username, SecureString password, string domain)
    {
      // These per-job values are separate from the Settings.Default values read by GetWebProxy.
      ProxyURL = url;
      ProxyPort = port;
      ProxyUsername = username;
      ProxyPassword = password;
      ProxyDomain = domain;
    }

    /// <summary>
    /// The Copy
    /// </summary>
    /// <param name="obj">The obj<see cref="DownloadJob"/></param>
    public void Copy(DownloadJob obj)
    {
      // Reference-type values are copied by reference, so RequestParam and the SecureString
      // password are shared with obj.
      RequestParam = obj.RequestParam;

      URL = obj.URL;

      ProxyURL = obj.ProxyURL;
      ProxyPort = obj.ProxyPort;
      ProxyUsername = obj.ProxyUsername;
      ProxyPassword = obj.ProxyPassword;
      ProxyDomain = obj.ProxyDomain;
    }
    #endregion Methods
  }
}
