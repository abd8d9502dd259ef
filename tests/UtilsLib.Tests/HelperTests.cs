/*
 * Checks UtilsL's stateless helpers: file delete and copy-or-move, which report errors as strings
 * with an empty string for success, substring extraction from INI text or XML, repeated
 * replacement, IPv4 validation and lenient integer parsing.
 */
using System.IO;
using UtilsLib;
using Xunit;

namespace UtilsLib.Tests
{
    public class HelperTests
    {
        [Fact]
        public void MyFileDeleteDeletesEvenReadOnlyAndIgnoresMissing()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "a");
            File.SetAttributes(file, FileAttributes.ReadOnly);

            // A read-only file is still deleted with an empty result, and deleting it again once
            // it is gone also returns an empty string.
            Assert.Equal("", UtilsL.MyFileDelete(file));
            Assert.False(File.Exists(file));
            Assert.Equal("", UtilsL.MyFileDelete(file));
        }

        [Fact]
        public void MoveCopyFileCopiesOverMovesAndReportsMissingSource()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var src = Path.Combine(dir, "src.txt");
            var dst = Path.Combine(dir, "dst.txt");
            var missing = Path.Combine(dir, "missing.txt");
            File.WriteAllText(src, "new");
            File.WriteAllText(dst, "old");

            // By default the source is copied over an existing target and kept; passing false
            // moves it instead.
            Assert.Equal("", UtilsL.MoveCopyFile(src, dst));
            Assert.Equal("new", File.ReadAllText(dst));
            Assert.True(File.Exists(src));

            File.WriteAllText(src, "moved");
            Assert.Equal("", UtilsL.MoveCopyFile(src, dst, false));
            Assert.False(File.Exists(src));
            Assert.Equal("moved", File.ReadAllText(dst));

            // A missing source returns a bullet-prefixed message and leaves the target untouched.
            Assert.Equal("• File \"" + missing + "\" does not exist!", UtilsL.MoveCopyFile(missing, dst));
            Assert.Equal("moved", File.ReadAllText(dst));
        }

        [Fact]
        public void GetStringBetweenTwoStringsReadsToOneCharOrTagEnd()
        {
            // With an end string the value stops before it; on the next line the end string is
            // absent, so the value runs to the end of the text.
            Assert.Equal("1234567", UtilsL.GetStringBetweenTwoStrings("IpPort=1\r\nTerminalId=1234567\r\nMonitor=0", "TerminalId=", "\r"));
            Assert.Equal("1234567", UtilsL.GetStringBetweenTwoStrings("TerminalId=1234567", "TerminalId=", "\r"));
            // With no end string, a tag start yields the element's text, and a missing tag gives
            // an empty string.
            Assert.Equal("12.50", UtilsL.GetStringBetweenTwoStrings("<Sale><Amount>12.50</Amount></Sale>", "<Amount>"));
            Assert.Equal("", UtilsL.GetStringBetweenTwoStrings("<Sale></Sale>", "<Amount>"));
        }

        [Fact]
        public void ReplaceAllFoldsRuns()
        {
            // Replacement repeats until no match remains: a single pass would turn five spaces
            // into three, so folding to one needs further passes.
            Assert.Equal("a b", UtilsL.ReplaceAll("a     b", "  ", " "));
        }

        [Fact]
        public void CheckIp4ValidChecksEachPart()
        {
            Assert.True(UtilsL.CheckIp4Valid("192.168.0.255"));
            // Each rejection breaks one rule: three parts, an empty part, four digits, a
            // non-digit, and a value above 255.
            Assert.False(UtilsL.CheckIp4Valid("1.2.3"));
            Assert.False(UtilsL.CheckIp4Valid("1..2.3"));
            Assert.False(UtilsL.CheckIp4Valid("1.2.3.0001"));
            Assert.False(UtilsL.CheckIp4Valid("1.2.x.4"));
            Assert.False(UtilsL.CheckIp4Valid("1.2.3.256"));
        }

        [Fact]
        public void NumberStringParsesOrGivesZero()
        {
            // Leading zeros parse normally, while empty or non-numeric text gives 0 instead of
            // throwing.
            Assert.Equal(7, UtilsL.NumberString("007"));
            Assert.Equal(0, UtilsL.NumberString(""));
            Assert.Equal(0, UtilsL.NumberString("x"));
        }
    }
}
