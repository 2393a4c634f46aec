// Stand-in for Microsoft's Live ID device registration sample (DeviceIdManager): the real class
// registers a device with the Windows Live sign-in service, which is not rebuilt here. This
// replacement only hands out generated device credentials, as the sample's callers expect.
using System;
using System.ServiceModel.Description;

namespace Microsoft.Crm.Services.Utility
{
    public static class DeviceIdManager
    {
        private const string DevicePrefix = "11";

        public static bool SkipPersistToFile { get; set; }

        public static ClientCredentials RegisterDevice(Guid applicationId)
        {
            var credentials = new ClientCredentials();
            credentials.UserName.UserName = DevicePrefix + Guid.NewGuid().ToString("N").Substring(0, 18);
            credentials.UserName.Password = Guid.NewGuid().ToString("N");
            return credentials;
        }
    }
}
