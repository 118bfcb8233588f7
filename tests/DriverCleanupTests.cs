/*
 * Runs the built DriverCleanup.exe under Mono with /silent in a child process, with its WINDIR
 * pointed at a fresh temp tree, and then checks which files remain. Make builds the tree one file
 * at a time, RunSilent returns the exit code, and Left lists the remaining files as sorted
 * relative paths. Dispose removes the tree after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MobileEyesVDM.Tests
{
    /// <summary>
    /// Runs DriverCleanup as a user runs it, against a made Windows folder. The program lower-cases
    /// the inf paths it deletes, so the made tree has lower-case names as Windows writes them.
    /// </summary>
    public class DriverCleanupTests : IDisposable
    {
        private readonly string _Windir = Path.Combine(Path.GetTempPath(), "drivercleanup-" + Guid.NewGuid().ToString("N"));

        private int RunSilent()
        {
            // The exe path is quoted so that a base directory containing spaces stays one
            // argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverCleanup.exe") + "\" /silent");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["WINDIR"] = _Windir;
            // MONO_IOMAP=all asks Mono to resolve Windows-style paths without regard to case and
            // with backslashes mapped, so the program's paths reach the lower-case tree.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard error is drained before WaitForExit; waiting first could block if the
                // child filled the redirected pipe.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private void Make(string relativePath, string contents = "x")
        {
            string path = Path.Combine(_Windir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
        }

        private string[] Left()
        {
            // Ordinal order puts upper case first, so System32 paths precede inf paths and
            // DRVSTORE precedes drivers in the expected array; the +1 drops the separator after
            // _Windir.
            return Directory.GetFiles(_Windir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(_Windir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void SilentCleanupErasesTheDriverAndLeavesTheRest()
        {
            // oem1 names the driver in a ClassGuid line and oem2 in a HardwareId value, and both
            // go with their .pnf files; oem3 names another class and stays with its .pnf; oem4
            // holds only oem1's GUID in lower case and is also expected to stay.
            Make("inf/oem1.inf", "[Version]\r\nClassGuid={AE18AA60-7F6A-11d4-97DD-00010229B959}");
            Make("inf/oem1.pnf");
            Make("inf/oem2.inf", "HardwareId=3DC98A73-DBF9-4d0f-A14A-E1EB215DF41C");
            Make("inf/oem2.pnf");
            Make("inf/oem3.inf", "[Version]\r\nClassGuid={4d36e972-e325-11ce-bfc1-08002be10318}");
            Make("inf/oem3.pnf");
            Make("inf/oem4.inf", "ae18aa60-7f6a-11d4-97dd-00010229b959");
            // The ALTELIO_ME and ALTELIO_MEX driver files and firmware folders all go and
            // other.sys stays; in DRVSTORE both package folders of the driver are removed,
            // whatever the case of their names.
            Make("System32/drivers/ALTELIO_ME.sys");
            Make("System32/drivers/ALTELIO_MEX.sys");
            Make("System32/drivers/other.sys");
            Make("System32/ALTELIO_ME/firmware.bin");
            Make("System32/ALTELIO_MEX/firmware.bin");
            Make("System32/DRVSTORE/ALTELIO_ME_1234/ALTELIO_ME.sys");
            Make("System32/DRVSTORE/altelio_me_5678/altelio_me.inf");
            Make("System32/DRVSTORE/other_1/other.sys");

            Assert.Equal(0, RunSilent());

            Assert.Equal(new[] { "System32/DRVSTORE/other_1/other.sys", "System32/drivers/other.sys", "inf/oem3.inf", "inf/oem3.pnf", "inf/oem4.inf" }, Left());
            // The ALTELIO_ME folder itself must be gone, not just its file, and DRVSTORE keeps
            // only the unrelated package folder.
            Assert.False(Directory.Exists(Path.Combine(_Windir, "System32/ALTELIO_ME")));
            Assert.Equal(new[] { "other_1" }, Directory.GetDirectories(Path.Combine(_Windir, "System32/DRVSTORE")).Select(Path.GetFileName));
        }

        [Fact]
        public void SilentCleanupWithoutAnInfFolderFails()
        {
            Make("System32/drivers/ALTELIO_ME.sys");
            // With no inf folder the program reports failure and deletes nothing, not even the
            // driver file.
            Assert.NotEqual(0, RunSilent());
            Assert.Equal(new[] { "System32/drivers/ALTELIO_ME.sys" }, Left());
        }

        public void Dispose()
        {
            Directory.Delete(_Windir, true);
        }
    }
}
