/*
 * Copies files from a source tree into a destination tree laid out as an XML map file directs, and
 * reports where each file came from. Main parses the options and loads the map with its Include
 * directives merged in. It then turns each Directory element into entries of _destinationFileMap,
 * which maps a destination path to the source paths that claim it. That map drives the copy, an
 * optional duplicate-name scan of the copied tree, a sources list fed to p4 "have" to learn depot
 * paths and revisions, and the XML report. Problems are collected in _errors and _warnings rather
 * than thrown, and the error count becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;


namespace DirectoryTransform
{
    /////////////////////////////////////////////////////////////////////////
    class Program
    {
        /// <summary>
        /// Option defaults. ProcessArgs overwrites them from OptionName=Value arguments, and a
        /// later repeat of an option replaces the earlier value.
        /// </summary>
        private static bool _generateReport = true;
        private static string _reportFilePath = "TransformResults.xml";
        private static bool _copyFiles = true;
        private static string _destinationRootDirectory = "DeployedSDK";
        private static bool _generateSourcesFile = false;
        private static string _sourcesFilePath = "Sources.txt";
        /// <summary>
        /// When false, CopyFiles leaves an existing destination file untouched and records nothing
        /// about skipping it.
        /// </summary>
        private static bool _allowOverwrite = false;
        /// <summary>
        /// Errors and warnings accumulate here for the whole run. PrintSummary prints them, the
        /// report lists them, and only the error count affects the exit code.
        /// </summary>
        private static List<string> _errors = new List<string>();
        private static List<string> _warnings = new List<string>();
        /// <summary>
        /// Main runs p4 only inside the GenerateSources branch, so the executable and client spec
        /// are used only when that option is true.
        /// </summary>
        private static string _p4Executable = "p4.exe";
        private static string _p4ClientSpec = "kit-brew-sdk-installer-builds";
        private static bool _xmlOnly = false;
        private static string _mapFilePath;
        /// <summary>
        /// Set to an absolute path by ProcessArgs. Every relative source path from the map is
        /// combined with it.
        /// </summary>
        private static string _sourceRootDirectory;
        /// <summary>
        /// Destination path, relative to _destinationRootDirectory, mapped to the source paths
        /// relative to _sourceRootDirectory that target it, in the order the directives were
        /// processed. CopyFiles copies the first entry. Keys compare case-sensitively, so paths
        /// that differ only in case stay separate entries.
        /// </summary>
        private static Dictionary<string, List<string>> _destinationFileMap = new Dictionary<string, List<string>>();
        /// <summary>
        /// Lower-cased absolute client path mapped to its depot path and revision. Main fills it
        /// from p4 "have" output and AddDirectories reads it; it stays empty unless GenerateSources
        /// is true and p4 ran.
        /// </summary>
        private static Dictionary<string, KeyValuePair<string, int>> _p4SourceMappings = new Dictionary<string, KeyValuePair<string, int>>();

        /////////////////////////////////////////////////////////////////////////
        private static void DisplayUsage()
        {
            // Printed by Main whenever ProcessArgs rejects the arguments, just before Main returns
            // -1.
            Console.WriteLine("");
            Console.WriteLine("================================================================================");
            Console.WriteLine("= DirectoryTransform.exe mapFile sourceRoot [options]");
            Console.WriteLine("=");
            Console.WriteLine("= Reads mapFile and uses the directives within to copy contents of the directory");
            Console.WriteLine("= specified by sourceRoot to a target location with a different structure.");
            Console.WriteLine("=");
            Console.WriteLine("= Required parameters:");
            Console.WriteLine("=    mapFile     - The path to the XML map file relative to sourceRoot.");
            Console.WriteLine("=    sourceRoot  - The directory to copy files from.");
            Console.WriteLine("=");
            Console.WriteLine("= Options are set using the following format:");
            Console.WriteLine("=     OptionName=Value");
            Console.WriteLine("=");
            Console.WriteLine("= Available options:");
            Console.WriteLine("=");
            Console.WriteLine("=    GenerateReport       - \"true\" or \"false\"");
            Console.WriteLine("=                           When true, an XML report is generated detailing the");
            Console.WriteLine("=                           source and destination paths for all files.");
            Console.WriteLine("=                           Default: \"true\"");
            Console.WriteLine("=");
            Console.WriteLine("=    ReportFile           - Name and path of the generated report file. Only");
            Console.WriteLine("=                           valid when GenerateReport is true.");
            Console.WriteLine("=                           Default: \"TransformResults.xml\"");
            Console.WriteLine("=");
            Console.WriteLine("=    CopyFiles            - \"true\" or \"false\" default \"true\"");
            Console.WriteLine("=                           When false, copying of files is supressed.");
            Console.WriteLine("=                           Default: \"true\"");
            Console.WriteLine("=");
            Console.WriteLine("=    DestinationDirectory - The directory to copy files to. Only applicable when");
            Console.WriteLine("=                           CopyFiles is true.");
            Console.WriteLine("=                           Default: \"DeployedSDK\"");
            Console.WriteLine("=");
            Console.WriteLine("=    AllowOverwrite       - \"true\" or \"false\" default \"true\"");
            Console.WriteLine("=                           When true, source files will be copied over existing.");
            Console.WriteLine("=                           Default: \"false\"");
            Console.WriteLine("=");
            Console.WriteLine("=    GenerateSources      - \"true\" or \"false\"");
            Console.WriteLine("=                           When true, a text file is generated detailing the");
            Console.WriteLine("=                           source paths for all files.");
            Console.WriteLine("=                           Default: \"false\"");
            Console.WriteLine("=");
            Console.WriteLine("=    SourcesFile          - Name and path of the generated sources file. Only");
            Console.WriteLine("=                           valid when GenerateSources is true.");
            Console.WriteLine("=                           Default: \"Sources.txt\"");
            Console.WriteLine("=");
            Console.WriteLine("=    XmlOnly              - \"true\" or \"false\"");
            Console.WriteLine("=                           Only outputs the composite map file after processing");
            Console.WriteLine("=                           all <Include> directives.");
            Console.WriteLine("=");
            Console.WriteLine("=    P4Executable         - Full or relative path to p4.exe. Only needed when");
            Console.WriteLine("=                           GenerateReport is true.");
            Console.WriteLine("=                           Default: \"p4.exe\"");
            Console.WriteLine("=");
            Console.WriteLine("=    P4ClientSpec         - Name of the client spec to use for identifying");
            Console.WriteLine("=                           source depot locations of files for the report. Only");
            Console.WriteLine("=                           needed when GenerateReport is true.");
            Console.WriteLine("=                           Default: \"kit-brew-sdk-installer-builds\"");
            Console.WriteLine("=");
            Console.WriteLine("================================================================================");
        }

        /////////////////////////////////////////////////////////////////////////
        private static bool ProcessArgs(string[] args)
        {
            // too few arguments, so bail
            if (args.Length < 2)
            {
                return false;
            }

            // The map file path is relative to the source root. Main splits it into directory and
            // file name for LoadMapFile.
            _mapFilePath = args[0];
            // Made absolute against the current directory. LoadMapFile strips this exact prefix
            // from include paths, and it has to match the absolute client paths that p4 prints.
            _sourceRootDirectory = Path.GetFullPath(args[1]);

            for (int index = 2; index < args.Length; ++index)
            {
                // Splitting on every '=' means a value that itself contains '=' gives more than
                // two parts and is rejected as an unknown argument.
                string[] parts = args[index].Split(new char[] { '=' });

                if (parts.Length != 2)
                {
                    Console.WriteLine("Unknown argument \"{0}\"", args[index]);
                    return false;
                }

                try
                {
                    // Option names are matched case-sensitively. Any unrecognized name stops
                    // parsing and leads to the usage text.
                    switch (parts[0])
                    {
                        case "GenerateReport":
                            // Boolean.Parse accepts only true or false. Anything else throws
                            // FormatException, which the catch below turns into a false return, so
                            // Main prints usage and exits with -1.
                            _generateReport = Boolean.Parse(parts[1].ToLower());
                            break;
                        case "ReportFile":
                            _reportFilePath = parts[1];
                            break;
                        case "CopyFiles":
                            _copyFiles = Boolean.Parse(parts[1].ToLower());
                            break;
                        case "DestinationDirectory":
                            _destinationRootDirectory = parts[1];
                            break;
                        case "AllowOverwrite":
                            _allowOverwrite = Boolean.Parse(parts[1].ToLower());
                            break;
                        case "GenerateSources":
                            _generateSourcesFile = Boolean.Parse(parts[1].ToLower());
                            break;
                        case "SourcesFile":
                            _sourcesFilePath = parts[1];
                            break;
                        case "XmlOnly":
                            _xmlOnly = Boolean.Parse(parts[1].ToLower());
                            break;
                        case "P4Executable":
                            _p4Executable = parts[1];
                            break;
                        case "P4ClientSpec":
                            _p4ClientSpec = parts[1];
                            break;

                        default:
                            Console.WriteLine("Unknown argument \"{0}\"", args[index]);
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to parse argument {0} - \"{1}\"", index, args[index]);
                    Console.WriteLine("    {0}", ex.Message);
                    return false;
                }
            }

            return true;
        }

        /////////////////////////////////////////////////////////////////////////
        private static int PrintSummary()
        {
            // The report is written before the summary is printed, so it holds every error and
            // warning gathered during the run.
            if (_generateReport && _reportFilePath != null)
            {
                GenerateReport(_reportFilePath, _p4SourceMappings);
            }

            Console.WriteLine("");
            Console.WriteLine("=================================================================");
            Console.WriteLine(" Build complete");
            Console.WriteLine("   {0} Errors", _errors.Count);
            foreach (string error in _errors)
            {
                Console.WriteLine("      {0}", error);
            }
            Console.WriteLine("   {0} Warnings", _warnings.Count);
            foreach (string warning in _warnings)
            {
                Console.WriteLine("      {0}", warning);
            }
            Console.WriteLine("=================================================================");
            Console.WriteLine("");

            // Becomes the process exit code: 0 only when no error was recorded, since warnings are
            // not counted.
            return _errors.Count;
        }

        /////////////////////////////////////////////////////////////////////////
        static int Main(string[] args)
        {
            if (!ProcessArgs(args))
            {
                DisplayUsage();
                // Bad arguments give -1, which differs from the non-negative error count returned
                // on every other path except XmlOnly.
                return -1;
            }

            // For example, mapFile maps\sdk.xml loads sourceRoot\maps\sdk.xml, and Include
            // directories inside it are resolved relative to maps.
            XmlNode mapNode = LoadMapFile(_sourceRootDirectory, Path.GetDirectoryName(_mapFilePath), Path.GetFileName(_mapFilePath));
            if (mapNode == null)
            {
                // LoadMapFile has already recorded an error when it returns null, so this summary
                // ends the run with a nonzero exit code and still writes the report if enabled.
                return PrintSummary();
            }

            // XmlOnly writes the whole merged document, declaration included, to standard output
            // and returns 0. It skips copying, the summary and the report, even when includes
            // produced warnings.
            if (_xmlOnly)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(System.Console.Out, settings);
                mapNode.OwnerDocument.WriteTo(writer);
                writer.Flush();

                return 0;
            }

            // Each top-level Directory element, including those merged in from included files,
            // only adds entries to _destinationFileMap. Nothing is copied until all of them are
            // processed, so later directives can add competing sources for a destination that an
            // earlier one already claimed.
            foreach (XmlNode directory in mapNode.SelectNodes("Directory"))
            {
                ProcessDirectory(directory);
            }

            if (_copyFiles && _destinationRootDirectory != null)
            {
                CopyFiles();

                // The duplicate scan reads the destination tree on disk, so it must run after
                // CopyFiles and is skipped whenever copying is off. Its Include and Exclude paths
                // are relative to the destination root.
                foreach (XmlNode duplicate in mapNode.SelectNodes("CheckForDuplicates"))
                {
                    XmlNodeList includedPaths = duplicate.SelectNodes("Include/Path");
                    List<string> includePaths = new List<string>();
                    foreach (XmlNode includePath in includedPaths)
                    {
                        includePaths.Add(includePath.InnerText.Trim());
                    }
                    XmlNodeList excludedPaths = duplicate.SelectNodes("Exclude/Path");
                    List<string> excludePaths = new List<string>();
                    foreach (XmlNode excludePath in excludedPaths)
                    {
                        excludePaths.Add(excludePath.InnerText.Trim());
                    }
                    CheckForDuplicateFileNames(includePaths, excludePaths);
                }
            }


            // The sources file lists the absolute path of every mapped source. p4 reads that list
            // through -x, and "have" prints the depot path and revision of each file. Those lines
            // fill _p4SourceMappings, which the report written by PrintSummary uses.
            if (_generateSourcesFile && _sourcesFilePath != null)
            {
                CreateSourcesFile(_sourcesFilePath);

                OutputReader standardOutputReader = null;
                OutputReader standardErrorReader = null;

                try
                {
                    // The client spec goes to -c and the sources file to -x. Both pass through
                    // QuoteArgument so that values containing spaces or quotes arrive as single
                    // arguments.
                    Process p = new Process();
                    ProcessStartInfo pi =
                        new ProcessStartInfo(_p4Executable, String.Format("-c {0} -x {1} have", QuoteArgument(_p4ClientSpec), QuoteArgument(_sourcesFilePath)));
                    pi.RedirectStandardError = true;
                    pi.RedirectStandardOutput = true;
                    pi.UseShellExecute = false;
                    p.StartInfo = pi;
                    p.Start();

                    // Each stream is drained on its own thread while the process runs, so a full
                    // stdout or stderr pipe cannot block the child and keep WaitForExit from
                    // returning.
                    standardOutputReader = new OutputReader(p.StandardOutput);
                    standardErrorReader = new OutputReader(p.StandardError);

                    p.WaitForExit();
                    // The readers are joined after the process exits, so every output line is
                    // collected before parsing starts.
                    standardOutputReader.WaitForExit();
                    standardErrorReader.WaitForExit();
                }
                catch (System.Exception ex)
                {
                    // A failure to start or read p4 is counted as an error, but the run continues.
                    // The report then falls back to relative source paths.
                    _errors.Add(String.Format("Unable to execute Perforce process - \"{0}\"", ex.Message));
                }

                // Both readers exist only if the process started. Stderr lines are collected but
                // never examined, and stdout lines that do not match the pattern are ignored.
                if (standardOutputReader != null && standardErrorReader != null)
                {
                    // A line such as //depot/sdk/a.h#3 - C:\src\sdk\a.h gives P4Path
                    // //depot/sdk/a.h, Revision 3 and ClientPath C:\src\sdk\a.h.
                    Regex p4ExpressionEvaluator = new Regex(@"(?'P4Path'//.*)#(?'Revision'\d+) - (?'ClientPath'.*)");

                    foreach (string output in standardOutputReader.Output)
                    {
                        Match match = p4ExpressionEvaluator.Match(output);
                        if (match.Success)
                        {
                            string clientPath = match.Groups["ClientPath"].Value;
                            string p4Path = match.Groups["P4Path"].Value;
                            int revision = Int32.Parse(match.Groups["Revision"].Value);
                            // Keyed in lower case because AddDirectories looks paths up by
                            // FileInfo.FullName.ToLower(). If the same client path appears again,
                            // the last line wins.
                            _p4SourceMappings[clientPath.ToLower()] = new KeyValuePair<string, int>(p4Path, revision);
                        }
                    }
                }
            }

            return PrintSummary();
        }

        /////////////////////////////////////////////////////////////////////////
        private static string QuoteArgument(string value)
        {
            // Applies Windows command-line quoting. Backslashes that come right before a quote are
            // doubled and the quote itself is escaped, so the text a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote added next is not read as
            // escaped. For example, dir\ is returned as "dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /////////////////////////////////////////////////////////////////////////
        private static XmlNode LoadMapFile(string sourceRoot, string relativeDirectory, string fileName)
        {
            XmlDocument mapDoc = new XmlDocument();
            // With a null resolver, loading does not fetch external DTDs or entities that the map
            // file refers to.
            mapDoc.XmlResolver = null;
            string directory;
            try
            {
                // Any failure while loading, such as a missing file or malformed XML, becomes one
                // error and a null return. Both Main and the include loop below treat null as no
                // map.
                directory = Path.Combine(sourceRoot, relativeDirectory);
                mapDoc.Load(Path.Combine(directory, fileName));
            }
            catch (System.Exception ex)
            {
                _errors.Add(String.Format("Unable to load map file - \"{0}\"", ex.Message));
                return null;
            }

            // find any includes
            foreach (XmlNode includeNode in mapDoc.DocumentElement.SelectNodes("/DirectoryTransform/Include"))
            {
                XmlAttribute directoryAttribute = includeNode.Attributes["directory"];
                if (directoryAttribute == null)
                {
                    _warnings.Add("/DirectoryTransform/Include directive does not have attribute \"directory\"");
                    continue;
                }

                XmlAttribute fileAttribute = includeNode.Attributes["file"];
                if (fileAttribute == null)
                {
                    _warnings.Add("/DirectoryTransform/Include directive does not have attribute \"file\"");
                    continue;
                }

                // Include directories are relative to the including file's directory. For example,
                // Include directory="common" inside maps\sdk.xml loads from
                // sourceRoot\maps\common.
                string directoryToLoad = Path.Combine(relativeDirectory, directoryAttribute.Value);
                XmlNode includedDocument = LoadMapFile(sourceRoot, directoryToLoad, fileAttribute.Value);
                if (includedDocument == null)
                {
                    string warningMessage = string.Format("Include contents are null for \"{0}\" at \"{1}\"", fileAttribute.Value, Path.Combine(sourceRoot, directoryToLoad));
                    System.Console.WriteLine(warningMessage);
                    _warnings.Add(warningMessage);
                }
                else
                {
                    foreach (XmlNode childNode in includedDocument.ChildNodes)
                    {
                        // Children with no attribute collection, such as comments or text, produce
                        // a warning but are still imported below.
                        if (childNode.Attributes == null)
                        {
                            string warningMessage = string.Format("Map node found without any attributes {0} in file {1} at {2}", childNode.OuterXml, fileAttribute.Value, Path.Combine(sourceRoot, directoryToLoad));
                            System.Console.WriteLine(warningMessage);
                            _warnings.Add(warningMessage);
                        }
                        else
                        {
                            // A source attribute in an included file is relative to that file's
                            // directory. It is rewritten here to be relative to the source root,
                            // so ProcessDirectory can treat every Directory element the same way.
                            XmlAttribute sourceAttribute = childNode.Attributes["source"];
                            if (sourceAttribute == null)
                            {
                                string warningMessage = string.Format("Map node found without a source attribute {0} in {1} at {2}", childNode.OuterXml, fileAttribute.Value, Path.Combine(sourceRoot, directoryToLoad));
                                System.Console.WriteLine(warningMessage);
                                _warnings.Add(warningMessage);
                            }
                            else
                            {
                                string includedPath = Path.Combine(sourceRoot, directoryToLoad);
                                includedPath = Path.Combine(includedPath, sourceAttribute.Value);
                                includedPath = Path.GetFullPath(includedPath);
                                // With sourceRoot C:\src, directoryToLoad maps\common and source
                                // ..\lib, GetFullPath gives C:\src\maps\lib. Removing the root
                                // leaves \maps\lib, and stripping the leading separator below
                                // gives maps\lib.
                                sourceAttribute.Value = includedPath.Replace(sourceRoot, "");
                                if (sourceAttribute.Value.StartsWith(Path.DirectorySeparatorChar))
                                {
                                    sourceAttribute.Value = sourceAttribute.Value.Remove(0, 1);
                                }
                            }
                        }

                        // ImportNode deep-copies the child into this document. Inserting it before
                        // the Include element keeps the included content at the position of the
                        // directive, in its original order.
                        XmlNode importedNode = mapDoc.ImportNode(childNode, true);
                        mapDoc.DocumentElement.InsertBefore(importedNode, includeNode);
                    }
                }

                // Removed whether or not the included file loaded. An Include missing its
                // directory or file attribute takes the continue above and stays in the map.
                mapDoc.DocumentElement.RemoveChild(includeNode);
            }

            // Returns the root element; Main reaches the whole document through OwnerDocument.
            return mapDoc.DocumentElement;
        }

        /////////////////////////////////////////////////////////////////////////
        private static void ProcessDirectory(System.Xml.XmlNode directoryNode)
        {
            // A Directory element with a destination attribute copies a whole folder. One without
            // it lists File children that each name their own destination.
            XmlAttribute sourceAttribute = directoryNode.Attributes["source"];

            if (sourceAttribute == null)
            {
                _errors.Add("Directory tag found without source attribute");
                return;
            }

            string relativeSourceDirectory = sourceAttribute.Value;

            XmlAttribute destinationAttribute = directoryNode.Attributes["destination"];
            if (null == destinationAttribute)
            {
                /// Source directory has no destination directory, extract files explicitly from the directory
                ProcessExplicitDirectoryFiles(directoryNode, relativeSourceDirectory);
            }
            else
            {
                // ensure the source directory exists
                string sourceDirectory = Path.Combine(_sourceRootDirectory, relativeSourceDirectory);
                // This existence check applies only to folder mappings. Missing sources in
                // explicit File mappings show up later as warnings in CopyFiles.
                if (!Directory.Exists(sourceDirectory))
                {
                    _errors.Add(String.Format("Error - Source directory does not exist - \"{0}\"", sourceDirectory));
                    return;
                }

                // Set recursive flag
                bool recursive = false;
                XmlAttribute recursiveAttribute = directoryNode.Attributes["recursive"];
                if (null != recursiveAttribute)
                {
                    // A missing or unparsable recursive attribute means false. TryParse already
                    // yields false on failure, so the assignment only restates that.
                    if (!Boolean.TryParse(recursiveAttribute.Value, out recursive))
                    {
                        recursive = false;
                    }
                }

                // For example, source lib\x with destination SDK\lib maps lib\x\foo.h to
                // SDK\lib\foo.h.
                AddDirectoryContentsToMap(relativeSourceDirectory, recursive, destinationAttribute.Value);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void AddDirectoryContentsToMap(string relativeSourceDirectory, bool recursive, string relativeDestinationDirectory)
        {
            // add all files contained in relativeSourceDirectory to the file map
            string[] sourceFiles = Directory.GetFiles(Path.Combine(_sourceRootDirectory, relativeSourceDirectory));
            // Only files directly in this directory are listed here; subdirectories are handled by
            // the recursion below. An empty directory adds no entries, so it is never created at
            // the destination.
            for (int index = 0; index < sourceFiles.Length; ++index)
            {
                string sourceFile = sourceFiles[index];
                string fileName = Path.GetFileName(sourceFile);
                string destinationFilePath = Path.Combine(relativeDestinationDirectory, fileName);

                // A second source for the same destination is appended rather than replacing the
                // first. CopyFiles then warns about the conflict and copies the first source.
                if (!_destinationFileMap.ContainsKey(destinationFilePath))
                {
                    List<string> sourcePath = new List<string>();
                    sourcePath.Add(Path.Combine(relativeSourceDirectory, fileName));
                    _destinationFileMap.Add(destinationFilePath, sourcePath);
                }
                else
                {
                    _destinationFileMap[destinationFilePath].Add(Path.Combine(relativeSourceDirectory, fileName));
                }
            }

            if (recursive)
            {
                string[] sourceDir = Directory.GetDirectories(Path.Combine(_sourceRootDirectory, relativeSourceDirectory));
                for (int index = 0; index < sourceDir.Length; ++index)
                {
                    string directory = sourceDir[index];
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    // Each subdirectory is mirrored under the destination with the same name. For
                    // example, lib\x\sub goes to SDK\lib\sub, and recursive stays true all the way
                    // down.
                    AddDirectoryContentsToMap(Path.Combine(relativeSourceDirectory, dirInfo.Name), recursive, Path.Combine(relativeDestinationDirectory, dirInfo.Name));
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void ProcessExplicitDirectoryFiles(System.Xml.XmlNode directoryNode, string relativeSourceDirectory)
        {
            Dictionary<string, string> explicitMappings = new Dictionary<string, string>();

            // Orphans are allowed by default. With allowOrphans set to false, files in the source
            // directory that no File element names produce warnings.
            bool allowOrphans = true;
            XmlAttribute allowOrphansAttribute = directoryNode.Attributes["allowOrphans"];
            if (allowOrphansAttribute != null)
            {
                // On a parse failure TryParse sets allowOrphans to false. An error is recorded,
                // and the orphan check below still runs.
                if (!Boolean.TryParse(allowOrphansAttribute.Value, out allowOrphans))
                {
                    _errors.Add(String.Format("Unable to parse boolean value \"{0}\"", allowOrphansAttribute.Value));
                }
            }

            //// path for destination in build tree               
            foreach (XmlNode fileNode in directoryNode.SelectNodes("File"))
            {
                // Each File element needs a name, which is a file in the source directory, and a
                // destination, which is the full destination path including the file name, unlike
                // a Directory destination. If either is missing, the element is skipped with an
                // error.
                XmlAttribute nameAttribute = fileNode.Attributes["name"];
                if (nameAttribute == null)
                {
                    _errors.Add(String.Format("File node has no name attribute \"{0}\"", fileNode.OuterXml));
                    continue;
                }

                XmlAttribute destinationAttribute = fileNode.Attributes["destination"];
                if (destinationAttribute == null)
                {
                    _errors.Add(String.Format("File node has no destination attribute \"{0}\"", fileNode.OuterXml));
                    continue;
                }

                // The name is recorded only for the orphan check. A name repeated within the same
                // Directory still adds another source entry below, which CopyFiles then reports as
                // a multiple-source warning.
                explicitMappings[nameAttribute.Value] = destinationAttribute.Value;

                if (!_destinationFileMap.ContainsKey(destinationAttribute.Value))
                {
                    List<string> sourcePath = new List<string>();
                    sourcePath.Add(Path.Combine(relativeSourceDirectory, nameAttribute.Value));
                    _destinationFileMap.Add(destinationAttribute.Value, sourcePath);
                }
                else
                {
                    _destinationFileMap[destinationAttribute.Value].Add(Path.Combine(relativeSourceDirectory, nameAttribute.Value));
                }
            }

            //// check for orphan files
            if (!allowOrphans)
            {
                // Orphan detection compares bare file names in the top level of the source
                // directory only, so files in its subdirectories are never reported.
                foreach (string sourceFile in Directory.GetFiles(Path.Combine(_sourceRootDirectory, relativeSourceDirectory)))
                {
                    string fileName = Path.GetFileName(sourceFile);
                    if (!explicitMappings.ContainsKey(fileName))
                    {
                        _warnings.Add(String.Format("Warning - File \"{0}\" not mapped", Path.Combine(relativeSourceDirectory, fileName)));
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void CopyFiles()
        {
            // copy files
            foreach (string destination in _destinationFileMap.Keys)
            {
                if (_destinationFileMap[destination].Count < 1)
                {
                    _warnings.Add(String.Format("Warning - Source file for \"{0}\" not found", destination));
                    continue;
                }

                // Several directives mapped to this destination. Every source is listed as a
                // warning, and only the first is copied.
                if (_destinationFileMap[destination].Count > 1)
                {
                    _warnings.Add(String.Format("Warning - file \"{0}\" copied from multiple source locations:", destination));
                    foreach (string location in _destinationFileMap[destination])
                    {
                        _warnings.Add(String.Format("Warning -    {0}", location));
                    }
                }

                // The source path becomes absolute through _sourceRootDirectory. The destination
                // is combined with _destinationRootDirectory, which stays relative to the current
                // directory unless given absolute. A key with no directory part gets an empty
                // GetDirectoryName and lands directly in the destination root.
                string sourceFile = _destinationFileMap[destination][0];
                string sourceFileDirectory = Path.GetDirectoryName(sourceFile);
                string destinationDirectory = Path.GetDirectoryName(destination);
                string sourceFilePath = Path.Combine(_sourceRootDirectory, sourceFile);
                string sourceDirectoryPath = Path.Combine(_sourceRootDirectory, sourceFileDirectory);
                string destinationFile = Path.Combine(_destinationRootDirectory, destination);
                string destinationDirectoryPath = Path.Combine(_destinationRootDirectory, destinationDirectory);

                // ensure directory exists
                if (!Directory.Exists(destinationDirectoryPath))
                {
                    try
                    {
                        Directory.CreateDirectory(destinationDirectoryPath);
                    }
                    catch (System.Exception ex)
                    {
                        _errors.Add(String.Format("Unable to create directory \"{0}\" - \"{1}\"", destinationDirectoryPath, ex.Message));
                        continue;
                    }
                }

                // An existing destination file is skipped silently unless AllowOverwrite is true.
                if (!File.Exists(destinationFile) || _allowOverwrite)
                {
                    if (File.Exists(destinationFile))
                    {
                        // destination file may be readonly, so change attributes to normal
                        try
                        {
                            // Clears read-only and other attributes so that File.Copy with
                            // overwrite can replace the file. If this fails, an error is recorded
                            // but the copy is still attempted.
                            File.SetAttributes(destinationFile, FileAttributes.Normal);
                        }
                        catch (System.Exception ex)
                        {
                            string errorMessage = String.Format("Unable to set file attributes to \"Normal\" for \"{0}\" - \"{1}\"", destinationFile, ex.Message);
                            _errors.Add(errorMessage);
                            Console.WriteLine(errorMessage);
                        }
                    }

                    // A missing source is only a warning, so it does not change the exit code.
                    if (!File.Exists(sourceFilePath))
                    {
                        _warnings.Add(String.Format("Warning - unable to find source file \"{0}\"", sourceFile));
                        continue;
                    }

                    // copy the file over
                    Console.WriteLine("Copying file \"{0}\" to \"{1}\"", sourceFilePath, destinationFile);
                    try
                    {
                        // Overwrite is passed as true because the decision to replace an existing
                        // file was already made above.
                        File.Copy(sourceFilePath, destinationFile, true);
                    }
                    catch (System.Exception ex)
                    {
                        string errorMessage = String.Format("Unable to copy file \"{0}\" - \"{1}\"", destinationFile, ex.Message);
                        _errors.Add(errorMessage);
                        Console.WriteLine(errorMessage);
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void CheckForDuplicateFileNames(List<string> includePaths, List<string> excludePaths)
        {
            // Maps a lower-cased file name to every full path under the include paths that has
            // that name. Any name with more than one path is reported as a duplicate.
            Dictionary<string, List<string>> fileHits = new Dictionary<string, List<string>>();

            // store excluded paths
            List<string> relExcludePaths = new List<string>();
            foreach (string excludePath in excludePaths)
            {
                // Exclusions are lower-cased prefixes of destRoot\path. They are compared with the
                // paths Directory.GetFiles builds from destRoot\includePath, so include and
                // exclude paths must be written in the same form to match.
                relExcludePaths.Add(Path.Combine(_destinationRootDirectory, excludePath).ToLower());
            }

            // iterate over included paths
            foreach (string includePath in includePaths)
            {
                // iterate over all files
                string[] files = Directory.GetFiles(Path.Combine(_destinationRootDirectory, includePath), "*.*", SearchOption.AllDirectories);
                // With DestinationDirectory DeployedSDK, include inc and exclude inc\old, the file
                // DeployedSDK\inc\old\a.h is skipped. DeployedSDK\inc\a.h and
                // DeployedSDK\inc\x\A.H are reported as duplicates of a.h, because names are
                // compared case-insensitively.
                foreach (string filePath in files)
                {
                    string fileNameOnly = Path.GetFileName(filePath).ToLower();
                    string lowerFilePath = filePath.ToLower();

                    // check to see if excluded
                    bool excluded = false;
                    foreach (string relExcludePath in relExcludePaths)
                    {
                        if (lowerFilePath.StartsWith(relExcludePath))
                        {
                            excluded = true;
                            break;
                        }
                    }
                    if (excluded)
                    {
                        continue;
                    }

                    // add to return value
                    if (fileHits.ContainsKey(fileNameOnly))
                    {
                        fileHits[fileNameOnly].Add(filePath);
                    }
                    else
                    {
                        List<string> pathList = new List<string>();
                        pathList.Add(filePath);
                        fileHits.Add(fileNameOnly, pathList);
                    }
                }
            }

            // display duplicate files
            foreach (string fileName in fileHits.Keys)
            {
                // Duplicates become warnings only, so they never affect the exit code.
                if (fileHits[fileName].Count > 1)
                {
                    _warnings.Add(String.Format("Warning - file \"{0}\" found in multiple locations", fileName));
                    foreach (string location in fileHits[fileName])
                    {
                        _warnings.Add(String.Format("Warning -     {0}", location));
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void GenerateReport(string path, Dictionary<string, KeyValuePair<string, int>> p4Mapping)
        {
            XmlDocument doc = new XmlDocument();

            // The declaration and the stylesheet processing instruction come before the single
            // TransformReport root. That root holds Messages followed by Directories.
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", null, null);
            doc.AppendChild(xmlDeclaration);

            // The href is relative, so an XSLT processor resolves DirectoryBrowser.xslt next to
            // wherever the report is saved.
            XmlProcessingInstruction reportProcessingInstruction = doc.CreateProcessingInstruction("xml-stylesheet", "type='text/xsl' href='DirectoryBrowser.xslt'");
            doc.AppendChild(reportProcessingInstruction);

            XmlNode reportNode = doc.CreateNode(XmlNodeType.Element, "TransformReport", null);
            doc.AppendChild(reportNode);
            AddMessages(reportNode);
            AddDirectories(reportNode, p4Mapping);

            // Save creates the file or overwrites an existing one at path.
            doc.Save(path);
        }

        /////////////////////////////////////////////////////////////////////////
        private static void AddMessages(XmlNode parentNode)
        {
            // Produces Messages/Errors/Error and Messages/Warnings/Warning. Each message goes in a
            // Text attribute, so quotes and angle brackets in it are escaped when the document is
            // written.
            XmlNode messagesNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Messages", null);
            parentNode.AppendChild(messagesNode);

            XmlNode errorsNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Errors", null);
            messagesNode.AppendChild(errorsNode);

            foreach (string error in _errors)
            {
                XmlNode errorNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Error", null);
                XmlAttribute errorAttribute = parentNode.OwnerDocument.CreateAttribute("Text");
                errorAttribute.Value = error;
                errorNode.Attributes.Append(errorAttribute);
                errorsNode.AppendChild(errorNode);
            }

            XmlNode warningsNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Warnings", null);
            messagesNode.AppendChild(warningsNode);

            foreach (string warning in _warnings)
            {
                XmlNode warningNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Warning", null);
                XmlAttribute warningAttribute = parentNode.OwnerDocument.CreateAttribute("Text");
                warningAttribute.Value = warning;
                warningNode.Attributes.Append(warningAttribute);
                warningsNode.AppendChild(warningNode);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static void AddDirectories(XmlNode parentNode, Dictionary<string, KeyValuePair<string, int>> p4Mapping)
        {
            XmlDocument ownerDoc = parentNode.OwnerDocument;

            XmlNode directoriesNode = ownerDoc.CreateNode(XmlNodeType.Element, "Directories", null);
            parentNode.AppendChild(directoriesNode);

            // Each destination becomes a File element nested under Directory elements that mirror
            // its path, with a SourcePaths list of every source that claimed it, in map order.
            foreach (KeyValuePair<string, List<string>> fileInfo in _destinationFileMap)
            {
                XmlNode fileNode = CreateFileNode(fileInfo.Key, directoriesNode);

                XmlNode sourcePathsNode = ownerDoc.CreateNode(XmlNodeType.Element, "SourcePaths", null);

                foreach (string sourcePath in fileInfo.Value)
                {
                    XmlNode pathNode = ownerDoc.CreateNode(XmlNodeType.Element, "Path", null);
                    XmlAttribute pathAttribute = ownerDoc.CreateAttribute("Value");
                    XmlAttribute revisionAttribute = ownerDoc.CreateAttribute("Revision");

                    FileInfo fileInformation = new FileInfo(Path.Combine(_sourceRootDirectory, sourcePath));
                    // The lower-cased FullName matches the keys Main builds from p4 output,
                    // because CreateSourcesFile wrote these same FullName values for p4 to read.
                    string lowerCasedFileName = fileInformation.FullName.ToLower();

                    if (p4Mapping != null && p4Mapping.ContainsKey(lowerCasedFileName))
                    {
                        pathAttribute.Value = p4Mapping[lowerCasedFileName].Key;
                        revisionAttribute.Value = p4Mapping[lowerCasedFileName].Value.ToString();
                    }
                    else
                    {
                        // Without a depot mapping, the source path relative to the source root is
                        // reported, and the Revision attribute is still appended with an empty
                        // value.
                        pathAttribute.Value = sourcePath;
                    }
                    pathNode.Attributes.Append(pathAttribute);
                    pathNode.Attributes.Append(revisionAttribute);
                    sourcePathsNode.AppendChild(pathNode);
                }
                fileNode.AppendChild(sourcePathsNode);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        private static XmlNode CreateFileNode(string filePath, XmlNode parentNode)
        {
            // Splits at the first backslash and recurses on the rest, reusing a Directory element
            // already present for that segment. For example, SDK/inc/a.h becomes Directory
            // Name=SDK, then Directory Name=inc, then File Name=a.h.
            string parsedFilePath = filePath.Replace('/', '\\');

            // does the file have a subdirectory
            if (parsedFilePath.Contains("\\"))
            {
                char[] delimiter = new char[] { '\\' };
                string[] parsedPath = parsedFilePath.Split(delimiter, 2);

                // see if the xml file already has a directory matching parsedPath[0]
                XmlNode directoryNode = parentNode.SelectSingleNode(String.Format("Directory[@Name='{0}']", parsedPath[0]));
                if (directoryNode == null)
                {
                    directoryNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Directory", null);
                }
                XmlAttribute directoryNameAttribute = parentNode.OwnerDocument.CreateAttribute("Name");
                directoryNameAttribute.Value = parsedPath[0];
                directoryNode.Attributes.Append(directoryNameAttribute);
                parentNode.AppendChild(directoryNode);

                // Returns the innermost File element so AddDirectories can attach SourcePaths to
                // it.
                return CreateFileNode(parsedPath[1], directoryNode);
            }
            else
            {
                XmlNode fileNode = parentNode.OwnerDocument.CreateNode(XmlNodeType.Element, "File", null);
                XmlAttribute nameAttribute = parentNode.OwnerDocument.CreateAttribute("Name");
                nameAttribute.Value = parsedFilePath;
                fileNode.Attributes.Append(nameAttribute);
                parentNode.AppendChild(fileNode);

                return fileNode;
            }
        }

        private static void CreateSourcesFile(string filePath)
        {
            // CreateText replaces any existing file. Each line written is one absolute source
            // path, and Main passes this file to p4 with -x.
            TextWriter writer = File.CreateText(filePath);

            // Every source of every destination is written, including duplicates and sources that
            // CopyFiles skipped or could not find.
            foreach (KeyValuePair<string, List<string>> fileInfo in _destinationFileMap)
            {
                foreach (string sourcePath in fileInfo.Value)
                {
                    FileInfo fileInformation = new FileInfo(Path.Combine(_sourceRootDirectory, sourcePath));
                    writer.WriteLine(fileInformation.FullName);
                }
            }

            writer.Close();
            writer.Dispose();
        }
    }
}
