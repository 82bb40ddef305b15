// Stands in for the SharePoint 2010 server object model (Microsoft.SharePoint.dll): signatures only, no behaviour.
// Only the types and members that the SharePoint checks and the dispose checker look for by name.
using System;

namespace Microsoft.SharePoint
{
    public abstract class SPBaseCollection
    {
        public virtual int Count => throw null;
    }

    public class SPSite : IDisposable
    {
        /// <summary>
        /// These constructors throw instead of opening the site collection as SharePoint's do, so
        /// these types work only for code that is inspected and never run.
        /// </summary>
        public SPSite(string requestUrl) => throw null;
        public SPSite(Guid id) => throw null;
        public SPWeb RootWeb => throw null;
        public SPWebCollection AllWebs => throw null;
        public SPWeb OpenWeb() => throw null;
        public SPWeb OpenWeb(string strUrl) => throw null;
        public void Dispose() => throw null;
    }

    public class SPWeb : IDisposable
    {
        public SPListCollection Lists => throw null;
        public SPUserCollection SiteAdministrators => throw null;
        public SPWebCollection Webs => throw null;
        public SPSite Site => throw null;
        public SPWeb ParentWeb => throw null;
        public SPWebCollection GetSubwebsForCurrentUser() => throw null;
        public void Dispose() => throw null;
    }

    public class SPWebCollection : SPBaseCollection
    {
        public SPWeb this[string strUrl] => throw null;
        public SPWeb this[int index] => throw null;
        public SPWeb this[Guid id] => throw null;
        public SPWeb Add(string strWebUrl) => throw null;
    }

    public class SPList
    {
        public string Title => throw null;
        public SPWeb ParentWeb => throw null;
        public void BreakRoleInheritance(bool copyRoleAssignments) => throw null;
    }

    public class SPListCollection : SPBaseCollection
    {
        public SPList this[string strListName] => throw null;
        public SPList this[int iIndex] => throw null;
        public SPList this[Guid uniqueID] => throw null;
    }

    public class SPListItem
    {
        public SPWeb Web => throw null;
    }

    public class SPUser
    {
        public string LoginName => throw null;
    }

    public class SPUserCollection : SPBaseCollection
    {
        public SPUser this[int index] => throw null;
        public void Remove(string loginName) => throw null;
        public void RemoveByID(int id) => throw null;
        public void RemoveCollection(string[] loginNames) => throw null;
    }

    public class SPContext
    {
        /// <summary>
        /// Throws here, whereas SharePoint's SPContext.Current returns null when code runs outside
        /// a SharePoint request.
        /// </summary>
        public static SPContext Current => throw null;
        public SPSite Site => throw null;
        public SPWeb Web => throw null;
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None = 0,
        ContentDatabase = 1,
        Job = 2
    }

    public class SPServer
    {
    }

    public class SPService
    {
    }

    public class SPWebApplication
    {
        public SPSiteCollection Sites => throw null;
    }

    public abstract class SPJobDefinition
    {
        protected SPJobDefinition() => throw null;
        protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) => throw null;
        protected SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) => throw null;
        public virtual void Execute(Guid targetInstanceId) => throw null;
    }

    public class SPSiteCollection : SPBaseCollection
    {
        public SPSite this[int index] => throw null;
        public SPSite this[string strSiteName] => throw null;
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail) => throw null;
    }

    public class SPSiteAdministration : IDisposable
    {
        public SPSiteAdministration(string strUrl) => throw null;
        public SPSiteAdministration(Guid id) => throw null;
        public void Dispose() => throw null;
    }
}

namespace Microsoft.SharePoint.Linq
{
    public class DataContext : IDisposable
    {
        public DataContext(string requestUrl) => throw null;
        public bool ObjectTrackingEnabled { get => throw null; set => throw null; }
        public void Dispose() => throw null;
    }
}
