using Microsoft.SharePoint.Administration;

namespace Fixture.SharePoint
{
    public class ContentDatabaseLockedJob : SPJobDefinition
    {
        public ContentDatabaseLockedJob(string name, SPWebApplication webApplication)
            : base(name, webApplication, null, SPJobLockType.ContentDatabase)
        {
        }
    }

    // Locked per job: not reported.
    public class JobLockedJob : SPJobDefinition
    {
        public JobLockedJob(string name, SPWebApplication webApplication)
            : base(name, webApplication, null, SPJobLockType.Job)
        {
        }
    }

    // The service overload of the constructor: not the one the check looks for.
    public class ServiceJob : SPJobDefinition
    {
        public ServiceJob(string name, SPService service)
            : base(name, service, null, SPJobLockType.ContentDatabase)
        {
        }
    }
}
