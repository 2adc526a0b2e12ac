/*
 * Checks the option store end to end: values written by Save come back from Load, and a damaged
 * settings file is replaced by its backup copy. The steps depend on one another through static
 * OptionManager state and one file in the data folder. The first Load fixes the backup folder,
 * Save writes the file that later Loads read, and the truncated write near the end forces the
 * fallback.
 */
using System;
using System.IO;
using Xunit;

namespace GTNExpertService.Tests
{
    public class OptionManagerTests
    {
        [Fact]
        public void SaveThenLoadReadsTheSameValuesAndADamagedFileFallsBackToTheBackup()
        {
            var folder = OptionManager.GetAppDataFolder();
            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), folder);
            var file = Path.Combine(folder, "appConfigServer.xml");
            // Loading a file that does not exist still sets the backup folder, which the next
            // assertion checks.
            OptionManager.Load(Path.Combine(folder, "absent.xml"));
            Assert.Equal(folder + @"\backup\", OptionManager.FolderBackup);

            OptionManager.ServerName = "127.0.0.1";
            // The ampersand, angle brackets, Cyrillic letters and apostrophe check that
            // XML-special and non-ASCII text survive the round trip.
            OptionManager.UrlSlots = "http://127.0.0.1:8395/?a=1&b=<2>";
            OptionManager.AdminPassword = "пароль'1";
            OptionManager.PeriodBackup = 7;
            OptionManager.Save();
            OptionManager.ServerName = null;
            OptionManager.AdminPassword = null;
            OptionManager.PeriodBackup = 0;

            OptionManager.Load();
            Assert.Equal("127.0.0.1", OptionManager.ServerName);
            Assert.Equal("пароль'1", OptionManager.AdminPassword);
            Assert.Equal(7, OptionManager.PeriodBackup);
            Assert.Equal("http://127.0.0.1:8395/?a=1&b=<2>", OptionManager.UrlSlots);
            // The saved file must not hold the password as plain text.
            Assert.DoesNotContain("пароль", File.ReadAllText(file));

            File.WriteAllText(file, "<configuration><appSettings><ServerName>");
            // Cleared so that a value seen after this Load can only have come from the backup.
            OptionManager.ServerName = null;
            OptionManager.Load();
            Assert.Equal("127.0.0.1", OptionManager.ServerName);
            Assert.Equal(7, OptionManager.PeriodBackup);
            Assert.True(File.Exists(Path.Combine(folder, "backup", "appConfigServerDamaged.xml")));
        }
    }
}
