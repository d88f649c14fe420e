/*
 * Builds throwaway registry trees as folders holding security.sddl files, runs FixADataRegKey.exe
 * under mono with REGISTRY_ROOT pointing at the tree, and then reads back the descriptors it left.
 * Each test calls Tree first, then Run, then Sddl to inspect results. Most cases expect the three
 * allow rules of SOFTWARE copied into AccessData and the keys below it; the others expect files
 * left untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FixADataRegKey.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// A protected DACL of three container-inherit allow rules. SoftwareRules holds those same
        /// ACE strings so that rewritten text can be searched for each one.
        /// </summary>
        private const string Software = "O:BAG:SYD:PAI(A;CI;KA;;;SY)(A;CI;KA;;;BA)(A;CI;KR;;;BU)";
        private static readonly string[] SoftwareRules = { "(A;CI;KA;;;SY)", "(A;CI;KA;;;BA)", "(A;CI;KR;;;BU)" };

        // Lays out SOFTWARE with the given descriptor and, under it, each key with its own (or none).
        private static string Tree(params string[] keysAndSddl)
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "SOFTWARE"));
            File.WriteAllText(Path.Combine(root, "SOFTWARE", "security.sddl"), Software);
            // Arguments come in pairs: a key path relative to SOFTWARE, then its SDDL, or null for
            // no security file. An odd count reads past the end of the array.
            for (int i = 0; i < keysAndSddl.Length; i += 2)
            {
                string key = Path.Combine(root, "SOFTWARE", keysAndSddl[i]);
                // CreateDirectory also makes missing parents, so a nested key such as
                // AccessData/A/A1 works in any order.
                Directory.CreateDirectory(key);
                if (keysAndSddl[i + 1] != null)
                    File.WriteAllText(Path.Combine(key, "security.sddl"), keysAndSddl[i + 1]);
            }
            return root;
        }

        private static string Sddl(string root, string key)
        {
            string file = Path.Combine(root, "SOFTWARE", key, "security.sddl");
            // Null means no file was ever written, which tests use to show a key was not touched.
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static string Run(string root)
        {
            // The exe is looked up in the test assembly's own directory.
            ProcessStartInfo start = new ProcessStartInfo("mono", "FixADataRegKey.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["REGISTRY_ROOT"] = root;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Even runs expected to report problems must exit with zero.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static void AssertHasSoftwareRules(string sddl)
        {
            foreach (string rule in SoftwareRules)
                Assert.Contains(rule, sddl);
        }

        [Fact]
        public void AddsSoftwareRulesToAccessDataAndEveryKeyBelow()
        {
            string root = Tree("AccessData", null, "AccessData/A", "D:(A;;KR;;;WD)", "AccessData/A/A1", null, "AccessData/B", null,
                "AccessData/Unreadable", "not a descriptor", "AccessData/Unreadable/Below", null);
            // The invalid SDDL makes the stub's parse fail; the run should report it and skip
            // Below.
            Assert.Contains("There was a problem obtaining subkey from the registry:Unreadable", Run(root));
            Assert.Null(Sddl(root, "AccessData/Unreadable/Below"));
            foreach (string key in new[] { "AccessData", "AccessData/A", "AccessData/A/A1", "AccessData/B" })
                AssertHasSoftwareRules(Sddl(root, key));
            // Existing rules survive, so rules are added rather than replaced.
            Assert.Contains("(A;;KR;;;WD)", Sddl(root, "AccessData/A"));
        }

        [Fact]
        public void RewritesAccessDataUnlessSystemAndAdministratorsHaveFullControl()
        {
            // SY and BA already have full control, so neither AccessData nor Sub should be
            // written.
            string fixedAlready = "D:(A;CI;KA;;;SY)(A;CI;KA;;;BA)";
            string root = Tree("AccessData", fixedAlready, "AccessData/Sub", null);
            Run(root);
            Assert.Equal(fixedAlready, Sddl(root, "AccessData"));
            Assert.Null(Sddl(root, "AccessData/Sub"));

            root = Tree("AccessData", "D:(A;CI;KA;;;SY)", "AccessData/Sub", null);
            Run(root);
            AssertHasSoftwareRules(Sddl(root, "AccessData"));
            AssertHasSoftwareRules(Sddl(root, "AccessData/Sub"));

            // An extra rule for a user SID should be reported, yet AccessData is still rewritten.
            root = Tree("AccessData", fixedAlready + "(A;;KR;;;S-1-5-21-1-2-3-1001)");
            Assert.Contains("There was a problem while checking", Run(root));
            AssertHasSoftwareRules(Sddl(root, "AccessData"));
        }

        [Fact]
        public void WithoutAccessDataChangesNothing()
        {
            string root = Tree();
            Run(root);
            Assert.Equal(new[] { Path.Combine(root, "SOFTWARE") }, Directory.GetDirectories(root));
            Assert.Equal(new[] { Path.Combine(root, "SOFTWARE", "security.sddl") }, Directory.GetFiles(Path.Combine(root, "SOFTWARE")));
            // The empty key name resolves to SOFTWARE's own file, which must be unchanged.
            Assert.Equal(Software, Sddl(root, ""));
        }
    }
}
