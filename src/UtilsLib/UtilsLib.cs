/*
 * Reads and writes a per-user CONFIG.INI of key=value lines, and offers small helpers for files
 * and strings. The first settings lookup in a process runs GetDataDirectory, which syncs the
 * per-user file from the all-users copy and fills in defaults. After that, each ConfigIniValue
 * call rereads the file, normalizes it with PrepareConfigIni and pulls one key out with
 * GetStringBetweenTwoStrings. It then applies a per-key default, or writes the new value passed as
 * the suffix. MyFileDelete and MoveCopyFile report failure as a message string, with "" meaning
 * success, and the static FirstRun flag is the only shared state.
 */
using System;
using System.IO;

namespace UtilsLib
{
    public class UtilsL
    {
        /// <summary>
        /// Cleared by the first GetDataDirectory call, so the all-users sync is attempted once per
        /// process. It is public, so other code can set it true again to force another sync.
        /// </summary>
        public static bool   FirstRun = true;
        /// <summary>
        /// Each member picks one branch of the switch in ConfigIniValue.
        /// </summary>
        public enum ConfigIniType
        {
            CpsDir,
            /// <summary>
            /// Reads the EcrDir key, not a key with this member's name.
            /// </summary>
            EcrPath,
            //In CONFIG.INI
            ProgramData,  //Not read from CONFIG.INI and never stored there, it reads another value if suffix isn't empty
            WithEvtetecPaymentService,
            UsbComPortNo,
            CompanionId,
            IpAddress,
            IpPort,
            TimeoutSocket,
            TerminalId,
            LogEnable,
            LogArchiveDays,
            HttpAddress,
            HttpPort,
            WithCardoService,
            Monitor,
            IdleSwipe,
            /// <summary>
            /// Read through ConfigIniValue only while Monitor is 1.
            /// </summary>
            TranStepsAddress,
            InstallDate    //Only saved on CPS install/upgrade
        }

        /// <summary>
        /// Clears the given bits with AND-NOT, e.g. ReadOnly|Archive minus ReadOnly leaves Archive.
        /// </summary>
        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Does nothing if the file is absent or already writable.
        /// </summary>
        private static void RemoveReadOnly(string path)
        {
            if (File.Exists(path))
            {
                var attr = File.GetAttributes(path);

                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attr = RemoveAttribute(attr, FileAttributes.ReadOnly);
                    File.SetAttributes(path, attr);
                }
            }
        }

        /// <summary>
        /// Returns "" when the file was deleted or was never there, and a bulleted message
        /// otherwise; it never throws. If the file survives the first delete, the read-only flag is
        /// cleared and the delete is tried once more.
        /// </summary>
        public static string MyFileDelete(string dst)
        {
            string res = "";
            try
            {
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                    if (File.Exists(dst))
                    {
                        RemoveReadOnly(dst);
                        File.Delete(dst);
                        if (File.Exists(dst))
                            res = "• The delete action can't be completed because the file \"" + dst + "\" is open in other process!";
                    }
                }
                    
                    
            }
            catch (Exception e)
            {
                res = "• The delete process failed: " + e.Message;
            }
            return res;
        }

        /// <summary>
        /// Returns "" on success or a bulleted message, never throwing. The destination is deleted
        /// first, so a locked or undeletable target stops the operation before any copy or move.
        /// With copy false the source is moved, and the result is checked by confirming the source
        /// is gone.
        /// </summary>
        public static string MoveCopyFile(string src, string dst, bool copy = true)
        {
            string res;
            try
            {
                // A missing source skips the delete and leaves the destination untouched.
                res = File.Exists(src) ? MyFileDelete(dst) : "• File \"" + src + "\" does not exist!";

                if (res == "")
                {
                    if (copy) File.Copy(src, dst, true);
                    else
                    {
                        File.Move(src, dst);
                        if (File.Exists(src))
                            res = "• The original file \"" + src + "\" still exists, which is unexpected.";
                    }
                }
            }
            catch (Exception e)
            {
                res = "• The process failed: " + e.Message;
            }
            // Runs only when every step reported success, as a last check that the destination
            // really exists.
            if (res == "" && !File.Exists(dst))
                res = "• File \"" + dst + "\" does not exist yet!";

            return res;
        }

        /// <summary>
        /// Repeats Replace until the text stops changing, so runs collapse fully: "a   =1" with "
        /// =" becomes "a=1" after three passes, where a single Replace would leave "a  =1".
        /// </summary>
        public static string ReplaceAll(string str, string from, string to)
        {
            while (true)
            {
                var res = str.Replace(from, to);
                if (res == str) return str;
                str = res;
            }
        }

        /// <summary>
        /// Returns true when the payment-service flag reads 1, and then reports port "0" without
        /// reading UsbComPortNo. Each call rereads CONFIG.INI once or twice.
        /// </summary>
        public static bool GetUsbPort(out string usbComPortNo)
        {
            var withEvtetecPaymentService = ConfigIniValue(ConfigIniType.WithEvtetecPaymentService) == "1";
            usbComPortNo = withEvtetecPaymentService ? "0" : ConfigIniValue(ConfigIniType.UsbComPortNo);

            return withEvtetecPaymentService;
        }

        /// <summary>
        /// Traced example: "IpPort =\t6900 " becomes "IpPort = 6900 ", then "IpPort= 6900 ", then
        /// "IpPort=6900 ", and after the appended CRLF and trailing-space pass it ends as
        /// "IpPort=6900\r\n".
        /// </summary>
        private static void PrepareConfigIni(ref string configIniText)
        {
            // Remove important characters near = 
            configIniText = configIniText.Replace("\t", " ");
            configIniText = ReplaceAll(configIniText, " =", "=");
            configIniText = ReplaceAll(configIniText, "= ", "=");
            // The added CRLF makes the last line end in "\r", which the lookups use as their
            // terminator; the next step then removes any blank lines this creates.
            configIniText += "\r\n";
            configIniText = ReplaceAll(configIniText, "\r\n\r\n", "\r\n");
            configIniText = ReplaceAll(configIniText, " \r\n" ,"\r\n");
        }

        /// <summary>
        /// Returns the per-user data folder path with a trailing separator. configIniText is filled
        /// only when the first-run branch reads or rebuilds the file; otherwise it is "", and the
        /// caller must read the file itself.
        /// </summary>
        private static string GetDataDirectory(out string configIniText)
        {
            var result = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            result = Path.Combine(result, "EVTETEC\\CPS\\");

            configIniText = "";
            if (FirstRun)
            {
                // Cleared before any early return, so a missing all-users folder is not checked
                // again in this process.
                FirstRun = false; //Start with false because it only runs once
                var allUsersPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
                if (allUsersPath == null) allUsersPath = "c:\\Users\\All Users";
                allUsersPath = Path.Combine(allUsersPath, "EVTETEC\\CPS\\");

                if (!Directory.Exists(allUsersPath))
                    return result;

                var srcConfigIni = Path.Combine(allUsersPath, "CONFIG.INI");
                if (!Directory.Exists(result))
                    Directory.CreateDirectory(result); //Create it if not exist

                var dstConfigIni = Path.Combine(result, "CONFIG.INI");
                // The source file's last write time, formatted as text, acts as the install stamp
                // that the InstallDate line is compared with.
                var installDate = File.GetLastWriteTime(srcConfigIni);
                var installDateString = installDate.ToLongDateString() + " " + installDate.ToShortTimeString();
                var installNeeded = !File.Exists(dstConfigIni);
                // Default terminal id, kept only when no earlier per-user file exists to take it
                // from.
                var foundTerminalId = "0880264";
                if (!installNeeded)
                {
                    configIniText = File.ReadAllText(dstConfigIni);
                    // The terminal id is taken from the existing per-user file before that file
                    // may be overwritten, so it survives a reinstall.
                    foundTerminalId = GetStringBetweenTwoStrings(configIniText, "TerminalId=", "\r");
                    var foundInstallDateString = GetStringBetweenTwoStrings(configIniText, "InstallDate=", "\r");
                    // The file is rebuilt when its InstallDate line differs from the current
                    // stamp, or the line is missing.
                    installNeeded = foundInstallDateString != installDateString;
                }

                if (installNeeded)
                {
                    // The returned message is ignored. If the source is missing, configIniText
                    // keeps the old per-user text, or "" when there was none.
                    MoveCopyFile(srcConfigIni, dstConfigIni); // Copy 'CONFIG.INI' from all users data directory to local data directory
                    if (File.Exists(dstConfigIni)) //Always true after being copied only
                        configIniText = File.ReadAllText(dstConfigIni);

                    PrepareConfigIni(ref configIniText);

                    // Prepended after normalizing, so the stamp sits on the first line.
                    configIniText = "InstallDate=" + installDateString + "\r\n" + configIniText;

                    // Each missing key gets a default line appended. The check is a plain
                    // substring test, so any occurrence of the key text counts as present.
                    if (!configIniText.Contains("CpsDir="))
                        configIniText += "CpsDir=c:\\Evtetec\\EvtetecPaymentService" + "\r\n";
                    if (!configIniText.Contains("EcrDir="))
                        configIniText += "EcrDir=C:\\Program Files (x86)\\Evtetec\\ECR" + "\r\n";
                    if (!configIniText.Contains("UsbComPortNo="))
                        configIniText += "UsbComPortNo=0" + "\r\n";
                    if (!configIniText.Contains("WithEvtetecPaymentService="))
                        configIniText += "WithEvtetecPaymentService=0" + "\r\n";
                    if (!configIniText.Contains("LogArchiveDays="))
                        configIniText += "LogArchiveDays=2" + "\r\n";
                    if (!configIniText.Contains("LogEnable="))
                        configIniText += "LogEnable=1" + "\r\n";
                    if (!configIniText.Contains("IpPort="))
                        configIniText += "IpPort=6900" + "\r\n";
                    if (!configIniText.Contains("CompanionId="))
                        configIniText += "CompanionId=Not Selected" + "\r\n";
                    if (!configIniText.Contains("IpAddress="))
                        configIniText += "IpAddress=127.0.0.1" + "\r\n";
                    if (!configIniText.Contains("TimeoutSocket="))
                        configIniText += "TimeoutSocket=60" + "\r\n";
                    if (!configIniText.Contains("WithCardoService="))
                        configIniText += "WithCardoService=1" + "\r\n";
                    if (!configIniText.Contains("Monitor="))
                        configIniText += "Monitor=0" + "\r\n";
                    if (!configIniText.Contains("IdleSwipe="))
                        configIniText += "IdleSwipe=0" + "\r\n";
                    if (!configIniText.Contains("HttpPort="))
                        configIniText += "HttpPort=80" + "\r\n";

                    if (configIniText.Contains("HttpAddress="))
                    {
                        var httpAddress = GetStringBetweenTwoStrings(configIniText, "HttpAddress=", "\r");
                        var newHttpAddress = httpAddress.ToLower();
                        if (httpAddress.Length < 7) newHttpAddress = "0";
                        else if (!newHttpAddress.Contains("://")) newHttpAddress = "http://" + newHttpAddress;

                        configIniText = configIniText.Replace("HttpAddress=" + httpAddress, "HttpAddress=" + newHttpAddress);
                    }
                    else configIniText += "HttpAddress=0" + "\r\n";

                    // Always appended, so the remembered terminal id or the default is written as
                    // a line of its own.
                    configIniText += "TerminalId=" + foundTerminalId + "\r\n";
                    var newMonitorStatus = configIniText.Contains("Monitor=1") ? "1" : "0";
                    // TranStepsAddress starts out mirroring Monitor: "1" when the text contains
                    // Monitor=1, else "0".
                    configIniText += "TranStepsAddress=" + newMonitorStatus + "\r\n";

                    // A failed write is ignored; the rebuilt text is still returned and used for
                    // this call.
                    try {
                        File.WriteAllText(dstConfigIni, configIniText);
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// The suffix has two roles. For CpsDir and ProgramData it is a relative path to append;
        /// for the settable keys, a non-empty suffix that differs from the stored value is written
        /// to the file. A write saves the whole normalized text, so the file's spacing is
        /// normalized too. The value returned in that case is the one read before the write, and
        /// the per-key default is skipped; Monitor is the exception and returns the suffix.
        /// </summary>
        public static string ConfigIniValue(ConfigIniType type, string suffix = "")
        {
            string configIniText;
            var result = GetDataDirectory(out configIniText);
            var configIniPath = Path.Combine(result, "CONFIG.INI");

            try
            {
                // Only reached when the first-run sync did not already supply the text; a missing
                // file throws into the catch below.
                if (configIniText == "")
                    configIniText = File.ReadAllText(configIniPath);

                PrepareConfigIni(ref configIniText);

                suffix = suffix.Trim();

                switch (type)
                {
                    case ConfigIniType.InstallDate:
                        result = GetStringBetweenTwoStrings(configIniText, "InstallDate=", "\r");
                        break;
                    case ConfigIniType.EcrPath:
                        result = GetStringBetweenTwoStrings(configIniText, "EcrDir=", "\r");
                        // A missing folder is not an error: the path comes back with ". Not
                        // found!" appended, and an empty EcrDir gives just ". Not found!".
                        if (!Directory.Exists(result))
                            result += ". Not found!";
                        break;
                    case ConfigIniType.CpsDir:
                        result = GetStringBetweenTwoStrings(configIniText, "CpsDir=", "\r");
                        if (!Directory.Exists(result))
                            result += ". Not found!";
                        // The suffix is combined onto the path even when it carries the Not found
                        // marker.
                        if (suffix != "")
                            result = Path.Combine(result, suffix);
                        break;
                    case ConfigIniType.ProgramData:
                        // Needs no file content: result still holds the data folder from
                        // GetDataDirectory.
                        if (suffix != "")
                            result = Path.Combine(result, suffix);
                        break;
                    case ConfigIniType.WithEvtetecPaymentService:
                        result = GetStringBetweenTwoStrings(configIniText, "WithEvtetecPaymentService=", "\r");
                        if (result == "")
                            result = "0";
                        if (result != "0")
                            result = "1"; //Result = 2 also Evtetec payment
                        break;
                    // Same pattern as the keys below: read the value, write the suffix if it
                    // differs, otherwise return the stored value or "0" via the final fallback.
                    case ConfigIniType.UsbComPortNo:
                        result = GetStringBetweenTwoStrings(configIniText, "UsbComPortNo=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("UsbComPortNo=" + result, "UsbComPortNo=" + suffix));
                        break;
                    case ConfigIniType.CompanionId:
                        result = GetStringBetweenTwoStrings(configIniText, "CompanionId=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("CompanionId=" + result, "CompanionId=" + suffix));
                        break;
                    case ConfigIniType.IpAddress:
                        result = GetStringBetweenTwoStrings(configIniText, "IpAddress=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("IpAddress=" + result, "IpAddress=" + suffix));
                        else if (result == "" || !result.Contains(".")) result = "127.0.0.1";
                        break;
                    case ConfigIniType.IpPort:
                        result = GetStringBetweenTwoStrings(configIniText, "IpPort=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("IpPort=" + result, "IpPort=" + suffix));
                        else if (result == "") result = "6900";
                        break;
                    case ConfigIniType.LogEnable:
                        result = GetStringBetweenTwoStrings(configIniText, "LogEnable=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("LogEnable=" + result, "LogEnable=" + suffix));
                        else
                        {
                            // Normalized to a flag: empty gives 0, and any other non-zero text
                            // such as 5 gives 1.
                            if (result == "") result = "0";
                            if(result != "0") result = "1";
                        }
                        break;
                    case ConfigIniType.LogArchiveDays:
                        result = GetStringBetweenTwoStrings(configIniText, "LogArchiveDays=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("LogArchiveDays=" + result, "LogArchiveDays=" + suffix));
                        else if (result == "" || result == "0") result = "1";
                        break;
                    case ConfigIniType.TimeoutSocket:
                        result = GetStringBetweenTwoStrings(configIniText, "TimeoutSocket=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("TimeoutSocket=" + result, "TimeoutSocket=" + suffix));
                        else if (result == "") result = "60";
                        break;
                    case ConfigIniType.WithCardoService:
                        result = GetStringBetweenTwoStrings(configIniText, "WithCardoService=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("WithCardoService=" + result, "WithCardoService=" + suffix));
                        else if (result == "") result = "0";
                        break;
                    case ConfigIniType.Monitor:
                        var cpsDir = GetStringBetweenTwoStrings(configIniText, "CpsDir=", "\r");
                        // The executable is enabled or disabled by renaming it: the disabled name
                        // adds a trailing underscore.
                        var rbaExe = Path.Combine(cpsDir, "Rba.exe");
                        var disabledRbaExe = rbaExe + "_";
                        result = GetStringBetweenTwoStrings(configIniText, "Monitor=", "\r");
                        if (suffix != "" && result != suffix)
                        {
                            File.WriteAllText(configIniPath, configIniText.Replace("Monitor=" + result, "Monitor=" + suffix));
                            if(suffix == "1")
                                MoveCopyFile(disabledRbaExe, rbaExe, false);
                            result = suffix;
                        }
                        else
                        {
                            if (result == "") result = "0";
                        }
                        // Runs on every read or write that ends with 0, not only on a change.
                        // While the executable exists under its normal name it is renamed away,
                        // and MoveCopyFile first deletes any older disabled copy.
                        if (result == "0")
                            MoveCopyFile(rbaExe, disabledRbaExe, false);
                        break;
                    case ConfigIniType.TranStepsAddress:
                        result = GetStringBetweenTwoStrings(configIniText, "Monitor=", "\r");
                        // When Monitor is not 1, the Monitor value itself is returned, and an
                        // empty one becomes "0" below.
                        if (result == "1")//Only write when 'Monitor' enabled
                        {
                            result = GetStringBetweenTwoStrings(configIniText, "TranStepsAddress=", "\r");
                            if (suffix != "" && result != suffix)
                                File.WriteAllText(configIniPath, configIniText.Replace("TranStepsAddress=" + result, "TranStepsAddress=" + suffix));
                            else if (result == "") result = "0";
                        }
                        break;
                    case ConfigIniType.IdleSwipe:
                        result = GetStringBetweenTwoStrings(configIniText, "IdleSwipe=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("IdleSwipe=" + result, "IdleSwipe=" + suffix));
                        else if (result == "") result = "0";
                        break;
                    case ConfigIniType.HttpAddress:
                        result = GetStringBetweenTwoStrings(configIniText, "HttpAddress=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("HttpAddress=" + result, "HttpAddress=" + suffix));
                        else if (!result.Contains("://") || result.Length < 7) result = "0";
                        break;
                    case ConfigIniType.HttpPort:
                        result = GetStringBetweenTwoStrings(configIniText, "HttpPort=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("HttpPort=" + result, "HttpPort=" + suffix));
                        else if (result == "" || result == "0") result = "80";
                        break;
                    case ConfigIniType.TerminalId:
                        result = GetStringBetweenTwoStrings(configIniText, "TerminalId=", "\r");
                        if (suffix != "" && result != suffix)
                            File.WriteAllText(configIniPath, configIniText.Replace("TerminalId=" + result, "TerminalId=" + suffix));
                        else if (result.Length < 7) result = "0880264";
                        break;
                }
                // The literal is backslash followed by slash, so "C:\/dir" comes back as "C:\dir".
                result = result.Replace("\\/", "\\");
                if (result == "") result = "0"; //Cancel option for all
            }
            catch
            {
                // If the text had been read, result keeps whatever it held when the exception
                // occurred, which may still be the data folder path.
                if (configIniText == "") //CONFIG.INI missing or unreadable: no setting, only the data directory
                    result = type == ConfigIniType.ProgramData ? Path.Combine(result, suffix.Trim()) : "0";
            }

            return result;
        }

        /// <summary>
        /// With a one-character terminator other than a space, the terminator is appended to the
        /// text so the last key still matches: in "A=5\r\nB=6" with "B=" and "\r" this returns "6".
        /// Other terminators are searched from the start of the whole text. The default "&lt;/"
        /// turns "&lt;Tag&gt;" into "&lt;/Tag&gt;". An end found before the start yields "".
        /// Matching is ordinal and uses the first occurrence of strFrom.
        /// </summary>
        public static string GetStringBetweenTwoStrings(string str, string strFrom, string strTo = "</")
        {
            var res = ""; 
            var startIndex = str.IndexOf(strFrom, StringComparison.Ordinal);

            if (startIndex != -1)
            {
                if (strTo != " " && strTo.Length == 1)
                {
                    str += strTo;
                    res = str.Substring(startIndex + strFrom.Length);
                    res = res.Substring(0, res.IndexOf(strTo, StringComparison.Ordinal));

                }
                else
                {
                    if (strTo == "</") strTo = strFrom.Replace("<", strTo);
                    var endIndex = str.IndexOf(strTo, StringComparison.Ordinal);
                    if (endIndex > startIndex)
                        res = str.Substring(startIndex + strFrom.Length, endIndex - startIndex - strFrom.Length).Replace("\r", "").Replace("\n", "");
                }
            }
            return res.Trim();
        }

        public static bool CheckIp4Valid(string strIp)
        {

            var sections = strIp.Split('.');
            if (sections.Length != 4) return false;

            foreach (var section in sections)
            {
                // The length cap rejects long sections such as "0001" even though they would
                // parse.
                if (section.Length > 3) return false;
                if(section=="") return false;

                int val;
                if (!int.TryParse(section, out val)) return false;
                if (val < 0 || val > 255) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 for empty or unparsable text: "007" gives 7, "000" trims to "" and gives 0,
        /// and "12a" gives 0.
        /// </summary>
        public static int NumberString(string str)
        {
            var result = 0;
            str = str.Trim().TrimStart('0');
            if (str != "") int.TryParse(str, out result);
            return result;
        }

        /// <summary>
        /// Clears event and status files in the data folder and its LogTransaction subfolder, and
        /// in the CpsDir folder and its Log subfolder. Absent files are skipped and failure
        /// messages are ignored. If CpsDir is missing, its path carries ". Not found!", so those
        /// deletes find nothing.
        /// </summary>
        public static void DeleteOnStartAndOnClose()
        {
            var path = ConfigIniValue(ConfigIniType.ProgramData);
            MyFileDelete(Path.Combine(path, "TransactionStep.event"));
            MyFileDelete(Path.Combine(path, "TransactionAbort.event"));

            path = Path.Combine(path, "LogTransaction");
            MyFileDelete(Path.Combine(path, "LastSuccess.dat"));
            MyFileDelete(Path.Combine(path, "AttentionRequired.dat"));
            MyFileDelete(Path.Combine(path, "LastNotifierMsg.txt"));

            path = ConfigIniValue(ConfigIniType.CpsDir);
            MyFileDelete(Path.Combine(path, "LastNotifierMsg.txt"));
            path = Path.Combine(path, "Log");
            MyFileDelete(Path.Combine(path, "LastSuccess.dat"));
            MyFileDelete(Path.Combine(path, "AttentionRequired.dat"));
        }
    }
}
