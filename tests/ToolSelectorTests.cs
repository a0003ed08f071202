/*
 * Runs the built selector executable under mono against generated .arxml files and checks which
 * program it reports starting. Each test writes a minimal AUTOSAR root whose xsi:schemaLocation
 * names a versioned schema file, optionally runs the install script from the stubs folder to write
 * a registry entry, then launches the selector and compares its trimmed standard output. The
 * install step must finish before the selector starts, because the selector reads that registry
 * entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutosarToolSelector.Tests
{
    public class ToolSelectorTests
    {
        /// <summary>
        /// Climbs four levels from tests/bin/Debug/&lt;framework&gt; up to the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Stubs = Path.Combine(Root, "stubs");
        static readonly string Explorer = Path.Combine(Stubs, "AutosarExplorer");
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own temp
        /// directory and registry folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        string Arxml(string name, string version)
        {
            string path = Path.Combine(dir, name);
            // The version is embedded in the schema file name; for example, "4-2-2" gives
            // AUTOSAR_4-2-2.xsd, and the tests use both hyphen and underscore separators.
            File.WriteAllText(path, "<AUTOSAR xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                $"xsi:schemaLocation=\"http://autosar.org/schema/r4.0 AUTOSAR_{version}.xsd\"/>");
            return path;
        }

        // Starts the program as a file association would, under mono with the stand-ins, after
        // the stand-in installer has registered installFolder (none: nothing is registered).
        string Open(string installFolder, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/AutosarToolSelector.exe"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            // Points mono's registry at the per-test folder, so the selector sees only what this
            // test's install step wrote.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            // Puts the stubs folder first on PATH, so programs looked up by name resolve there
            // before any system copy.
            info.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            if (installFolder != null)
            {
                var install = new ProcessStartInfo(Path.Combine(Stubs, "install-autosar-explorer"), new[] { installFolder });
                // The installer must use the same registry path, or the selector would not see its
                // entry.
                install.Environment["MONO_REGISTRY_PATH"] = info.Environment["MONO_REGISTRY_PATH"];
                Process.Start(install).WaitForExit();
            }
            using Process proc = Process.Start(info);
            // Reads all output before waiting for exit, so a full pipe buffer cannot block the
            // child process.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            Assert.Equal(0, proc.ExitCode);
            return output.Trim();
        }

        [Fact]
        public void Autosar4FileOpensInExec64Build()
        {
            string file = Arxml("my model.arxml", "4-2-2");
            Assert.Equal("AutosarExplorer Exec64 opened: " + file, Open(Explorer, file));
        }

        [Fact]
        public void Autosar3FileOpensInExec32Build()
        {
            string file = Arxml("model.arxml", "3_2_1");
            Assert.Equal("AutosarExplorer Exec32 opened: " + file, Open(Explorer, file));
        }

        [Fact]
        public void Autosar4FileOpensInExec32BuildWhenNoExec64IsInstalled()
        {
            string exec32 = Directory.CreateDirectory(Path.Combine(dir, "install/Exec32")).FullName;
            // Only the Exec32 build is copied, so the registered folder lacks Exec64.
            File.Copy(Path.Combine(Explorer, "Exec32/AutosarExplorer.exe"), Path.Combine(exec32, "AutosarExplorer.exe"));
            string file = Arxml("model.arxml", "4_0_3");
            Assert.Equal("AutosarExplorer Exec32 opened: " + file, Open(Path.Combine(dir, "install"), file));
        }

        [Fact]
        public void FileOpensInNotepadWhenNothingIsRegistered()
        {
            string file = Arxml("model.arxml", "4-2-2");
            Assert.Equal("notepad opened: " + file, Open(null, file));
            // A truncated file with no schemaLocation still goes to notepad.
            File.WriteAllText(file, "<AUTOSAR");
            Assert.Equal("notepad opened: " + file, Open(null, file));
        }

        [Fact]
        public void NoArgumentOrOtherSuffixStartsNothing()
        {
            Assert.Equal("", Open(Explorer, Arxml("model.xml", "4-2-2")));
            Assert.Equal("", Open(Explorer));
        }
    }
}
