/*
 * Tests for the shared helpers: the file MD5, the relative file listing and tolerant delete, the
 * trace listener's line format, and reading one XML element of a file into an object. Each file
 * test works in a fresh temporary folder from NewFolder, so no test sees another's files.
 */
using AutoUpdater.Core;
using SCADA_DAQ.Updater;
using System;
using System.IO;
using ValbeRo;
using Xunit;

namespace UpdateService.Tests
{
    public class CoreTests
    {
        static string NewFolder()
        {
            // The trailing separator lets the tests join names by plain concatenation, as in dir +
            // "a.dll".
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FileMD5ReadInBlocksMatchesMD5OfItsBytes()
        {
            string dir = NewFolder();
            var bytes = new byte[2500000];
            // Seed 1 gives the same bytes on each run, so a failure can be repeated.
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(dir + "big.bin", bytes);
            File.WriteAllBytes(dir + "empty.bin", new byte[0]);

            Assert.Equal(bytes.ToMD5(), Encrypt.GetFileMD5(dir + "big.bin"));
            Assert.Equal(new byte[0].ToMD5(), Encrypt.GetFileMD5(dir + "empty.bin"));
            // A missing file gives an empty string rather than an exception.
            Assert.Equal("", Encrypt.GetFileMD5(dir + "missing.bin"));
        }

        [Fact]
        public void GetOffspringFilesListsRelativePathsAtAnyDepth()
        {
            string dir = NewFolder();
            Directory.CreateDirectory(dir + "plugins");
            File.WriteAllText(dir + "a.dll", "a");
            File.WriteAllText(Path.Combine(dir, "plugins", "b.dll"), "b");

            var files = FileHelper.GetOffspringFiles(dir);
            // The listing order is not fixed, so it is sorted before comparing; Path.Combine
            // yields the platform separator the helper returns.
            files.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "a.dll", Path.Combine("plugins", "b.dll") }, files);
            // This folder does not exist, so the list is empty.
            Assert.Empty(FileHelper.GetOffspringFiles(dir + "Publish"));
        }

        [Fact]
        public void DeleteFileRemovesFileAndPassesOverMissingOne()
        {
            string dir = NewFolder();
            File.WriteAllText(dir + "a.dll", "a");

            FileHelper.DeleteFile(dir + "a.dll");
            // This file was never created; the test fails if deleting it throws.
            FileHelper.DeleteFile(dir + "UpdateConfiguration_new.xml");
            Assert.False(File.Exists(dir + "a.dll"));
        }

        [Fact]
        public void TraceListenerWritesTimeCategoryAndMessageLines()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            var listener = new LogerTraceListener(name);

            listener.WriteLine("started", "Init");
            listener.WriteLine(new InvalidOperationException("boom"));

            // The listener writes beside the test assembly under its given name, one CRLF-ended
            // line per call.
            var lines = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + name).Split("\r\n");
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[Init\] started$", lines[0]);
            // An exception is written as its message alone, with no bracketed category.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d boom$", lines[1]);
        }

        [Fact]
        public void NodeToObjFromFileReadsOneElementOfLargerFile()
        {
            string file = NewFolder() + "list.xml";
            File.WriteAllText(file, "<Root><Server>x</Server><FileUnit><FileRelativePath>a.dll</FileRelativePath>" +
                "<MD5>0AFF</MD5></FileUnit></Root>");

            var unit = file.NodeToObjFromFile<FileUnit>("FileUnit");
            Assert.Equal("a.dll", unit.FileRelativePath);
            Assert.Equal("0AFF", unit.MD5);
            // An element name absent from the file gives null, as does a missing file below.
            Assert.Null(file.NodeToObjFromFile<FileUnit>("UpdateConfiguration"));
            Assert.Null((file + ".none").NodeToObjFromFile<FileUnit>("FileUnit"));
        }
    }
}
