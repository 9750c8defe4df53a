using System;
using System.IO;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Localization;
using Newtonsoft.Json;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Licenses
{
    public class LicenseManager
    {
        /// <summary>
        /// حصول معرف عتاد التشغيل 
        /// </summary>
        /// <returns>كود معرف عتاد التشغيل</returns>
        public static event Func<string> GetHidHandler;
        /// <summary>
        /// الحصول على بيانات الترخيص من الخادم
        /// </summary>
        public static event Func<string> GetLicInfoHandler;
        /// <summary>
        /// Whether this system is host or not
        /// </summary>
        public static bool IsHost = false;

        /// <summary>
        /// The relative license directory
        /// </summary>
        /// <returns>a string that represent the relative license directory</returns>
        static string GetLicenseDirectory(){
            // The folder is shared by all users of the machine, so every account sees the same
            // license file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prisanix");
        }
        /// <summary>
        /// The full name for the license file name
        /// </summary>
        /// <returns>The full path for the license file for the current session</returns>
        static string GetLicensePath(){
            // Host and client keep separate files in the same folder. Changing IsHost switches
            // which file is checked and written.
            return Path.Combine(GetLicenseDirectory(), IsHost ? "Host2.license" : "License2.license");
        }
        /// <summary>
        /// Determines if this machine has a license or not
        /// </summary>
        /// <returns>true if this machine is licensed</returns>
        public static bool IsLicensed(){
            // Only checks that the file exists. Its contents are not read or validated here.
            return File.Exists(GetLicensePath());
        }

        /// <summary>
        /// Copies a license file from a file name to the default license file
        /// </summary>
        /// <param name="fromFileName"></param>
        /// <exception cref="Prisanix.Core.PrisanixException"></exception>
        public static void SaveLicense(String fromFileName){
            // Assure the directory is existed
            if (!Directory.Exists(GetLicenseDirectory())){
                Directory.CreateDirectory(GetLicenseDirectory());
            }
            String licPath = GetLicensePath();
            // Delete the previous file if it is existed
            if (File.Exists(licPath)){
                // The old file is removed first because File.Copy without overwrite throws when
                // the target exists.
                try{
                    File.Delete(licPath);
                }
                catch (Exception e){
                    // The caller gets only the localized message, without the underlying IO error.
                    throw new PrisanixException(LocalHelper.GetLocalString("#License/UnableToDeleteOldLicenseFile"));
                }
            }

            File.Copy(fromFileName, licPath);
        }

        public static void SaveLicense(Byte[] licenseData){
            // Assure the directory is existed
            if (!Directory.Exists(GetLicenseDirectory())){
                Directory.CreateDirectory(GetLicenseDirectory());
            }
            String licPath = GetLicensePath();
            // Delete the previous file if it is existed
            if (File.Exists(licPath)){
                try{
                    File.Delete(licPath);
                }
                catch (Exception e){
                    throw new PrisanixException(LocalHelper.GetLocalString("#License/UnableToDeleteOldLicenseFile"));
                }
            }

            File.WriteAllBytes(licPath, licenseData);
        }

        /// <summary>
        /// حصول معرف عتاد التشغيل 
        /// </summary>
        /// <returns></returns>
        public static String GetHid(){
            // Returns null when no handler is subscribed. With several subscribers, only the last
            // one's return value is kept.
            return GetHidHandler?.Invoke();
        }

        /// <summary>
        /// حصول بيانات الترخيص من الخادم
        /// </summary>
        /// <returns></returns>
        public static String GetLicenseInfo(){
            // Returns null when no handler is subscribed. With several subscribers, only the last
            // result is returned.
            return GetLicInfoHandler?.Invoke();
        }
    }
}
