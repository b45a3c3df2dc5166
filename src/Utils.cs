using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EpicPenWebInstaller
{
    class Utils
    {
        public enum Product { epicpen, tokyo };
#if TOKYO
        public static Product product = Product.tokyo;
#else
        public static Product product;
#endif

        public class BuildInfo
        {
            public string buildId { get; set; }
            public string gitSHA { get; set; }
            public string version { get; set; }
            public DateTimeOffset buildDate { get; set; }
            public string branchName { get; set; }
            public string buildNumber { get; set; }
            public Guid? uuid { get; set; }
        }

        static bool verifyFileHash = true;
#pragma warning disable CS1998
        public static async Task<byte[]> CopyToAndHashAsync(Stream source, Stream destination, bool calculateHash, IProgress<long> progress, CancellationToken cancellationToken = default(CancellationToken), int bufferSize = 4096)
        {
            byte[] buffer = new byte[bufferSize];
            byte[] previousBuffer = new byte[bufferSize];
            int previousRead = 0;
            long totalRead = 0;
            SHA512 sha512 = SHA512.Create();

            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                var writeTask = destination.WriteAsync(buffer, 0, read, cancellationToken);

                if (calculateHash)
                {
                    if (previousRead > 0)
                        sha512.TransformBlock(previousBuffer, 0, previousRead, previousBuffer, 0);
                }

                cancellationToken.ThrowIfCancellationRequested();

                totalRead += read;
                progress.Report(totalRead);

                // Cache the last buffer read in a different buffer so it can be transformed with transformFinal on termination
                if (calculateHash)
                {
                    buffer.CopyTo(previousBuffer, 0);
                    previousRead = read;
                }

                await writeTask;
            };

            if (calculateHash)
            {
                sha512.TransformFinalBlock(previousBuffer, 0, previousRead);
                return sha512.Hash;
            }

            return null;
        }

        public static BuildInfo GetBuildInfo()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var names = assembly.GetManifestResourceNames();
            string buildInfoManifestName = "EpicPenWebInstaller.buildInfo.generated.json";

            var uuid = ReadUUID();

            using (Stream stream = assembly.GetManifestResourceStream(buildInfoManifestName))
            using (StreamReader reader = new StreamReader(stream))
            {
                string result = reader.ReadToEnd();


                var jsonStringtoDict = result.Trim().Trim(new char[] { '{', '}'}).Split(',').Select(str =>
                {
                    var idx = str.Trim().IndexOf(':');
                    return new string[] { str.Trim().Substring(0, idx), str.Trim().Substring(idx + 2, str.Trim().Length - idx - 2) };
                }).ToArray();

                Dictionary<string, string> buildInfoDict = new Dictionary<string, string> { };
                foreach (var entry in jsonStringtoDict)
                {
                    var key = entry[0].Trim(new char[] { '\"' });
                    var value = entry[1].Trim(new char[] { '\"' });

                    buildInfoDict.Add(key, value);
                }
                return new BuildInfo {
                    buildId = buildInfoDict["buildId"],
                    gitSHA = buildInfoDict["gitSHA"],
                    version = buildInfoDict["version"],
                    buildDate = DateTimeOffset.Parse(buildInfoDict["buildDate"]),
                    branchName = buildInfoDict["branchName"],
                    buildNumber = buildInfoDict["buildNumber"],
                    uuid = uuid
                };
            }
        }

        static string GetInstallerAssemblyDownloadURL()
        {
            bool isArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

            return $"https://distribution.{((product == Product.tokyo) ? "tokyo.example" : "epicpen.example")}/win/{((isArm64) ? "arm64" : "x64")}/stable/standalone?client=webInstaller&clientVersion={Assembly.GetExecutingAssembly().GetName().Version}";
        }

        public static Guid? ReadUUID()
        {
            var uuidConstHexBE = Guid.Parse("c7291d04-cad9-4735-92f1-56cece4ecaee");

            var uuid = Guid.Empty;
            var didRead = false;

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EpicPenWebInstaller.uuid.bin"))
            using (var reader = new BinaryReader(stream))
            {
                var headerUUID = new Guid(reader.ReadBytes(16));

                didRead = (reader.ReadUInt64() & 0x01) != 0;
                uint versionNumber = (uint)reader.ReadUInt64();
                uuid = new Guid(reader.ReadBytes(16));
            }

            return didRead ? uuid : (Guid?)null;
        }

        public static async Task TrySaveUUID()
        {
            var uuid = ReadUUID();

            if (uuid.HasValue)
            {
                var location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product == Product.epicpen ? "Epic Pen Services" : "Tokyo Services");
                var path = Path.Combine(location, "webinstaller.uuid.bin");

                if (!Directory.Exists(location)) Directory.CreateDirectory(location);

                using (FileStream file = File.Create(path))
                {
                    await file.WriteAsync(uuid.Value.ToByteArray(), 0, 16);
                }
            }
        }

        public enum InstallerDownloadStatus
        {
            Requested,
            Downloading,
            Completed
        }

        public static async Task DownloadAndRunLatestInstaller(Action<InstallerDownloadStatus> status, Action<double> progress)
        {
            long fileSize;

            var sessionUUID = Guid.NewGuid();

            // fixes issue for older devices that don't use new security protocol by default
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var tempPath = Path.GetTempPath();

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };

                status(InstallerDownloadStatus.Requested);
                progress(0.1);

                var response = await httpClient.GetAsync(GetInstallerAssemblyDownloadURL(), HttpCompletionOption.ResponseHeadersRead);

                //This is a bit hacky since the sasURL we recieve only has the digest at the time of the inital request
                //but a few hours after it expires it will return a SAS that strips away the digest header.
                //Azure checks the integrity with their own built in methods anyway.
                verifyFileHash = !response.RequestMessage.RequestUri.Host.EndsWith("blob.core.windows.net") && verifyFileHash;
                var responseSHA512 = verifyFileHash ? response.Headers.GetValues("Digest").First().Split(',').First(str => str.StartsWith("id-sha-512")).Split('=').Skip(1).First() : null;


                progress(0.1 + 0.04);

                if (response.IsSuccessStatusCode)
                {
                    status(InstallerDownloadStatus.Downloading);
                    progress(0.18);

                    var filePath = Path.Combine(Path.GetTempPath(), $"{((product == Product.tokyo) ? "tk" : "ep")}.setup.{sessionUUID}.exe");
                    using (FileStream file = File.Create(filePath))
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        var stopWatch = Stopwatch.StartNew();
                        fileSize = response.Content.Headers.ContentLength.Value;
                        var newHash = await CopyToAndHashAsync(stream, file, verifyFileHash, new Progress<long>((p) => { progress(0.2 + (double)p / fileSize * 0.8); }), bufferSize: 8388608);
                        if (verifyFileHash)
                        {

                            var calculatedSHA512 = BitConverter.ToString(newHash, 0, newHash.Length).Replace("-", "").ToUpperInvariant();
                            if (responseSHA512 != calculatedSHA512)
                            {
                                throw new Exception("File hashes did not match");
                            }
                        }
                        stopWatch.Stop();
                        progress(1);
                    }

                    Process.Start(filePath, String.Join(" ", Environment.GetCommandLineArgs().Skip(1).Append("--webInstaller")
                        .Select(arg => "\"" + Regex.Replace(arg, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"")));
                    status(InstallerDownloadStatus.Completed);
                }
                else
                {
                    throw new Exception($"Error downloading installer - {response.ReasonPhrase}");
                }
            }
        }

        public static void OpenURL(String URL)
        {
            Process.Start(URL);
        }

        public static void DownloadStandaloneInstallerManually()
        {
            OpenURL(GetInstallerAssemblyDownloadURL());
        }
    }
}
