using Microsoft.SharePoint.Linq;

namespace Fixture.SharePointLinq
{
    public class TasksContext : DataContext
    {
        public TasksContext(string url)
            : base(url)
        {
        }
    }

    public class TaskReader
    {
        // Object tracking switched off: only the use of a DataContext type is reported.
        public void Read(string url)
        {
            TasksContext context = new TasksContext(url);
            context.ObjectTrackingEnabled = false;
            context.Dispose();
        }
    }
}
