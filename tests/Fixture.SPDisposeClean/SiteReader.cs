/*
 * Counts SharePoint lists and disposes what it opens: the using blocks dispose the web and then
 * the site, even on return. The web taken from the caller's site is disposed after its count is
 * read, and that site is left open.
 */
using Microsoft.SharePoint;

namespace Fixture.SPDisposeClean
{
    // The same SharePoint objects, disposed: the dispose checker reports nothing.
    public class SiteReader
    {
        public int CountLists(string url)
        {
            using (SPSite site = new SPSite(url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    return web.Lists.Count;
                }
            }
        }

        public int CountSubWebLists(SPSite site, string name)
        {
            SPWeb web = site.AllWebs[name];
            int count = web.Lists.Count;
            web.Dispose();
            return count;
        }
    }
}
