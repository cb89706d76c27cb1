/*
 * Tests for DLC downloads against a host folder served by Env.server. The static constructor
 * builds that folder once: an id file naming the index, index JSON with Android bundles, and pack
 * files whose bytes come from a seeded Random and are kept in contents. DlcWebIndex, DlcBinIndex,
 * DlcDiskIndex and DlcHttpDownloader are pumped frame by frame through Settle or Env.Run until an
 * operation ends. Each test works in a fresh folder from NewDir. Tests that change the static
 * maxBundleDownloadingCount set it back to 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class DlcTests
{
    /// <summary>
    /// Requests to this host reach Env.server, which Env has set as the web proxy.
    /// </summary>
    const string rootUrl = "http://dlc.velrerex.test/";
    static readonly string host = Env.server.dlcRoot;
    /// <summary>
    /// A fixed seed gives the same pack bytes on every run.
    /// </summary>
    static readonly Random random = new Random(7);
    /// <summary>
    /// Keys are lower-cased file names, the form the indexes report names in.
    /// </summary>
    static readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();

    /// <summary>The CRC-32 of the bytes, as a zip archive records it (not the class under test).</summary>
    static uint Crc(byte[] data, int offset, int count)
    {
        // The archive is created with leaveOpen true, so the same stream can be opened again for
        // reading and the recorded Crc32 read back.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("f").Open()) entry.Write(data, offset, count);
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Read)) return archive.Entries[0].Crc32;
    }

    /// <summary>A bundle entry of the index, its files packed one after another into host/packs/name.</summary>
    static string Bundle(string name, int demand, params int[] sizes)
    {
        var pack = new MemoryStream();
        var files = new List<string>();
        for (int i = 0; i < sizes.Length; i++)
        {
            var data = new byte[sizes[i]];
            random.NextBytes(data);
            string fileName = name + ".F" + i;
            contents[fileName.ToLower()] = data;
            var hashes = Enumerable.Range(0, (data.Length + (1 << 20) - 1) >> 20)
                .Select(b => Crc(data, b << 20, Math.Min(1 << 20, data.Length - (b << 20))).ToString());
            files.Add(string.Format("{{\"names\":[\"{0}\",\"Alias{1}{2}\"],\"hash\":\"{3}\",\"hashes\":[{4}],\"size\":{5},\"offset\":{6}}}",
                fileName, i, name, Crc(data, 0, data.Length), string.Join(",", hashes.Select(h => "\"" + h + "\"")), data.Length, pack.Length));
            pack.Write(data, 0, data.Length);
        }
        Directory.CreateDirectory(Path.Combine(host, "packs"));
        File.WriteAllBytes(Path.Combine(host, "packs", name), pack.ToArray());
        return string.Format("{{\"name\":\"{0}\",\"version\":5,\"url\":\"packs/{0}\",\"size\":{1},\"demand\":{2},\"files\":[{3}]}}",
            name, pack.Length, demand, string.Join(",", files));
    }

    static string Index(string version, params string[] bundles)
    {
        // The top-level key is the game version the index applies to; bundles are listed per
        // platform.
        return "{\"" + version + "\":{\"bundle_version\":5,\"bundles\":{\"Android\":[" + string.Join(",", bundles) + "]}}}";
    }

    static DlcTests()
    {
        Env.Init();
        Directory.CreateDirectory(host);
        // The id file names index 3, so clients fetch dlc_index_mixed_3.
        File.WriteAllText(Path.Combine(host, "dlc_index_mixed_id"), "3\n");
        File.WriteAllText(Path.Combine(host, "dlc_index_mixed_3"), Index("1.0.0",
            Bundle("_LuaRoot_Mandatory.pack", 0, 3000, 1500),
            Bundle("Big_Mandatory.pack", 0, (5 << 19) + 77),
            Bundle("Extra_OnDemand.pack", 1, 2000, 100),
            Bundle("More_OnDemand.pack", 1, 4000),
            Bundle("Bin[s1]_Mandatory.pack", 0, 10),
            Bundle("Bin[s2]_Mandatory.pack", 0, 20),
            Bundle("Bin_Mandatory.pack", 0, 30)));
        // These Bundle calls rewrite the three Bin packs and their contents entries with new
        // sizes.
        File.WriteAllText(Path.Combine(host, "dlc_index_bin_s1"), Index("0.0.1",
            Bundle("Bin[s1]_Mandatory.pack", 0, 11), Bundle("Bin[s2]_Mandatory.pack", 0, 21), Bundle("Bin_Mandatory.pack", 0, 31)));
        // The host's Bin pack no longer matches the hash the index lists.
        File.WriteAllBytes(Path.Combine(host, "packs", "Bin[s1]_Mandatory.pack"), new byte[10]);
        Directory.CreateDirectory(Path.Combine(host, "broken"));
        // Index 4 is listed here, but its JSON is cut short and can't be parsed.
        File.WriteAllText(Path.Combine(host, "broken", "dlc_index_mixed_id"), "4");
        File.WriteAllText(Path.Combine(host, "broken", "dlc_index_mixed_4"), "{\"1.0.0\": [broken");
    }

    static string NewDir()
    {
        // A new GUID folder under Env.root keeps the tests from sharing downloaded files.
        var dir = Path.Combine(Env.root, "dlc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static bool Settle(DlcIndex index, Func<bool> until)
    {
        // Update is pumped on each step until the condition holds; Env.Run gives false if 15 s
        // pass first.
        return Env.Run(() => { index.Update(); return until(); });
    }

    static DlcWebIndex Ready(string dir, List<DlcIndex.BundleFile> updated = null, string version = "1.0.0", string url = rootUrl, int existId = 0, int existVersion = 0)
    {
        // existId and existVersion describe an index already installed. The callback records each
        // file reported as updated.
        var index = new DlcWebIndex(url, dir, version, "s1", (f, old) => { if (updated != null) updated.Add(f); }, existId, existVersion);
        Assert.True(Settle(index, () => index.isReady || index.noUpdate));
        return index;
    }

    [Fact]
    public void WebIndexComesFromTheHost()
    {
        string dir = NewDir();
        // Leftover index files, finished or partial (.!dl), are removed once the new index is
        // saved.
        File.WriteAllText(Path.Combine(dir, "dlc_index_mixed_1"), "old");
        File.WriteAllText(Path.Combine(dir, "dlc_index_mixed_2.!dl"), "old");
        var index = Ready(dir);
        Assert.True(index.isReady);
        Assert.Equal(3, index.indexId);
        Assert.Equal(5, index.bundleVersion);
        Assert.True(index.hasRequiredBundles);
        // Server-specific Bin[s1] and Bin[s2] are not listed; Bin_Mandatory.pack stands for the s1
        // variant, whose url it takes.
        Assert.Equal(new[] { "_LuaRoot_Mandatory.pack", "Big_Mandatory.pack", "Bin_Mandatory.pack" }, index.GetBundles(DlcIndex.Demand.Mandatory).Select(b => b.name));
        Assert.Equal("packs/Bin[s1]_Mandatory.pack", index.GetBundleInfo("Bin_Mandatory.pack").url);
        Assert.Equal(2, index.GetBundleInfo("Extra_OnDemand.pack").files.Count);
        Assert.Equal(new[] { "dlc_index_mixed_3", "dlc_index_mixed_id" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

        // An installed bundle version equal to 5, a game version missing from the index, or the
        // same index id: each of these means there is no update.
        Assert.True(Ready(NewDir(), existVersion: 5).noUpdate);
        Assert.True(Ready(NewDir(), version: "9.9.9").noUpdate);
        Assert.True(Ready(NewDir(), existId: 3).noUpdate);
        string broken = NewDir();
        // An index that can't be parsed ends as no update and is not kept on disk.
        Assert.True(Ready(broken, url: rootUrl + "broken/").noUpdate);
        Assert.False(File.Exists(Path.Combine(broken, "dlc_index_mixed_4")));

        var failing = new DlcWebIndex(rootUrl + "missing/", NewDir(), "1.0.0", "s1", null);
        // A folder the host doesn't have ends in NetError, and the index never becomes ready.
        Assert.True(Settle(failing, () => failing.lastDownloadError == DlcDownloader.Error.NetError));
        Assert.False(failing.isReady);
    }

    [Fact]
    public void BinIndexKeepsOnlyThisServersEntry()
    {
        // DlcBinIndex isn't public, so it is created by reflection with the same arguments as
        // DlcWebIndex.
        var type = typeof(DlcWebIndex).Assembly.GetType("DlcBinIndex");
        var index = (DlcIndex)Activator.CreateInstance(type, rootUrl, NewDir(), "1.0.0", "s1", null, 0, 0);
        Assert.True(Settle(index, () => index.isReady));
        var bin = index.GetBundleInfo("Bin_Mandatory.pack");
        Assert.Equal("packs/Bin[s1]_Mandatory.pack", bin.url);
        // Only the entry for server s1 is kept.
        Assert.Single(index.GetBundles(DlcIndex.Demand.Mandatory));
    }

    static void Download(DlcIndex index, DlcDownloader.AsyncOperation op, DlcDownloader.Error expected)
    {
        Assert.True(Settle(index, () => op.isDone));
        Assert.Equal(expected, op.success);
    }

    static string FilePath(string dir, DlcIndex.BundleFile f)
    {
        // Finished files are named name_hash; a partial one adds .!dl.
        return Path.Combine(dir, f.name + "_" + f.hash);
    }

    [Fact]
    public void BundlesDownloadCheckResumeAndDiskIndexReadsThemBack()
    {
        string dir = NewDir();
        var updated = new List<DlcIndex.BundleFile>();
        var index = Ready(dir, updated);

        // A partial file whose first block is good resumes from there.
        var big = index.GetBundleInfo("Big_Mandatory.pack").files.Values.Single();
        var bigData = contents[big.names[0]];
        var partial = bigData.Take((1 << 20) + 500).ToArray();
        // A byte in the second block is flipped, so only the first 1 MiB passes its block hash.
        partial[(1 << 20) + 10] ^= 0xFF;
        File.WriteAllBytes(FilePath(dir, big) + ".!dl", partial);

        DlcDownloader.AsyncOperation op;
        Assert.Equal(DlcDownloader.Error.OK, index.StartDownloads(DlcIndex.Demand.Mandatory, out op));
        float progress = 0;
        Assert.True(Settle(index, () => { progress = Math.Max(progress, op.progress); return op.isDone; }));
        // The batch ends in NetError even though Big finishes whole.
        Assert.Equal(DlcDownloader.Error.NetError, op.success);
        Assert.Equal(1f, progress);
        Assert.Equal(bigData, File.ReadAllBytes(FilePath(dir, big)));
        var bigRequest = Env.server.received.Last(r => r.path.EndsWith("Big_Mandatory.pack"));
        // The resume asks for an inclusive byte range from the first bad block to the file's end
        // within the pack: with offset 0, "bytes=1048576-2621516".
        Assert.Equal("bytes=" + (big.offset + (1 << 20)) + "-" + (big.offset + big.size - 1), bigRequest.headers["Range"]);

        // The Bin file's listed hash is wrong: it fails its check and is not renamed.
        var bin = index.GetBundleInfo("Bin_Mandatory.pack").files.Values.Single();
        Assert.False(bin.downloaded);
        Assert.True(File.Exists(FilePath(dir, bin) + ".!dl"));
        Assert.False(File.Exists(FilePath(dir, bin)));
        var lua = index.GetBundleInfo("_LuaRoot_Mandatory.pack");
        Assert.True(lua.downloaded);
        foreach (var f in lua.files.Values) Assert.Equal(contents[f.names[0]], File.ReadAllBytes(FilePath(dir, f)));
        // Two Lua files and Big are reported; the Bin file is not.
        Assert.Equal(3, updated.Count);

        // Single bundles queue: with one slot, the second starts after the first has ended.
        DlcIndex.maxBundleDownloadingCount = 1;
        DlcDownloader.AsyncOperation op1, op2;
        Assert.Equal(DlcDownloader.Error.OK, index.StartDownload("Extra_OnDemand.pack", out op1));
        Assert.Equal(DlcDownloader.Error.OK, index.StartDownload("More_OnDemand.pack", out op2));
        // Waiting for the second operation also ends the first, which held the single slot.
        Download(index, op2, DlcDownloader.Error.Downloaded);
        Assert.True(op1.isDone);
        var order = Env.server.received.Where(r => r.path.Contains("OnDemand")).Select(r => r.path).ToList();
        // Extra's two files are fetched before More's one.
        Assert.Equal(new[] { "Extra", "Extra", "More" }, order.Skip(order.Count - 3).Select(p => p.Contains("Extra") ? "Extra" : "More"));
        // A bundle already on disk answers Downloaded right away.
        Assert.Equal(DlcDownloader.Error.Downloaded, index.StartDownload("More_OnDemand.pack", out op2));
        DlcIndex.maxBundleDownloadingCount = 2;

        // Offline, the saved index is read back and files are found by any name, in any case.
        var reported = new List<DlcIndex.BundleFile>();
        // The disk index reads the index saved in dir, without network.
        var disk = new DlcDiskIndex(dir, "1.0.0", "s1", (f, old) => reported.Add(f));
        Assert.True(disk.isReady);
        Assert.True(disk.hasRequiredBundles);
        Assert.Equal(bin.name, disk.GetBundleFileInfo("BIN[S1]_MANDATORY.PACK.F0").name);
        Assert.True(disk.GetBundleFileToLoad("_LuaRoot_Mandatory.pack.F1").downloaded);
        // For server s9, there is no Bin_Mandatory entry.
        Assert.Null(new DlcDiskIndex(dir, "1.0.0", "s9", null).GetBundleInfo("Bin_Mandatory.pack"));
        string unreadable = NewDir();
        File.WriteAllText(Path.Combine(unreadable, "dlc_index_mixed_id"), "");
        // An empty id file leaves the disk index unready.
        Assert.False(new DlcDiskIndex(unreadable, "1.0.0", "s1", null).isReady);
        var extra = disk.GetBundleFileInfo("ALIAS0EXTRA_ONDEMAND.PACK");
        Assert.Equal("extra_ondemand.pack.f0", extra.names[0]);
        Assert.Same(extra, disk.GetBundleFileToLoad("Extra_OnDemand.pack.F0"));
        disk.NotifyAllUpdatedFiles();
        // Six downloaded files are reported: two Lua, Big, two Extra and More.
        Assert.Equal(6, reported.Count);

        // A file that is not downloaded is not loaded, unless its bundle's old file stands in.
        extra.downloaded = false;
        Assert.Null(disk.GetBundleFileToLoad("Extra_OnDemand.pack.F0"));
        var oldFile = new DlcIndex.BundleFile { names = new[] { "extra_ondemand.pack.f0" }, downloaded = true };
        var bundle = disk.GetBundleInfo("Extra_OnDemand.pack");
        bundle.old = new DlcIndex.Bundle { name = bundle.name };
        bundle.old.files.Add(oldFile.name, oldFile);
        // _IndexFiles rebuilds the name lookup, so the old bundle's file can be found.
        disk.index._IndexFiles();
        Assert.Same(oldFile, disk.GetBundleFileToLoad("EXTRA_ONDEMAND.PACK.F0"));
    }

    [Fact]
    public void StopCancelsRunningAndQueuedDownloads()
    {
        var index = Ready(NewDir());
        // With one slot, Big runs and More waits in the queue.
        DlcIndex.maxBundleDownloadingCount = 1;
        DlcDownloader.AsyncOperation op1, op2;
        index.StartDownload("Big_Mandatory.pack", out op1);
        index.StartDownload("More_OnDemand.pack", out op2);
        // One update starts Big, so the stop covers a running download and a queued one.
        index.Update();
        index.StopAllDownloads();
        Assert.True(op1.isDone && op2.isDone);
        Assert.Equal(DlcDownloader.Error.Cancel, op1.success);
        Assert.Equal(DlcDownloader.Error.Cancel, op2.success);
        DlcIndex.maxBundleDownloadingCount = 2;

        // Started again at once, a bundle asked for twice before the next update gets one
        // operation; stopping it once it has ended keeps its result.
        DlcDownloader.AsyncOperation again;
        index.StartDownload("More_OnDemand.pack", out op2);
        // Both calls return the same operation.
        index.StartDownload("More_OnDemand.pack", out again);
        Download(index, again, DlcDownloader.Error.Downloaded);
        index.StopAllDownloads();
        Assert.Equal(DlcDownloader.Error.Downloaded, again.success);
    }

    [Fact]
    public void AResumeReadsItsBlocksBackAndFreesThePartialFile()
    {
        string dir = NewDir();
        var data = contents["big_mandatory.pack.f0"];
        // Hashes of the three 1 MiB blocks of Big's file.
        var hashes = Enumerable.Range(0, 3).Select(b => Crc(data, b << 20, Math.Min(1 << 20, data.Length - (b << 20)))).ToArray();
        Func<string, uint, uint[], DlcDownloader.AsyncOperation> download = (name, hash, blockHashes) =>
        {
            var downloader = new DlcHttpDownloader(rootUrl + "packs/Big_Mandatory.pack", name, dir, name, 0, data.Length, true, hash, blockHashes);
            var op = downloader.Start();
            Assert.True(Env.Run(() => { downloader.Update(); return op.isDone; }));
            return op;
        };
        // Each partial copy holds the first block and 500 bytes of the second.
        File.WriteAllBytes(Path.Combine(dir, "big.!dl"), data.Take((1 << 20) + 500).ToArray());
        File.WriteAllBytes(Path.Combine(dir, "big2.!dl"), data.Take((1 << 20) + 500).ToArray());

        // Too few block hashes fail the check; the partial file is free for the next try.
        uint whole = Crc(data, 0, data.Length);
        // With only one block hash given, the check fails as a DiskError.
        Assert.Equal(DlcDownloader.Error.DiskError, download("big", whole, hashes.Take(1).ToArray()).success);
        Assert.Equal(DlcDownloader.Error.Downloaded, download("big", whole, hashes).success);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "big")));

        // Block hashes without a whole-file hash resume too, and the content holds the resumed part.
        var resumed = download("big2", 0, hashes);
        Assert.Equal(DlcDownloader.Error.Downloaded, resumed.success);
        Assert.Equal(data, resumed.content);
    }

    [Fact]
    public void AFileThatCantBeWrittenIsADiskError()
    {
        string dir = NewDir();
        var index = Ready(dir);
        var file = index.GetBundleInfo("More_OnDemand.pack").files.Values.Single();
        // A folder sitting at the partial file's path can't be opened as a file, so the download
        // fails as a DiskError.
        Directory.CreateDirectory(FilePath(dir, file) + ".!dl");
        DlcDownloader.AsyncOperation op;
        index.StartDownload("More_OnDemand.pack", out op);
        Download(index, op, DlcDownloader.Error.DiskError);
        // After two more frames, the index has taken on that error as lastDownloadError.
        Env.Frames(2);
        Assert.Equal(DlcDownloader.Error.DiskError, index.lastDownloadError);
        // Free space is checked then; here there is plenty, so the next download goes ahead.
        Assert.Equal(DlcDownloader.Error.OK, index.StartDownload("Extra_OnDemand.pack", out op));
    }
}
