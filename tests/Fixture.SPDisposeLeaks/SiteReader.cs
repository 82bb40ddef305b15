using Microsoft.SharePoint;
using SPDisposeCheck;

namespace Fixture.SPDisposeLeaks
{
    // SharePoint objects opened and never disposed: each method is reported by the dispose checker.
    public class SiteReader
    {
        public int CountLists(string url)
        {
            SPSite site = new SPSite(url);
            SPWeb web = site.OpenWeb();
            return web.Lists.Count;
        }

        public int CountSubWebLists(SPSite site, string name)
        {
            SPWeb web = site.AllWebs[name];
            return web.Lists.Count;
        }

        public int CountRootLists(SPSite site)
        {
            int count = site.RootWeb.Lists.Count;
            return count;
        }

        public int CountOpenedLists(string url)
        {
            SPWeb web = new SPSite(url).OpenWeb();
            return web.Lists.Count;
        }

        // Marked as checked by hand: not reported.
        [SPDisposeCheckIgnore(110, "The caller disposes the site.")]
        public SPSite OpenSite(string url)
        {
            SPSite site = new SPSite(url);
            return site;
        }
    }
}
