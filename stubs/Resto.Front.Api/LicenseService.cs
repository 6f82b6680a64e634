// Stand-in for the host terminal's licence service. It can't be had here, so it refuses every module.
namespace Resto.Front.Api
{
    public static class LicenseService
    {
        public static bool IsLicensed(int moduleId) => false;
    }
}
