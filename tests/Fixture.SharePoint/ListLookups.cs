/*
 * Joins, with no separator, the titles of lists fetched from an SPWeb by name: one method looks
 * the Tasks list up twice through the indexer, the other only once.
 */
using Microsoft.SharePoint;

namespace Fixture.SharePoint
{
    public class ListLookups
    {
        public string DescribeTasks(SPWeb web)
        {
            SPList first = web.Lists["Tasks"];
            SPList again = web.Lists["Tasks"];
            SPList documents = web.Lists["Documents"];
            return first.Title + again.Title + documents.Title;
        }

        // Each list is looked up once: not reported.
        public string DescribeOnce(SPWeb web)
        {
            SPList tasks = web.Lists["Tasks"];
            return tasks.Title;
        }
    }
}
