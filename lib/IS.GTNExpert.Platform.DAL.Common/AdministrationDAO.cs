using System;
using System.IO;

namespace IS.GTNExpert.Platform.DAL.Common
{
    public static class AdministrationDAO
    {
        /// <summary>
        /// The "Гостехнадзор Эксперт" folder under the local application data folder, created on
        /// first use; the same folder as OptionManager.GetAppDataFolder.
        /// </summary>
        public static string GetAppDataFolder()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Гостехнадзор Эксперт";

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }
    }
}
