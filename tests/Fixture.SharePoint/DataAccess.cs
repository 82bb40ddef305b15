/*
 * Opens a LINQ to SharePoint DataContext, turns object tracking on and disposes it at once;
 * TasksPage is an empty ASP.NET page class.
 */
using Microsoft.SharePoint.Linq;

namespace Fixture.SharePoint
{
    public class DataAccess
    {
        public void ReadWithTracking(string url)
        {
            using (DataContext context = new DataContext(url))
            {
                context.ObjectTrackingEnabled = true;
            }
        }
    }

    // The code-behind class Default.aspx inherits.
    public class TasksPage : System.Web.UI.Page
    {
    }
}
