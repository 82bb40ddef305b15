using Microsoft.SharePoint;

namespace Fixture.SharePoint
{
    public class SiteAdministration
    {
        private string firstAdministrator;
        private string secondAdministrator;

        // The names are read from fields, so that the RemoveCollection call stands as many
        // instructions after the array length as the check counts.
        public void RemoveAdministrators(SPWeb web)
        {
            web.SiteAdministrators.RemoveCollection(new string[] { firstAdministrator, secondAdministrator });
        }

        public void RemoveAdministrator(SPWeb web, string loginName)
        {
            web.SiteAdministrators.Remove(loginName);
        }

        public void RemoveAdministratorById(SPWeb web, int id)
        {
            web.SiteAdministrators.RemoveByID(id);
        }

        // Not the site administrators collection: not reported.
        public void RemoveUser(SPUserCollection users, string loginName)
        {
            users.Remove(loginName);
        }
    }
}
