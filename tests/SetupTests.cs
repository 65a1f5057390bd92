using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FXSearch.Tests
{
    // Runs FXSearchSetup.exe silent, as a user does.
    public class SetupTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "fxsetup-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        int Run(string args, out string stderr)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FXSearchSetup.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --silent " + args)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(start))
            {
                stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void InstallPutsTheHelperInTheTargetAndAgainReplacesIt()
        {
            string target = Path.Combine(home, "FXSearch");
            string err;
            Assert.Equal(0, Run("--target \"" + target + "\" --no-registry", out err));
            Assert.True(File.Exists(Path.Combine(target, "FXSearchHelper.exe")));
            Assert.False(Directory.Exists(Path.Combine(home, ".mono")));

            File.WriteAllText(Path.Combine(target, "old.txt"), "");
            Assert.Equal(0, Run("--target \"" + target + "\"", out err));
            Assert.False(File.Exists(Path.Combine(target, "old.txt")));
            Assert.True(File.Exists(Path.Combine(target, "FXSearchHelper.exe")));
            for (int v = 9; v <= 13; v++)
                Assert.Contains("PlayerDebugMode", File.ReadAllText(Path.Combine(home,
                    ".mono/registry/CurrentUser/software/adobe/csxs." + v + "/values.xml")));
        }

        [Fact]
        public void UninstallRemovesTheFolder()
        {
            string target = Path.Combine(home, "FXSearch");
            string err;
            Assert.Equal(0, Run("--target \"" + target + "\" --no-registry", out err));
            Assert.Equal(0, Run("--uninstall --target \"" + target + "\"", out err));
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void TargetThatCannotBeMadeExitsOneWithTheReason()
        {
            Directory.CreateDirectory(home);
            string file = Path.Combine(home, "file");
            File.WriteAllText(file, "");
            string err;
            Assert.Equal(1, Run("--target \"" + Path.Combine(file, "FXSearch") + "\" --no-registry", out err));
            Assert.Contains(file, err);
        }
    }
}
