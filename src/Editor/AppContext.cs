using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Application-wide services: the user's data folder, the registry location, temporary file
    /// names, the application icon and the licence texts.
    /// </summary>
    internal static class AppContext
    {
        private const string PRODUCT_FOLDER = "RALRAREX";
        private const string PRODUCT_NAME = "Editor";

        private static int _tempFileCounter;

        /// <summary>
        /// Folder of the product under the user's local application data; created when missing.
        /// </summary>
        public static string LocalUserDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PRODUCT_FOLDER, PRODUCT_NAME);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Path of the product's registry key named <paramref name="name"/> under HKEY_CURRENT_USER.
        /// </summary>
        public static string GetRegistryKey(string name)
        {
            return @"Software\" + PRODUCT_FOLDER + @"\" + PRODUCT_NAME + @"\" + name;
        }

        /// <summary>
        /// A path in the temporary folder that no file uses, named after
        /// <see cref="AppConstant.TEMP_FILE_NAME_PATTERN"/>, e.g. "~Untitled1~".
        /// </summary>
        public static string GenerateUniqueTempFileName()
        {
            string path;
            do
            {
                path = Path.Combine(Path.GetTempPath(), string.Format(AppConstant.TEMP_FILE_NAME_PATTERN, "Untitled" + (++_tempFileCounter)));
            }
            while (File.Exists(path) || Directory.Exists(path));
            return path;
        }

        public static Icon GetApplicationIcon()
        {
            return Properties.Resources.IconApplication;
        }

        /// <summary>
        /// The RTF text of the agreement of <paramref name="license"/>, an embedded resource named
        /// after the licence.
        /// </summary>
        public static string LoadLicenseAgreement(string license)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AppConstant.RESOURCE_PREFIX + license + ".rtf"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
