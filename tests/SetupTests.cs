/*
 * Runs the built setup executable silently under Mono, with HOME and LOCALAPPDATA pointed at a new
 * folder, then checks the installed files, the setup log and the registry values. Key reads those
 * values straight from the values.xml files that Mono keeps under HOME, so no registry API is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The setup run as a process, into a LOCALAPPDATA and a HOME (which holds Mono's registry) of its own.</summary>
    public class SetupTests
    {
        /// <summary>
        /// Three folders above the test assembly's folder, taken as the repository root that holds
        /// the build output and the stubs.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SetupTests).Assembly.Location), "..", "..", ".."));

        static Dictionary<string, string> Key(string home, string path)
        {
            // Mono keeps each current-user key as a lower-cased folder path with forward slashes,
            // and each value element's name attribute becomes a dictionary key.
            string file = Path.Combine(home, ".mono", "registry", "CurrentUser", path.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        [Fact]
        public void SilentSetupInstallsAndRegistersTheAddIn()
        {
            string root = Files.Dir(), home = Path.Combine(root, "home"), local = Path.Combine(root, "local");
            Directory.CreateDirectory(home);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "out", "bin", "LorraVel-Operator-Setup", "LorraVel-Operator-Setup.exe") + "\" /S")
                { UseShellExecute = false, WorkingDirectory = root };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["LOCALAPPDATA"] = local;
            // The stub powershell folder comes first on PATH, so it is found before any other,
            // followed by the build's tools folder.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "powershell") + ":" + Path.Combine(Repo, "out", "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // With a two-minute limit, a hanging setup fails the test instead of stalling the
                // run.
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
            }
            string dir = Path.Combine(local, "Programs", "LorraVel Operator"), dll = Path.Combine(dir, "ai", "1.0.0", "LorraVel-AI.dll");
            Assert.True(File.Exists(Path.Combine(dir, "LorraVel-Operator.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "lorravel.ico")));
            Assert.Equal("LorraVel-AI", System.Reflection.AssemblyName.GetAssemblyName(dll).Name);
            // The setup logs that a companion program is absent but still exits with 0.
            Assert.Contains("PlanSwift not on this computer", File.ReadAllText(Path.Combine(local, "LorraVel", "operator-setup.log")));

            var com = Key(home, @"Software\Classes\CLSID\{6E2B1D4A-7C38-4F5E-9A61-3B0C8D2F7A19}\InprocServer32");
            // The COM server entry points at the installed DLL by file URL.
            Assert.Equal("file:///" + dll, com["CodeBase"]);
            Assert.Equal("LorraVel.AI.Connect", com["Class"]);
            Assert.Equal("LorraVel-AI, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", com["Assembly"]);
            Assert.Equal("{6E2B1D4A-7C38-4F5E-9A61-3B0C8D2F7A19}", Key(home, @"Software\Classes\LorraVel.AI\CLSID")[""]);
            // The same LoadBehavior value is asserted for each of the three hosts.
            foreach (var app in new[] { "Excel", "Word", "Outlook" })
                Assert.Equal("3", Key(home, @"Software\Microsoft\Office\" + app + @"\Addins\LorraVel.AI")["LoadBehavior"]);
        }
    }
}
