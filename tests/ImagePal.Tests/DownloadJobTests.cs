/*
 * Runs the download jobs against the loopback TestServer. It covers the HTTP job directly and
 * through a proxy, the S3 job by bucket address and by API with its fallback flag, and the offline
 * repository job reading from folders. Each job takes a base URL and fetches with
 * GetAndSetWebResponse. The body is then exposed through HasWebResponse, ContentLength and
 * GetResponseStream, which Read drains. A missing file surfaces as a WebException with 404 and
 * clears the held response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using Xunit;

namespace ImagePal.Tests
{
    public class DownloadJobTests
    {
        private static readonly byte[] PlatformList = Encoding.UTF8.GetBytes("<ImagePal><Platform><SystemID>83B2</SystemID></Platform></ImagePal>");

        private static string Read(DownloadJob job)
        {
            // The stream and reader are both closed once the body has been read to the end.
            using (var stream = job.GetResponseStream())
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void HttpJobFetchesAFileWithTheUserAgentAndQuery()
        {
            AppState.Reset();
            // The app version is static; the 5.2.1 set here shows up in both the query string and
            // the User-Agent header asserted below.
            WebRequestParam.SetAppVersion(new Version(5, 2, 1));
            using (var server = new TestServer(new Dictionary<string, byte[]> { { "/ref/platformList.xml", PlatformList } }))
            using (var job = new DownloadJobHttp(server.Url + "ref/", false, new WebRequestParam(WorkFlowType.AnalyzeImage)))
            {
                job.GetAndSetWebResponse(job.URL + "platformList.xml");

                Assert.True(job.HasWebResponse());
                Assert.Equal(PlatformList.Length, job.ContentLength());
                Assert.Equal(Encoding.UTF8.GetString(PlatformList), Read(job));
                string[] request = server.Requests.Single();
                // The query must start with the version and the workflow's integer value, with
                // more parameters after them; m=ui is looked for anywhere in the request line.
                Assert.StartsWith("GET /ref/platformList.xml?hpia=5.2.1&wf=" + (int)WorkFlowType.AnalyzeImage + "&", request[0]);
                Assert.Contains("m=ui ", request[0]);
                Assert.Contains("User-Agent: HPIA 5.2.1", request);
            }
        }

        [Fact]
        public void HttpJobMissingFileFailsAsNotFoundAndDropsTheLastResponse()
        {
            AppState.Reset();
            using (var server = new TestServer(new Dictionary<string, byte[]> { { "/a.xml", PlatformList } }))
            using (var job = new DownloadJobHttp(server.Url, false, null))
            {
                job.GetAndSetWebResponse(job.URL + "a.xml");
                // The first fetch succeeds so a response is held; the failing second fetch must
                // drop it, which HasWebResponse then shows.
                var ex = Assert.Throws<WebException>(() => job.GetAndSetWebResponse(job.URL + "b.xml"));
                Assert.Contains("404", ex.Message);
                Assert.False(job.HasWebResponse());
            }
        }

        [Fact]
        public void HttpJobGoesThroughTheProxyItHolds()
        {
            AppState.Reset();
            using (var proxy = new TestServer(new Dictionary<string, byte[]> { { "/ref/platformList.xml", PlatformList } }))
            using (var job = new DownloadJobHttp("http://downloads.invalid/ref/", false, null))
            {
                // The proxy is given as host and port with null credentials, and the clone made
                // next is expected to carry them.
                job.SetProxyInfo("127.0.0.1", (uint)proxy.Port, null, null, null);
                var clone = job.Clone();
                clone.GetAndSetWebResponse(clone.URL + "platformList.xml");

                Assert.Equal(Encoding.UTF8.GetString(PlatformList), Read(clone));
                // Through a proxy the request line carries the absolute URL, which TestServer maps
                // back to its path.
                Assert.StartsWith("GET http://downloads.invalid/ref/platformList.xml ", proxy.Requests.Single()[0]);
                // The clone is disposed by hand because only the original job is in a using block.
                clone.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]   // the bucket's web address
        [InlineData(true)]    // /ForceAWSAPI: the S3 API (GetObject)
        public void AwsJobReadsObjectsOfTheBucket(bool forceApi)
        {
            AppState.Reset();
            using (var server = new TestServer(new Dictionary<string, byte[]> { { "/hpia/ref/platformList.xml", PlatformList } }))
            {
                // Whichever way the bucket is read, the object comes from the server path
                // /hpia/ref/platformList.xml, the bucket URL plus the job's folder and name.
                Assert.True(DownloadJobAWS.LoadAssemblies(server.Url + "hpia", forceApi));
                using (var job = new DownloadJobAWS("ref/"))
                {
                    job.GetAndSetWebResponse(job.URL + "platformList.xml");
                    Assert.Equal(PlatformList.Length, job.ContentLength());
                    Assert.Equal(Encoding.UTF8.GetString(PlatformList), Read(job));

                    var ex = Assert.Throws<WebException>(() => job.GetAndSetWebResponse(job.URL + "missing.xml"));
                    Assert.Contains("404", ex.Message);
                    // A 404 on one missing object must not set the fallback flag.
                    Assert.False(DownloadJobAWS.FallbackToHPDotCom);
                }
            }
        }

        [Fact]
        public void AwsJobFallsBackToTheServerWhenTheBucketIsUnreachable()
        {
            // An empty bucket URL makes loading fail and sets the fallback flag.
            Assert.False(DownloadJobAWS.LoadAssemblies(string.Empty, false));
            Assert.True(DownloadJobAWS.FallbackToHPDotCom);

            int port;
            // Disposing the server at once leaves a port where nothing listens, so connections to
            // it are refused.
            using (var closed = new TestServer(new Dictionary<string, byte[]>()))
                port = closed.Port;
            // Loading accepts the address, but the fetch fails, and the fallback flag is expected
            // to be true afterwards.
            Assert.True(DownloadJobAWS.LoadAssemblies("http://127.0.0.1:" + port + "/hpia", false));
            using (var job = new DownloadJobAWS("ref/"))
                Assert.ThrowsAny<Exception>(() => job.GetAndSetWebResponse("ref/platformList.xml"));
            Assert.True(DownloadJobAWS.FallbackToHPDotCom);
        }

        [Theory]
        // base folder of the job ("" = the repository's reference and CDS folders), name asked for, file read
        [InlineData("", "83b2/83b2_64_10.0.2009.cab", "ref/83b2/83b2_64_10.0.2009.cab")]
        [InlineData("", "83b2/83b2_cds.cab", "cds/83b2/83b2_cds.cab")]
        [InlineData("kb", "common/latest.cab", "kb/common/latest.cab")]
        [InlineData("", "https://ftp.vendor.example/pub/softpaq/sp1-500/sp123.exe", "sp123.exe")]
        public void OfflineRepositoryJobReadsTheServerPathsFromTheRepository(string folder, string name, string file)
        {
            string repo = AppState.TempDir();
            string path = Path.Combine(repo, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file);
            // An empty folder gives the job an empty URL, so names map into the repository's ref
            // and cds subfolders, and a full download URL maps to its file name in the repository
            // root; a nonempty folder is used as a direct base path, as the kb row shows.
            string url = folder.Length == 0 ? string.Empty : Path.Combine(repo, folder);

            using (var job = new DownloadJobOfflineRepository(url, repo, "ref", "cds"))
            {
                job.GetAndSetWebResponse(job.URL + name);

                Assert.True(job.HasWebResponse());
                Assert.Equal(file.Length, job.ContentLength());
                Assert.Equal(file, Read(job));
                // LogOfflineRepositoryFile holds the full path of the file just read.
                Assert.Equal(path, DownloadJob.LogOfflineRepositoryFile);

                // The same file name under a missing/ folder must fail with 404 and clear the held
                // response.
                var ex = Assert.Throws<WebException>(() => job.GetAndSetWebResponse(job.URL + "missing/" + Path.GetFileName(name)));
                Assert.Contains("404", ex.Message);
                Assert.False(job.HasWebResponse());
            }
        }
    }
}
