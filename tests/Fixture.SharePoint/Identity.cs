/*
 * Sets the public impersonate field of an IdentitySettings it is handed; a null argument throws
 * NullReferenceException.
 */
namespace Fixture.SharePoint
{
    public class IdentitySettings
    {
        public bool impersonate;
    }

    public class IdentityWriter
    {
        public void StopImpersonating(IdentitySettings settings)
        {
            settings.impersonate = false;
        }

        // Set to true: not reported.
        public void Impersonate(IdentitySettings settings)
        {
            settings.impersonate = true;
        }
    }
}
