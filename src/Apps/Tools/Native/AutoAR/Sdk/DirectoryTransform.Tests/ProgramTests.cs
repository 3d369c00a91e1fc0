/*
 * Runs the DirectoryTransform program end to end through `dotnet`, with a throwaway working
 * directory per test instance, and checks what it prints, the files it copies and the XML reports
 * it writes. The constructor seeds src/ with four small files, and Dispose deletes the whole
 * directory afterwards. Each test rewrites src/map.xml through RunMap, which feeds Run and then
 * Execute. Execute stores the child's standard output in a field, and the assertions read that
 * field. The exit code is compared as the program's count of errors, or 255 for a usage failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace DirectoryTransform.Tests
{
    /////////////////////////////////////////////////////////////////////////
    // Runs the built program as its users do, in a fresh working directory
    // holding the source tree src/ and its map file src/map.xml.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Absolute path of the temporary working directory. xUnit builds a new instance for each
        /// test, so tests never share copied output or reports.
        /// </summary>
        private string _work;
        /// <summary>
        /// Standard output of the most recent Execute call. Each call replaces it, including the
        /// git calls, so assertions must follow the program run they check.
        /// </summary>
        private string _output;

        /////////////////////////////////////////////////////////////////////////
        public ProgramTests()
        {
            // The four seeded files give one nested header tree (lib, lib/sub) and two text files
            // in docs. The tests rely on this for recursion, renaming, orphans and duplicate
            // detection.
            _work = Directory.CreateTempSubdirectory("DirectoryTransform").FullName;
            Write("src/lib/a.h", "a");
            Write("src/lib/sub/b.h", "b");
            Write("src/docs/readme.txt", "readme");
            Write("src/docs/extra.txt", "extra");
        }

        /////////////////////////////////////////////////////////////////////////
        public void Dispose()
        {
            // Recursive delete, because every test leaves copied trees and reports under the
            // working directory.
            Directory.Delete(_work, true);
        }

        /////////////////////////////////////////////////////////////////////////
        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(_work, relativePath);
            // Creates any missing parent folders, so callers can write nested relative paths such
            // as src/lib/sub/b.h in one step.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /////////////////////////////////////////////////////////////////////////
        private string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(_work, relativePath));
        }

        /////////////////////////////////////////////////////////////////////////
        private bool Exists(string relativePath)
        {
            return File.Exists(Path.Combine(_work, relativePath));
        }

        /////////////////////////////////////////////////////////////////////////
        private int Execute(string fileName, string directory, params string[] args)
        {
            // Each element of args is passed to the process as its own argument, so values
            // containing spaces or '=' need no quoting.
            ProcessStartInfo info = new ProcessStartInfo(fileName, args);
            info.WorkingDirectory = directory;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Standard output is read to the end before WaitForExit. Waiting first could block
            // forever once the child fills the pipe buffer. Standard error is not redirected, so
            // it never reaches _output.
            _output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        /////////////////////////////////////////////////////////////////////////
        private int Run(params string[] args)
        {
            // The argument array is shifted by one so the program's dll path comes first. For
            // example, Run("map.xml", "src") becomes dotnet <base>/DirectoryTransform.dll map.xml
            // src.
            string[] dotnetArgs = new string[args.Length + 1];
            dotnetArgs[0] = Path.Combine(AppContext.BaseDirectory, "DirectoryTransform.dll");
            args.CopyTo(dotnetArgs, 1);
            // Runs in _work, so relative arguments like src, out and report.xml resolve inside the
            // test directory.
            return Execute("dotnet", _work, dotnetArgs);
        }

        /////////////////////////////////////////////////////////////////////////
        private int RunMap(string map, params string[] options)
        {
            // The caller passes only the inner elements, and this wraps them in the
            // DirectoryTransform root. The file lives in src but is passed as map.xml, so the
            // program finds the map relative to sourceRoot.
            Write("src/map.xml", String.Format("<DirectoryTransform>{0}</DirectoryTransform>", map));
            // Two fixed arguments come first, followed by Name=value options. RunMap(map,
            // "AllowOverwrite=true") gives map.xml src AllowOverwrite=true.
            string[] args = new string[options.Length + 2];
            args[0] = "map.xml";
            args[1] = "src";
            options.CopyTo(args, 2);
            return Run(args);
        }

        /////////////////////////////////////////////////////////////////////////
        private string ReportValue(string reportFile, string xpath)
        {
            XmlDocument report = new XmlDocument();
            report.Load(Path.Combine(_work, reportFile));
            // The XPath usually selects an attribute, whose Value is the text compared. When
            // nothing matches, the method returns null instead of throwing.
            XmlNode node = report.SelectSingleNode(xpath);
            return node == null ? null : node.Value;
        }

        /////////////////////////////////////////////////////////////////////////
        private void WriteIncludedMap()
        {
            Write("src/inc/i.h", "i");
            // A second map inside src/inc whose source "." names its own directory. The tests
            // expect it to come out as source inc with destination include/inc.
            Write("src/inc/inc.xml", "<DirectoryTransform><Directory source=\".\" destination=\"include/inc\"/></DirectoryTransform>");
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Arguments_MissingUnknownOrUnparsable_PrintUsage()
        {
            // Running with no arguments prints the usage line and exits with 255, which is
            // distinct from any small count of errors.
            Assert.Equal(255, Run());
            Assert.Contains("DirectoryTransform.exe mapFile sourceRoot", _output);

            Assert.Equal(255, Run("map.xml", "src", "Foo=1"));
            Assert.Contains("Unknown argument \"Foo=1\"", _output);
            Assert.Contains("Available options", _output);

            Assert.Equal(255, Run("map.xml", "src", "CopyFiles=maybe"));
            // The program counts arguments from zero here, so the third argument, CopyFiles=maybe,
            // is reported as argument 2.
            Assert.Contains("Unable to parse argument 2 - \"CopyFiles=maybe\"", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void DirectoryMapping_CopiesFilesAndSubfolders()
        {
            // With no DestinationDirectory option, output goes to DeployedSDK under the working
            // directory. recursive="true" carries lib/sub over as include/sub.
            Assert.Equal(0, RunMap("<Directory source=\"lib\" destination=\"include\" recursive=\"true\"/>"));
            Assert.Equal("a", Read("DeployedSDK/include/a.h"));
            Assert.Equal("b", Read("DeployedSDK/include/sub/b.h"));
            Assert.Contains("Build complete", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void FileMapping_CopiesRenamedFileAndWarnsOfOrphans()
        {
            // The same source file is mapped twice, so one file can reach several destinations.
            // allowOrphans="false" makes the unmapped extra.txt a warning, but the exit code stays
            // 0.
            Assert.Equal(0, RunMap("<Directory source=\"docs\" allowOrphans=\"false\"><File name=\"readme.txt\" destination=\"doc/README.txt\"/>" +
                "<File name=\"readme.txt\" destination=\"doc/copy/README.txt\"/></Directory>"));
            Assert.Equal("readme", Read("DeployedSDK/doc/README.txt"));
            Assert.Equal("readme", Read("DeployedSDK/doc/copy/README.txt"));
            Assert.False(Exists("DeployedSDK/doc/extra.txt"));
            Assert.Contains("Warning - File \"docs/extra.txt\" not mapped", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Overwrite_OnlyWithAllowOverwrite()
        {
            string map = "<Directory source=\"lib\" destination=\"include\"/>";
            RunMap(map);
            // The deployed copy is altered so the next two runs can show whether the program
            // replaces an existing destination file.
            Write("DeployedSDK/include/a.h", "changed");

            RunMap(map);
            // Without AllowOverwrite, the existing destination file is kept as it was.
            Assert.Equal("changed", Read("DeployedSDK/include/a.h"));

            RunMap(map, "AllowOverwrite=true");
            Assert.Equal("a", Read("DeployedSDK/include/a.h"));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void CopyOptions_DestinationDirectoryAndCopyFilesFalse()
        {
            string map = "<Directory source=\"lib\" destination=\"include\"/>";
            RunMap(map, "DestinationDirectory=out");
            Assert.Equal("a", Read("out/include/a.h"));
            // DestinationDirectory replaces the DeployedSDK default entirely rather than adding to
            // it.
            Assert.False(Directory.Exists(Path.Combine(_work, "DeployedSDK")));

            RunMap(map, "CopyFiles=false");
            // DeployedSDK still does not exist after CopyFiles=false, because the earlier run
            // wrote to out. Nothing is copied, and the destination folder is not created.
            Assert.False(Directory.Exists(Path.Combine(_work, "DeployedSDK")));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Errors_AreCountedInExitCode()
        {
            // Two missing source directories make two errors, and the exit code equals that count.
            Assert.Equal(2, RunMap("<Directory source=\"missing\" destination=\"x\"/><Directory source=\"gone\" destination=\"y\"/>"));
            Assert.Contains("Error - Source directory does not exist", _output);

            // An unloadable map file also ends the run with a non-zero exit code of 1.
            Assert.Equal(1, Run("nomap.xml", "src"));
            Assert.Contains("Unable to load map file", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void CheckForDuplicates_WarnsOutsideExcludedPaths()
        {
            // b.h reaches include/one/sub/b.h and include/two/b.h, both under the included path,
            // so a duplicate is reported. readme.txt reaches include/readme.txt and
            // include/skip/readme.txt, but include/skip is excluded, which leaves one counted copy
            // and no warning.
            RunMap("<Directory source=\"lib\" destination=\"include/one\" recursive=\"true\"/>"
                + "<Directory source=\"lib/sub\" destination=\"include/two\"/>"
                + "<Directory source=\"docs\" destination=\"include\"/>"
                + "<Directory source=\"docs\" destination=\"include/skip\"/>"
                + "<CheckForDuplicates><Include><Path>include</Path></Include><Exclude><Path>include/skip</Path></Exclude></CheckForDuplicates>");
            Assert.Contains("Warning - file \"b.h\" found in multiple locations", _output);
            Assert.DoesNotContain("\"readme.txt\" found in multiple locations", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Report_HoldsMessagesAndDestinationTree()
        {
            RunMap("<Directory source=\"lib\" destination=\"include\" recursive=\"true\"/>"
                + "<Directory source=\"missing\" destination=\"x\"/>"
                + "<Directory source=\"docs\" allowOrphans=\"false\"><File name=\"readme.txt\" destination=\"doc/README.txt\"/></Directory>",
                "ReportFile=report.xml");
            // Errors and warnings are kept in the report as well as printed. Each entry's text is
            // stored in a Text attribute.
            Assert.Contains("Source directory does not exist", ReportValue("report.xml", "/TransformReport/Messages/Errors/Error/@Text"));
            Assert.Contains("not mapped", ReportValue("report.xml", "/TransformReport/Messages/Warnings/Warning/@Text"));
            // The report mirrors the destination tree as nested Directory and File elements. Each
            // File lists the source path, relative to sourceRoot, that it came from.
            Assert.Equal("lib/sub/b.h", ReportValue("report.xml", "/TransformReport/Directories/Directory[@Name='include']/Directory[@Name='sub']/File[@Name='b.h']/SourcePaths/Path/@Value"));
            Assert.Equal("docs/readme.txt", ReportValue("report.xml", "//Directory[@Name='doc']/File[@Name='README.txt']/SourcePaths/Path/@Value"));
            // When ReportFile is given, it takes the place of the default TransformResults.xml, so
            // the default file is not written.
            Assert.False(Exists("TransformResults.xml"));

            RunMap("<Directory source=\"lib\" destination=\"include\"/>", "GenerateReport=false");
            Assert.False(Exists("TransformResults.xml"));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Include_CopiesIncludedMapSources()
        {
            WriteIncludedMap();
            Assert.Equal(0, RunMap("<Include directory=\"inc\" file=\"inc.xml\"/>"));
            // The included map's "." resolves to src/inc, so i.h is copied into include/inc.
            Assert.Equal("i", Read("DeployedSDK/include/inc/i.h"));
            Assert.Equal("inc/i.h", ReportValue("TransformResults.xml", "//Directory[@Name='inc']/File[@Name='i.h']/SourcePaths/Path/@Value"));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void XmlOnly_PrintsCompositeMapAndCopiesNothing()
        {
            WriteIncludedMap();
            Assert.Equal(0, RunMap("<Include directory=\"inc\" file=\"inc.xml\"/>", "XmlOnly=true"));
            XmlDocument composite = new XmlDocument();
            // With XmlOnly, standard output is one XML document: the composite map.
            composite.LoadXml(_output);
            // In the composite map, every Include element is replaced by the Directory entries of
            // the map it names. Their sources are rewritten relative to the main sourceRoot, so
            // "." becomes inc.
            Assert.Null(composite.SelectSingleNode("/DirectoryTransform/Include"));
            Assert.Equal("inc", composite.SelectSingleNode("/DirectoryTransform/Directory[@destination='include/inc']/@source").Value);
            Assert.False(Directory.Exists(Path.Combine(_work, "DeployedSDK")));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void Include_WithoutDirectoryOrMapFile_Warns()
        {
            // The first Include lacks the directory attribute. The second names a directory
            // holding no inc.xml, so its contents load as null. Each case gives its own warning.
            RunMap("<Include file=\"inc.xml\"/><Include directory=\"none\" file=\"inc.xml\"/>");
            Assert.Contains("Include directive does not have attribute \"directory\"", _output);
            Assert.Contains("Include contents are null for \"inc.xml\"", _output);
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void GenerateSources_ListsSourcesAndReportsDepotRevisions()
        {
            string source = Path.Combine(_work, "src");
            // The identity is passed with -c, so the commits succeed without any git user
            // configuration. -a stages the edit to a.h made before the second commit.
            string[] commit = { "-c", "user.name=Test", "-c", "user.email=test@example.com", "commit", "-q", "-a", "-m", "change" };
            Execute("git", source, "init", "-q");
            Execute("git", source, "add", ".");
            Execute("git", source, commit);
            Write("src/lib/a.h", "a2");
            // a.h now has two commits and b.h has one, which the later Revision assertions expect
            // as 2 and 1.
            Execute("git", source, commit);

            // the Perforce stand-in stubs/p4 at the top of the repository
            string top = AppContext.BaseDirectory;
            // Walks up from the test binaries until a directory holding stubs/p4 is found. At the
            // filesystem root, GetDirectoryName returns null and Path.Combine throws, so the test
            // fails there.
            while (!File.Exists(Path.Combine(top, "stubs", "p4")))
            {
                top = Path.GetDirectoryName(top);
            }

            Assert.Equal(0, RunMap("<Directory source=\"lib\" destination=\"include\" recursive=\"true\"/><Directory source=\"lib\" destination=\"copy\"/>",
                "GenerateSources=true", String.Format("P4Executable={0}", Path.Combine(top, "stubs", "p4"))));
            // Sources.txt holds absolute source paths, one per line, and a file mapped to two
            // destinations still appears in it.
            Assert.Contains(Path.Combine(source, "lib", "sub", "b.h"), File.ReadAllLines(Path.Combine(_work, "Sources.txt")));
            // With GenerateSources, the source paths in the report are depot paths with revisions
            // taken from the p4 executable, in place of sourceRoot-relative paths.
            Assert.Equal("//depot/lib/a.h", ReportValue("TransformResults.xml", "//File[@Name='a.h']/SourcePaths/Path/@Value"));
            Assert.Equal("2", ReportValue("TransformResults.xml", "//File[@Name='a.h']/SourcePaths/Path/@Revision"));
            Assert.Equal("//depot/lib/sub/b.h", ReportValue("TransformResults.xml", "//File[@Name='b.h']/SourcePaths/Path/@Value"));
            Assert.Equal("1", ReportValue("TransformResults.xml", "//File[@Name='b.h']/SourcePaths/Path/@Revision"));
        }

        /////////////////////////////////////////////////////////////////////////
        [Fact]
        public void GenerateSources_WithoutPerforce_IsAnError()
        {
            // A p4 executable that cannot be started counts as one error in the exit code.
            Assert.Equal(1, RunMap("<Directory source=\"lib\" destination=\"include\"/>", "GenerateSources=true", "P4Executable=nop4"));
            Assert.Contains("Unable to execute Perforce process", _output);
        }
    }
}
