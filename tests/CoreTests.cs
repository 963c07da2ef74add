/*
 * Covers Torritix.Core utilities: MD5 file hashes and salted MD5, XML serialization of
 * SerializableDictionary inside another object, directory-name cleaning, zip extraction and
 * zipping, and an event sent to DAWS. Each instance creates its own temp folder named by a new
 * GUID, and Dispose deletes that folder with everything in it. xUnit builds a new instance for
 * every test, so the file tests never see each other's files. The DAWS test reads daws.log and
 * requests.log from the TORRITIX_CLOUD_DATA folder. It clears TestRegistry first because it turns
 * on the test-server setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Xunit;

namespace Torritix.Tests
{
    public class CoreTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coretests-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void FileHashMatchesKnownMd5InAnyCaseAndSaltedHashVerifies()
        {
            var file = Path.Combine(_dir, "abc.bin");
            File.WriteAllText(file, "abc");
            var hash = EncryptionUtils.ComputeHashString(file);
            // The expected digest is in uppercase, so CompareHashes ignores case; the second
            // digest differs only in its last digit and must fail.
            Assert.True(EncryptionUtils.CompareHashes("900150983CD24FB0D6963F7D28E17F72", hash));
            Assert.False(EncryptionUtils.CompareHashes("900150983CD24FB0D6963F7D28E17F73", hash));

            var signed = EncryptionUtils.MD5WithSalt("https://cdn.example/pkg.exe");
            // MD5WithSalt returns 32 lowercase hex digits, yet VerifyMD5WithSalt below also
            // accepts the uppercase form.
            Assert.Matches("^[0-9a-f]{32}$", signed);
            // Different inputs, the empty string among them, must give different digests, so the
            // salt alone does not decide the result.
            Assert.NotEqual(EncryptionUtils.MD5WithSalt(""), EncryptionUtils.MD5WithSalt("a"));
            Assert.True(EncryptionUtils.VerifyMD5WithSalt("https://cdn.example/pkg.exe", signed.ToUpperInvariant()));
            Assert.False(EncryptionUtils.VerifyMD5WithSalt("https://cdn.example/other.exe", signed));
        }

        public class Item { public string Name; public long Size; }
        public class StateHolder
        {
            /// <summary>
            /// Guid keys and class values check that keys and values of types other than string
            /// survive XML serialization.
            /// </summary>
            public SerializableDictionary<Guid, Item> Map { get; set; }
            /// <summary>
            /// An empty dictionary placed before After checks that reading an empty element does
            /// not swallow the next property.
            /// </summary>
            public SerializableDictionary<int, DayOfWeek> Empty { get; set; }
            public string After { get; set; }
        }

        [Fact]
        public void SerializableDictionaryRoundTripsInsideAStateObject()
        {
            var id = Guid.NewGuid();
            var state = new StateHolder
            {
                Map = new SerializableDictionary<Guid, Item> { { id, new Item { Name = "Pkg", Size = 42 } }, { Guid.Empty, new Item { Name = "Other" } } },
                Empty = new SerializableDictionary<int, DayOfWeek>(),
                After = "tail",
            };
            var serializer = new XmlSerializer(typeof(StateHolder));
            var writer = new StringWriter();
            serializer.Serialize(writer, state);
            var copy = (StateHolder)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(2, copy.Map.Count);
            Assert.Equal("Pkg", copy.Map[id].Name);
            Assert.Equal(42, copy.Map[id].Size);
            Assert.Empty(copy.Empty);
            // After is written after both dictionaries, so its value shows the reader stopped at
            // the right element.
            Assert.Equal("tail", copy.After);
        }

        [Fact]
        public void DirNamesLoseInvalidCharacters()
        {
            // Colon, slash, angle brackets, question mark, star, bar and quote are removed rather
            // than replaced, and the outer spaces are trimmed; inner spaces stay.
            Assert.Equal("Photo Suite2 Trial", FileUtils.CleanDirNameForInvalidChars(" Photo: Suite/2 <Trial>?*|\" "));
        }

        [Fact]
        public void ExtractArchiveOverwritesFilesOfAnEarlierExtraction()
        {
            var source = Path.Combine(_dir, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "setup.cmd"), "new");
            File.WriteAllText(Path.Combine(source, "sub", "readme.txt"), "r");
            var zip = Path.Combine(_dir, "pkg.zip");
            ZipFile.CreateFromDirectory(source, zip);
            var dest = Directory.CreateDirectory(Path.Combine(_dir, "pkg")).FullName;
            // An older setup.cmd already in the destination must be replaced by the archive's
            // copy.
            File.WriteAllText(Path.Combine(dest, "setup.cmd"), "old");

            FileUtils.ExtractArchive(zip, dest);
            // Extracting twice shows that files from an earlier extraction of the same archive are
            // overwritten rather than raising.
            FileUtils.ExtractArchive(zip, dest);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "setup.cmd")));
            Assert.Equal("r", File.ReadAllText(Path.Combine(dest, "sub", "readme.txt")));
        }

        [Fact]
        public void ZipUpFolderLeavesOutExcludedPathsAndReadsOpenLogs()
        {
            var root = Path.Combine(_dir, "Digital Delivery");
            foreach (var f in new[] { "Logs/Service.Log", "Downloads/cat/pkg.exe", "DownloadsOld/x.txt", "state.xml" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
                File.WriteAllText(Path.Combine(root, f), f);
            }
            var zip = Path.Combine(_dir, "logs.zip");
            // Service.Log stays open for writing during the zip, so ZipUpFolder must open it with
            // sharing that allows a writer.
            using (new FileStream(Path.Combine(root, "Logs/Service.Log"), FileMode.Append, FileAccess.Write, FileShare.Read))
                ZipUtil.ZipUpFolder(zip, root, new[] { Path.Combine(root, "Downloads") });

            var unzipped = Path.Combine(_dir, "unzipped");
            ZipFile.ExtractToDirectory(zip, unzipped);
            // Downloads is left out with its subfolder but DownloadsOld stays, so the exclusion
            // matches the whole path, not a name prefix; names are compared with forward slashes
            // in ordinal order.
            Assert.Equal(new[] { "DownloadsOld/x.txt", "Logs/Service.Log", "state.xml" },
                         Directory.GetFiles(unzipped, "*", SearchOption.AllDirectories).Select(f => f.Substring(unzipped.Length + 1).Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void DawsEventReachesTheStandInWithAVerifiedHmacOnTheChosenServer()
        {
            TestRegistry.Clear();
            var log = Path.Combine(Environment.GetEnvironmentVariable("TORRITIX_CLOUD_DATA"), "daws.log");
            var marker = Guid.NewGuid().ToString("N");
            // The marker tells this event apart from lines left by earlier runs, and the plus sign
            // and space check that the value arrives exactly as sent.
            Assert.True(MiscUtils.LogEventToDawsAndWait(new Event { EventType = EventType.DeliveryStarted, ItemName = "Entitlements", AdditionalData1 = marker + " A+B" }, true));
            Assert.Contains("ad1=" + marker + " A+B|", File.ReadAllText(log));
            // et carries the event type as its number.
            Assert.Contains("et=" + (int)EventType.DeliveryStarted + "|", File.ReadAllText(log));

            // With Debug_UseTestServerDaws set, the next event goes to the /SIT/daws path.
            RegistryHelper.SaveSetting(k.ConfigKey.Debug_UseTestServerDaws, 1);
            Assert.True(MiscUtils.LogEventToDawsAndWait(new Event { EventType = EventType.Ping, FileSize = 7, ItemName = marker }, false));
            var requests = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(log), "requests.log"));
            Assert.Contains(requests, l => l.Contains("/SIT/daws/LogEvent") && l.Contains(marker));
        }
    }
}
