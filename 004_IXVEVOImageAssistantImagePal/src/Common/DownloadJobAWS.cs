using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadJobAWS: downloads the objects of the AWS S3 bucket of the settings (AWSBucket2).
  /// With ForceAWSAPI the S3 API (GetObject) is used, otherwise the bucket's web address over HTTPS.
  /// A bucket given as an url ("http://host:port/bucket") names its endpoint.
  /// </summary>
  public class DownloadJobAWS : DownloadJob
  {
    #region Fields

    /// <summary>
    /// Defines the _Bucket
    /// </summary>
    private static string _Bucket;

    /// <summary>
    /// Defines the _ForceApi
    /// </summary>
    private static bool _ForceApi;

    /// <summary>
    /// Defines the _Client: the S3 client while an object is read through the API
    /// </summary>
    private IDisposable _Client;

    /// <summary>
    /// Defines the _Response: the S3 object read through the API
    /// </summary>
    private IDisposable _Response;

    /// <summary>
    /// Defines the _HttpJob: the object read from the bucket's web address
    /// </summary>
    private DownloadJobHttp _HttpJob;

    #endregion Fields

    #region Properties

    /// <summary>
    /// true while AWS cannot be used (not loaded, or not reachable): downloads go to the IXVEVO.com server
    /// </summary>
    public static bool FallbackToHPDotCom { get; private set; } = true;

    /// <summary>
    /// Gets the BucketAddress: web address of the bucket
    /// </summary>
    private static string BucketAddress
    {
      get
      {
        return Uri.IsWellFormedUriString(_Bucket, UriKind.Absolute)
          ? _Bucket.TrimEnd('/') + "/"
          : string.Format("https://{0}.s3.amazonaws.com/", _Bucket);
      }
    }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadJobAWS"/> class.
    /// </summary>
    /// <param name="url">key prefix in the bucket<see cref="string"/></param>
    /// <param name="requestParam">The requestParam<see cref="WebRequestParam"/></param>
    public DownloadJobAWS(string url, WebRequestParam requestParam = null)
      : base(url, requestParam)
    {
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// load the AWS SDK and keep the bucket
    /// </summary>
    /// <param name="bucket">The bucket<see cref="string"/></param>
    /// <param name="forceApi">use the S3 API rather than the bucket's web address<see cref="bool"/></param>
    /// <returns>true when AWS can be used</returns>
    public static bool LoadAssemblies(string bucket, bool forceApi)
    {
      _Bucket = bucket;
      _ForceApi = forceApi;
      FallbackToHPDotCom = true;
      if (string.IsNullOrEmpty(bucket))
      {
        return false;
      }

      try
      {
        LoadSdk();
      }
      catch (Exception ex)
      {
        Logger.Default.HandledException(ex, true);
        return false;
      }

      FallbackToHPDotCom = false;
      return true;
    }

    /// <summary>
    /// The LoadSdk: fails when the AWS SDK assemblies are missing
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadSdk()
    {
      Logger.Default.WriteLine("AWS SDK {0}, {1}", typeof(AmazonS3Client).Assembly.GetName().Version, typeof(AnonymousAWSCredentials).Assembly.GetName().Version);
    }

    /// <summary>
    /// The Clone
    /// </summary>
    /// <returns>The <see cref="DownloadJob"/></returns>
    public override DownloadJob Clone()
    {
      DownloadJobAWS job = new DownloadJobAWS(URL, RequestParam);
      job.Copy(this);
      return job;
    }

    /// <summary>
    /// read the object of that key; a missing object fails as a server's 403/404 does,
    /// an unreachable bucket also turns FallbackToHPDotCom on
    /// </summary>
    /// <param name="url">key of the object<see cref="string"/></param>
    /// <returns>The <see cref="object"/></returns>
    public override object GetAndSetWebResponse(string url)
    {
      CloseResponse();
      string key = url.TrimStart('/');
      try
      {
        if (_ForceApi)
        {
          GetObject(key);
          return _Response;
        }

        _HttpJob = new DownloadJobHttp(BucketAddress, true, RequestParam);
        _HttpJob.SetProxyInfo(ProxyURL, ProxyPort, ProxyUsername, ProxyPassword, ProxyDomain);
        return _HttpJob.GetAndSetWebResponse(BucketAddress + key);
      }
      catch (Exception ex)
      {
        CloseResponse();
        int status = StatusCode(ex);
        if (status == 0)
        {
          Logger.Default.Error("AWS not reachable: " + ex.Message);
          FallbackToHPDotCom = true;
          throw;
        }
        throw new WebException(string.Format("({0}) {1}", status, ex.Message), ex, WebExceptionStatus.ProtocolError, null);
      }
    }

    /// <summary>
    /// The StatusCode: HTTP status of a failed request, 0 when no server answered
    /// </summary>
    /// <param name="ex">The ex<see cref="Exception"/></param>
    /// <returns>The <see cref="int"/></returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int StatusCode(Exception ex)
    {
      var s3Ex = ex as AmazonServiceException;
      if (s3Ex != null && s3Ex.StatusCode != 0)
      {
        return (int)s3Ex.StatusCode;
      }
      var webEx = ex as WebException;
      var response = webEx?.Response as HttpWebResponse;
      return response == null ? 0 : (int)response.StatusCode;
    }

    /// <summary>
    /// The GetObject: read the object through the S3 API (anonymous access)
    /// </summary>
    /// <param name="key">The key<see cref="string"/></param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetObject(string key)
    {
      string bucket = _Bucket;
      var config = new AmazonS3Config { Timeout = TimeSpan.FromMilliseconds(WebDownloadJob.DEFAULT_TIMEOUT) };
      Uri bucketUri;
      if (Uri.TryCreate(_Bucket, UriKind.Absolute, out bucketUri))
      {
        config.ServiceURL = bucketUri.GetLeftPart(UriPartial.Authority);
        config.ForcePathStyle = true;
        bucket = bucketUri.AbsolutePath.Trim('/');
      }
      else
      {
        config.RegionEndpoint = RegionEndpoint.USEast1;
      }
      if (!string.IsNullOrEmpty(ProxyURL) && ProxyPort > 0)
      {
        config.ProxyHost = ValidateUri(ProxyURL).Host;
        config.ProxyPort = (int)ProxyPort;
        if (!string.IsNullOrEmpty(ProxyUsername) && ProxyPassword != null)
        {
          config.ProxyCredentials = new NetworkCredential(ProxyUsername, ProxyPassword, ProxyDomain ?? string.Empty);
        }
      }

      var client = new AmazonS3Client(new AnonymousAWSCredentials(), config);
      _Client = client;
      _Response = client.GetObjectAsync(bucket, key).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The GetResponseStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    public override Stream GetResponseStream()
    {
      return _HttpJob != null ? _HttpJob.GetResponseStream() : (_Response == null ? null : ObjectStream());
    }

    /// <summary>
    /// The ObjectStream
    /// </summary>
    /// <returns>The <see cref="Stream"/></returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Stream ObjectStream()
    {
      return ((GetObjectResponse)_Response).ResponseStream;
    }

    /// <summary>
    /// The ObjectLength
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private long ObjectLength()
    {
      return ((GetObjectResponse)_Response).ContentLength;
    }

    /// <summary>
    /// The HasWebResponse
    /// </summary>
    /// <returns>The <see cref="bool"/></returns>
    public override bool HasWebResponse()
    {
      return _HttpJob != null ? _HttpJob.HasWebResponse() : _Response != null;
    }

    /// <summary>
    /// The ContentLength
    /// </summary>
    /// <returns>The <see cref="long"/></returns>
    public override long ContentLength()
    {
      return _HttpJob != null ? _HttpJob.ContentLength() : (_Response == null ? 0 : ObjectLength());
    }

    /// <summary>
    /// The CloseResponse
    /// </summary>
    private void CloseResponse()
    {
      _HttpJob?.Dispose();
      _HttpJob = null;
      _Response?.Dispose();
      _Response = null;
      _Client?.Dispose();
      _Client = null;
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
