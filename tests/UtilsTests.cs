/*
 * Tests for Utils: each builds its inputs, calls Utils directly or through reflection, and
 * compares the results with values got independently, from git, the assembly's attributes, SHA-512
 * and the stub servers under stubs. The UUID test loads a patched copy of the assembly and points
 * XDG_DATA_HOME at a fresh temp folder, so it does not touch the real data folder. The download
 * test expects the stub distribution server to be serving the stub installer built under stubs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EpicPenWebInstaller;
using Xunit;

namespace WebInstaller.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Collects every reported value in order, so a test can check the last one.
        /// </summary>
        class ListProgress : IProgress<long>
        {
            public List<long> Reports = new List<long>();
            public void Report(long value) { Reports.Add(value); }
        }

        static string Git(string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false.
            var git = Process.Start(new ProcessStartInfo("git", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps a full pipe from blocking git.
            var output = git.StandardOutput.ReadToEnd().Trim();
            git.WaitForExit();
            return output;
        }

        [Fact]
        public void GetBuildInfoReturnsThisBuildsValues()
        {
            var buildInfo = Utils.GetBuildInfo();
            var informationalVersion = typeof(Utils).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            Assert.Equal(Git("rev-parse HEAD"), buildInfo.gitSHA);
            Assert.Equal(informationalVersion.Split('+')[0], buildInfo.version);
            Assert.Equal(Git("rev-parse --abbrev-ref HEAD"), buildInfo.branchName);
            // An unstamped build is expected to report build id "0" and no UUID.
            Assert.Equal("0", buildInfo.buildId);
            Assert.Null(buildInfo.uuid);
        }

        [Fact]
        public async Task TrySaveUUIDSavesTheStampedUUID()
        {
            var header = Guid.Parse("c7291d04-cad9-4735-92f1-56cece4ecaee").ToString("N");
            // Converts the hex text two digits at a time, giving bytes in text order rather than
            // in Guid.ToByteArray's mixed-endian order.
            var headerBytes = Enumerable.Range(0, 16).Select(i => Convert.ToByte(header.Substring(i * 2, 2), 16)).ToArray();
            var exe = File.ReadAllBytes(typeof(Utils).Assembly.Location);
            // First throws if the marker bytes are absent from the assembly file.
            var offset = Enumerable.Range(0, exe.Length - 16).First(i => exe.Skip(i).Take(16).SequenceEqual(headerBytes));
            var uuid = Guid.NewGuid();
            // Sets the low bit of the byte 16 past the marker's start, then writes the new UUID 32
            // bytes past it; the test expects the patched copy to report that UUID.
            exe[offset + 16] |= 1;
            uuid.ToByteArray().CopyTo(exe, offset + 32);

            var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // Loading the patched bytes gives a separate assembly, so its Utils is reached only by
            // reflection and its result read as dynamic.
            var stampedUtils = Assembly.Load(exe).GetType("EpicPenWebInstaller.Utils");
            await (Task)stampedUtils.GetMethod("TrySaveUUID").Invoke(null, null);
            dynamic buildInfo = stampedUtils.GetMethod("GetBuildInfo").Invoke(null, null);

            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Epic Pen Services", "webinstaller.uuid.bin");
            // Checks that the XDG_DATA_HOME redirect moved the save location into the temp folder.
            Assert.StartsWith(dataHome, saved);
            Assert.Equal(uuid.ToByteArray(), File.ReadAllBytes(saved));
            Assert.Equal(uuid, (Guid?)buildInfo.uuid);
            Directory.Delete(dataHome, true);
        }

        [Fact]
        public async Task CopyToAndHashAsyncCopiesHashesAndReports()
        {
            // 53 bytes with a 16-byte buffer: three full chunks plus a 5-byte tail, so the final
            // partial read is covered.
            var data = new byte[16 * 3 + 5];
            new Random(1).NextBytes(data);
            var destination = new MemoryStream();
            var progress = new ListProgress();

            var hash = await Utils.CopyToAndHashAsync(new MemoryStream(data), destination, true, progress, bufferSize: 16);

            Assert.Equal(data, destination.ToArray());
            Assert.Equal(SHA512.Create().ComputeHash(data), hash);
            Assert.Equal(data.Length, progress.Reports.Last());
            // With false as the third argument, the copy is expected to return no hash.
            Assert.Null(await Utils.CopyToAndHashAsync(new MemoryStream(data), new MemoryStream(), false, progress, bufferSize: 16));
        }

        [Fact]
        public async Task DownloadAndRunLatestInstallerRunsTheServedInstaller()
        {
            var served = Path.Combine(Git("rev-parse --show-toplevel"), "stubs", "Installer", "bin", "Debug", "net48", "Installer.exe");
            var before = Directory.GetFiles(Path.GetTempPath(), "ep.setup.*.exe");
            var statuses = new List<Utils.InstallerDownloadStatus>();
            var progress = new List<double>();

            await Utils.DownloadAndRunLatestInstaller(statuses.Add, progress.Add);

            // Single fails unless exactly one new setup file appeared in the temp folder.
            var saved = Directory.GetFiles(Path.GetTempPath(), "ep.setup.*.exe").Except(before).Single();
            Assert.Equal(new[] { Utils.InstallerDownloadStatus.Requested, Utils.InstallerDownloadStatus.Downloading, Utils.InstallerDownloadStatus.Completed }, statuses.ToArray());
            Assert.Equal(1, progress.Last());
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(saved));
            var stopwatch = Stopwatch.StartNew();
            // The installer runs on its own, so its .args file is polled for up to 30 seconds.
            while (!File.Exists(saved + ".args") && stopwatch.Elapsed < TimeSpan.FromSeconds(30))
                await Task.Delay(100);
            // The installer is expected to get this process's arguments followed by
            // --webInstaller.
            Assert.Equal(Environment.GetCommandLineArgs().Skip(1).Append("--webInstaller"), File.ReadAllLines(saved + ".args"));
            File.Delete(saved);
            File.Delete(saved + ".args");
        }
    }
}
