/*
 * Exercises UtilsL's INI-backed settings against a throwaway folder tree. The constructor points
 * ALLUSERSPROFILE and XDG_CONFIG_HOME into a fresh temp root. Start writes the all-users
 * CONFIG.INI with a chosen timestamp and raises FirstRun, and the next ConfigIniValue call is
 * expected to build or refresh the user CONFIG.INI under dataDir. Each fact then reads or writes
 * keys and checks both the returned value and the user file's text. The facts cover install and
 * reinstall by date, per-key fallbacks, in-place rewrites, the Monitor switch, the USB port rule
 * and cleanup of event and log files.
 */
using System;
using System.IO;
using UtilsLib;
using Xunit;

namespace UtilsLib.Tests
{
    // One class: these tests share ALLUSERSPROFILE, XDG_CONFIG_HOME and UtilsL.FirstRun.
    public class ConfigIniTests
    {
        /// <summary>
        /// Stamped on the all-users INI as its write time; the install is expected to copy it into
        /// the user INI as its long date plus short time.
        /// </summary>
        private static readonly DateTime InstallTime = new DateTime(2026, 1, 2, 3, 4, 0);
        /// <summary>
        /// xUnit builds a new instance for each fact, so each fact gets its own temp root, and the
        /// constructor re-points the environment variables at it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string cps;
        private readonly string dataDir;
        private readonly string userIni;

        public ConfigIniTests()
        {
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "user"));
            cps = Directory.CreateDirectory(Path.Combine(root, "cps")).FullName;
            // Built from the same root as XDG_CONFIG_HOME; the trailing separator matters because
            // ProgramData is expected to return exactly this string.
            dataDir = Path.Combine(root, "user", "EVTETEC\\CPS\\");
            userIni = Path.Combine(dataDir, "CONFIG.INI");
            // Only the all-users folder and the user root exist beforehand; the user INI under
            // dataDir appears only once the library writes it.
            Directory.CreateDirectory(Path.Combine(root, "EVTETEC\\CPS\\"));
            Directory.CreateDirectory(Path.Combine(root, "user"));
        }

        private void Start(string allUsersText, DateTime time)
        {
            var allUsersIni = Path.Combine(root, "EVTETEC\\CPS\\", "CONFIG.INI");
            File.WriteAllText(allUsersIni, allUsersText);
            // The time is set after writing, since the write itself would otherwise leave the
            // current time on the file.
            File.SetLastWriteTime(allUsersIni, time);
            // Raising FirstRun makes the next ConfigIniValue call repeat its startup handling of
            // the all-users INI.
            UtilsL.FirstRun = true;
        }

        [Fact]
        public void FirstRunInstallsAndLaterStartsRedoItOnlyForANewDate()
        {
            Start("CpsDir = " + cps + "\r\nUsbComPortNo =\t4\r\n\r\nHttpAddress=Example.Org\r\n", InstallTime);

            Assert.Equal("0880264", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TerminalId));
            var text = File.ReadAllText(userIni);
            Assert.StartsWith("InstallDate=" + InstallTime.ToLongDateString() + " " + InstallTime.ToShortTimeString() + "\r\n", text);
            Assert.Contains("CpsDir=" + cps + "\r\nUsbComPortNo=4\r\nHttpAddress=http://example.org\r\n", text);
            // Keys absent from the all-users INI are expected to get defaults, such as IpPort
            // 6900.
            Assert.Contains("IpPort=6900\r\n", text);
            Assert.Contains("CompanionId=Not Selected\r\n", text);
            Assert.EndsWith("TerminalId=0880264\r\nTranStepsAddress=0\r\n", text);

            // After this user change a restart with a new date follows: TerminalId is expected to
            // survive, while UsbComPortNo, now absent from the all-users INI, reads 0 and
            // HttpAddress=a.org is stored as 0.
            UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TerminalId, "1234567");
            Start("CpsDir=" + cps + "\r\nHttpAddress=a.org\r\n", InstallTime.AddDays(1));
            Assert.Equal("1234567", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TerminalId));
            Assert.Contains("HttpAddress=0\r\n", File.ReadAllText(userIni));
            Assert.Equal("0", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.UsbComPortNo));

            UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpPort, "7000");
            // Same date as the previous start, so the 7000 written just before is expected to
            // stay.
            Start("CpsDir=" + cps + "\r\n", InstallTime.AddDays(1));
            Assert.Equal("7000", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpPort));
        }

        [Fact]
        public void ReadingFallsBackPerKey()
        {
            var ecr = Path.Combine(root, "ecr");
            Start("CpsDir=" + cps + "\r\nEcrDir=" + ecr + "\r\nWithEvtetecPaymentService=2\r\nIpAddress=localhost\r\nLogArchiveDays=0\r\nHttpAddress=https://a.org\r\n", InstallTime);

            // The extra argument is combined onto the directory, giving cps/Log.
            Assert.Equal(Path.Combine(cps, "Log"), UtilsL.ConfigIniValue(UtilsL.ConfigIniType.CpsDir, "Log"));
            // EcrDir names a folder that does not exist, so the value comes back with a Not found
            // suffix instead of the bare path.
            Assert.Equal(ecr + ". Not found!", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.EcrPath));
            Directory.Delete(cps);
            Assert.Equal(cps + ". Not found!", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.CpsDir));
            Assert.Equal(dataDir, UtilsL.ConfigIniValue(UtilsL.ConfigIniType.ProgramData));
            Assert.Equal("1", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.WithEvtetecPaymentService));
            Assert.Equal("127.0.0.1", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpAddress));
            Assert.Equal("1", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.LogArchiveDays));
            Assert.Equal("https://a.org", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.HttpAddress));

            // With the user INI gone and FirstRun not raised again, IpPort reads 0 rather than its
            // install default, while ProgramData still resolves.
            File.Delete(userIni);
            Assert.Equal("0", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpPort));
            Assert.Equal(Path.Combine(dataDir, "Log"), UtilsL.ConfigIniValue(UtilsL.ConfigIniType.ProgramData, "Log"));
        }

        [Fact]
        public void ChangingRewritesTheKey()
        {
            Start("CpsDir=" + cps + "\r\nIpPort=6901\r\nHttpPort=8080\r\n", InstallTime);

            // Only this line is expected to change; HttpPort stays directly after it.
            UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpPort, "7000");

            var text = File.ReadAllText(userIni);
            Assert.Contains("IpPort=7000\r\nHttpPort=8080\r\n", text);
            Assert.Equal("7000", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.IpPort));
        }

        [Fact]
        public void MonitorRenamesRbaAndGatesTranStepsAddress()
        {
            var rba = Path.Combine(cps, "Rba.exe");
            File.WriteAllText(rba, "rba");
            // Monitor=0 is expected to rename Rba.exe in the CPS folder to Rba.exe_, and setting
            // Monitor to 1 to rename it back.
            Start("CpsDir=" + cps + "\r\nMonitor=0\r\n", InstallTime);

            Assert.Equal("0", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.Monitor));
            Assert.False(File.Exists(rba));
            Assert.True(File.Exists(rba + "_"));
            // While Monitor is 0, a requested TranStepsAddress of 5 is expected to be stored as 0;
            // once Monitor is 1 the same request sticks.
            UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TranStepsAddress, "5");
            Assert.Contains("TranStepsAddress=0\r\n", File.ReadAllText(userIni));

            Assert.Equal("1", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.Monitor, "1"));
            Assert.True(File.Exists(rba));
            Assert.False(File.Exists(rba + "_"));
            UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TranStepsAddress, "5");
            Assert.Equal("5", UtilsL.ConfigIniValue(UtilsL.ConfigIniType.TranStepsAddress));
        }

        [Fact]
        public void GetUsbPortFollowsTheService()
        {
            // With the service flag at 1, GetUsbPort is expected to return true and port 0
            // regardless of UsbComPortNo=4.
            Start("CpsDir=" + cps + "\r\nWithEvtetecPaymentService=1\r\nUsbComPortNo=4\r\n", InstallTime);

            Assert.True(UtilsL.GetUsbPort(out var port));
            Assert.Equal("0", port);

            // Editing the file directly shows the next call reads the flag from disk: flag 0 gives
            // false and the configured port 4.
            File.WriteAllText(userIni, File.ReadAllText(userIni).Replace("WithEvtetecPaymentService=1", "WithEvtetecPaymentService=0"));
            Assert.False(UtilsL.GetUsbPort(out port));
            Assert.Equal("4", port);
        }

        [Fact]
        public void DeleteOnStartAndOnCloseDeletesTheEventAndLogFiles()
        {
            Start("CpsDir=" + cps + "\r\n", InstallTime);
            // Event files and log files in both the user data folder and the CPS folder; Other.dat
            // in CPS/Log is the control that must remain.
            string[] files =
            {
                Path.Combine(dataDir, "TransactionStep.event"),
                Path.Combine(dataDir, "TransactionAbort.event"),
                Path.Combine(dataDir, "LogTransaction", "LastSuccess.dat"),
                Path.Combine(dataDir, "LogTransaction", "AttentionRequired.dat"),
                Path.Combine(dataDir, "LogTransaction", "LastNotifierMsg.txt"),
                Path.Combine(cps, "LastNotifierMsg.txt"),
                Path.Combine(cps, "Log", "LastSuccess.dat"),
                Path.Combine(cps, "Log", "AttentionRequired.dat")
            };
            var kept = Path.Combine(cps, "Log", "Other.dat");
            Directory.CreateDirectory(Path.Combine(dataDir, "LogTransaction"));
            Directory.CreateDirectory(Path.Combine(cps, "Log"));
            foreach (var file in files) File.WriteAllText(file, "x");
            File.WriteAllText(kept, "x");

            UtilsL.DeleteOnStartAndOnClose();

            Assert.All(files, file => Assert.False(File.Exists(file)));
            Assert.True(File.Exists(kept));
        }
    }
}
