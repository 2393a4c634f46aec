/*
 * Keeps device credentials for CRM Online in one XML file under the machine-wide common documents
 * folder. Register gets a new device identity and writes its user name and password there.
 * GetRegistrationInformation reads the file back and registers first when it is missing.
 * Unregister deletes the file.
 */
using System;
using System.IO;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Microsoft.Crm.Services.Utility;

namespace Renlerio.MSCrm.Core.Sdk.Crm50
{
    public static class DeviceRegistration
    {
        private static string getDeviceInfoFileName()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            return Path.Combine(folder, @"Renlerio\DeviceInfo.xml");
        }

        public static bool IsRegistered
        {
            // Only the file's existence counts; its content isn't read or checked.
            get { return File.Exists(getDeviceInfoFileName()); }
        }

        public static void Register()
        {
            // This static flag is set before registering and stays set for any later
            // DeviceIdManager use in the process.
            DeviceIdManager.SkipPersistToFile = true;
            var deviceCreds = DeviceIdManager.RegisterDevice(Guid.NewGuid());

            var crmDeviceInfo = new CrmDeviceInfo
            {
                Id = deviceCreds.UserName.UserName,
                Password = deviceCreds.UserName.Password
            };
            // Creates the Renlerio folder when it is missing and does nothing if it exists.
            // File.Create then replaces any earlier file.
            new FileInfo(getDeviceInfoFileName()).Directory.Create();
            using (var stream = File.Create(getDeviceInfoFileName()))
            {
                Serializer.ToXml(crmDeviceInfo, stream, false);
            }
        }

        public static void Unregister()
        {
            // Gives no error when the file is already gone, but a missing folder throws.
            File.Delete(getDeviceInfoFileName());
        }

        public static CrmDeviceInfo GetRegistrationInformation()
        {
            try
            {
                var filePath = getDeviceInfoFileName();
                var fi = new FileInfo(filePath);
                if (!fi.Exists)
                {
                    Register();
                    // A fresh FileInfo is needed because FileInfo caches the Exists state from the
                    // first check.
                    fi = new FileInfo(filePath);
                }

                using (var fileStream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return Serializer.FromXml<CrmDeviceInfo>(fileStream);
                }
            }
            catch (Exception exception)
            {
                Log.WriteException(exception, "Unable to retrieve CRM Online registration information.");
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
