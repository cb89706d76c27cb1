/*
 * Keeps the downloadable-content index for one dlcVersion and platform and schedules bundle
 * downloads from it. Update drives a state machine: Idle calls CheckIndexId, UpdateIndexId calls
 * CheckIndex once indexId is nonzero, and SetIndex turns the index JSON into Bundle and BundleFile
 * objects, marks files already in downloadDir as downloaded and moves to UpdateBundle or NoUpdate.
 * In UpdateBundle, Update starts queued downloaders up to maxBundleDownloadingCount and polls the
 * running ones. A coroutine per download waits for its operation, records a failure in
 * lastDownloadError and unregisters the downloader.
 */
using common;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public abstract class DlcIndex
{
    /// <summary>
    /// Cap on running downloaders, checked only when Update moves queued ones; a StartDownloads
    /// downloader is added directly and still counts toward it.
    /// </summary>
    public static int maxBundleDownloadingCount = 2;

    protected enum Category
    {
        IndexId, Index, Bundle
    }

    protected enum State
    {
        Idle, UpdateIndexId, UpdateIndex, UpdateBundle, NoUpdate, Error
    }

    /// <summary>
    /// One stored file of a bundle; several asset names can map to it through names, and it is
    /// saved in downloadDir as name + "_" + hash.
    /// </summary>
    public class BundleFile
    {
        public string bundleName_;

        public string[] names;
        public string name
        {
            get
            {
                if (string.IsNullOrEmpty(bundleName_))
                {
                    // Built on first use from the first name and the count: names {"a.ab", "b.ab"}
                    // give "a.ab[2]"; names must not be empty.
                    bundleName_ = names[0] + "[" + names.Length + "]";
                }
                return bundleName_;
            }
        }
        public string hash;
        public string[] hashes;
        public long size;
        public long offset;
        public Bundle parent;
        public string fullPath;
        public bool downloaded;
    }

    public enum Demand
    {
        Mandatory, OnDemand
    }

    public class Bundle
    {
        public string name;
        public int version;
        public string url;
        public Demand demand;
        public long size;
        /// <summary>
        /// Sum of the sizes of files found on disk; downloaded compares it with size, so the bundle
        /// is complete only when the two totals match exactly.
        /// </summary>
        public long downloadedSize;
        public string dlName
        {
            get
            {
                // For example, name "ui" and version 3 give "dlc_bundle_ui_3".
                return "dlc_bundle_" + name + "_" + version;
            }
        }
        public Bundle old;

        public bool downloaded
        {
            get
            {
                return size == downloadedSize;
            }
        }
        public Dictionary<string, BundleFile> files = new Dictionary<string, BundleFile>();
    }

    public class Index
    {
        public int version;
        public Dictionary<string, Bundle> bundles;

        // Cached down bundles file list, key is name of file
        private Dictionary<string, BundleFile> _cachedFiles;
        // Cached down old bundles file list, key is name of old file
        private Dictionary<string, BundleFile> _cachedOldFiles;
        /// <summary>
        /// Flattens every name of every file into lookup tables; it must run before _GetFile or
        /// _GetOldFile, whose tables are null until then. Dictionary.Add throws on a name shared by
        /// two files, and in SetIndex that discards the whole new index.
        /// </summary>
        public void _IndexFiles()
        {
            _cachedFiles = new Dictionary<string, BundleFile>();
            _cachedOldFiles = new Dictionary<string, BundleFile>();
            foreach (Bundle b in bundles.Values)
            {
                foreach (BundleFile f in b.files.Values)
                {
                    foreach (string n in f.names)
                    {
                        _cachedFiles.Add(n, f);
                    }
                }
                if (b.old != null)
                {
                    foreach (BundleFile f in b.old.files.Values)
                    {
                        foreach (string n in f.names)
                        {
                            _cachedOldFiles.Add(n, f);
                        }
                    }
                }
            }
        }
        public BundleFile _GetFile(string name)
        {
            BundleFile bf;
            // Returns null for an unknown name; the name must be lowercase, as SetIndex stores
            // names.
            _cachedFiles.TryGetValue(name, out bf);
            return bf;
        }
        public BundleFile _GetOldFile(string name)
        {
            BundleFile bf;
            _cachedOldFiles.TryGetValue(name, out bf);
            return bf;
        }
    }

    protected abstract void CheckIndexId();
    protected abstract void CheckIndex();
    /// <summary>
    /// Downloaded here means no failure recorded yet; only the value DiskError changes what
    /// StartDownload and StartDownloads accept.
    /// </summary>
    public DlcDownloader.Error lastDownloadError = DlcDownloader.Error.Downloaded;
    public DlcIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0)
    {
        this.rootUrl = rootUrl;
        this.downloadDir = downloadDir;
        this.dlcVersion = gameVersion;
        this.serverVer = serverVer;
        this.existIndexId = existIndexId;
        this.existBundleVersion = existBundleVersion;
        if (notifyFileUpdated != null) this.notifyFileUpdated += notifyFileUpdated;

    }

    protected State state = State.Idle;

    private Dictionary<string, DlcBundleDownloader> downloaders = new Dictionary<string, DlcBundleDownloader>();
    /// <summary>
    /// Waiting downloaders; only Update starts them, and only while the state is UpdateBundle.
    /// </summary>
    private Queue<DlcBundleDownloader> queuedDownloaders = new Queue<DlcBundleDownloader>();
    protected string rootUrl;
    protected string downloadDir;
    protected string dlcVersion;
    protected string serverVer;
    protected int existIndexId;
    protected int existBundleVersion;
    protected event NotifyBundleFileUpdated notifyFileUpdated;

    protected void SetState(State s)
    {
        state = s;
    }
    /// <summary>
    /// The name of index id to be downloaded.
    /// Note: id is always updated, so does not care platform or dlcVersion diff.
    /// </summary>
    protected virtual string cIndexId
    {
        get
        {
            // For example, dlcVersion "1.2" gives "dlc_index_1.2_id" followed by BuildEnv.dlcEnv.
            return cIndexPrefix + "id" + BuildEnv.dlcEnv;
        }
    }
    /// <summary>
    /// The name of index to be downloaded.
    /// </summary>
    protected virtual string cIndexPrefix
    {
        get
        {
            return "dlc_index_" + dlcVersion + "_";
        }
    }
    protected virtual string cIndex
    {
        get
        {
            // For example, indexId 7 gives "dlc_index_1.2_7"; SetIndex keeps this file during
            // cleanup and deletes it when parsing fails.
            return cIndexPrefix + indexId;
        }
    }

    /// <summary>
    /// The index downloaded/compared.
    /// </summary>
    public Index index
    {
        get;
        protected set;
    }
    /// <summary>
    /// If the index is available for use.
    /// </summary>
    public bool isReady
    {
        get
        {
            return index != null;
        }
    }

    /// <summary>
    /// To tell if no bundle needs update
    /// </summary>
    public bool noUpdate
    {
        get
        {
            return state == State.NoUpdate;
        }
    }
    public bool hasRequiredBundles
    {
        get
        {
            // Checked after SetIndex has renamed the "Bin[serverVer]" bundle, so that
            // server-specific bundle counts as Bin_Mandatory.pack.
            return index != null && index.bundles.ContainsKey("Bin_Mandatory.pack") && index.bundles.ContainsKey("_LuaRoot_Mandatory.pack");
        }
    }

    /// <summary>
    /// CheckIndex is called only once this is nonzero.
    /// </summary>
    public int indexId;
    public int bundleVersion
    {
        get
        {
            return index != null ? index.version : 0;
        }
    }

    public void UpdateRootUrlAndServerVer(string rootUrl, string serverVer)
    {
        this.rootUrl = rootUrl;
        this.serverVer = serverVer;
    }

    public List<Bundle> GetBundles(Demand demand)
    {
        var list = new List<Bundle>();

        if (index == null || index.bundles.Count <= 0) return list;

        foreach (var pair in index.bundles)
        {
            if (pair.Value.demand == demand)
            {
                list.Add(pair.Value);
            }
        }
        return list;
    }

    public Bundle GetBundleInfo(string name)
    {
        if (index != null && index.bundles.ContainsKey(name))
        {
            return index.bundles[name];
        }
        return null;
    }
    public BundleFile GetBundleFileInfo(string name)
    {
        if (index != null)
        {
            // Lowercased because SetIndex stores every file name in lowercase.
            name = name.ToLower();
            return index._GetFile(name);
        }
        return null;
    }
    /// <summary>
    /// Get downloaded bundle to load.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public BundleFile GetBundleFileToLoad(string name)
    {
        if (index != null)
        {
            name = name.ToLower();
            var bundleFile = index._GetFile(name);
            if (bundleFile != null)
            {
                if (bundleFile.downloaded) return bundleFile;
            }
            // If the newest file is not downloaded, fall back to the previously downloaded version
            bundleFile = index._GetOldFile(name);
            if (bundleFile != null)
            {
                if (bundleFile.downloaded) return bundleFile;
            }
        }

        return null;
    }

    /// <summary>
    /// Requires index to be set. Returns NotExist, Downloaded, or OK with the operation of a
    /// download already running or queued; otherwise it queues a new downloader and returns its op
    /// before it starts.
    /// </summary>
    public DlcDownloader.Error StartDownload(string name, out DlcDownloader.AsyncOperation op)
    {
        Bundle bundle;
        bool exist = index.bundles.TryGetValue(name, out bundle);
        if (exist == false)
        {
            op = null;
            return DlcDownloader.Error.NotExist;
        }
        if (bundle.downloaded)
        {
            op = null;
            return DlcDownloader.Error.Downloaded;
        }
        // A bundle that is already running or queued gets the existing operation back instead of a
        // second downloader.
        if (downloaders.ContainsKey(name))
        {
            op = downloaders[name].op;
            return DlcDownloader.Error.OK;
        }
        foreach (var queued in queuedDownloaders)
        {
            if (queued.op.name == name)
            {
                op = queued.op;
                return DlcDownloader.Error.OK;
            }
        }
        // After a DiskError, new downloads are refused while free space in downloadDir is below 5
        // * 1024 * 1024 = 5,242,880 bytes.
        if (lastDownloadError == DlcDownloader.Error.DiskError && Utils.GetFreeSpace(downloadDir) < 5 * 1024 * 1024)
        {
            op = null;
            return DlcDownloader.Error.DiskError;
        }
        var downloader = new DlcBundleDownloader(bundle, rootUrl, downloadDir, notifyFileUpdated);
        op = downloader.op;
        queuedDownloaders.Enqueue(downloader);
        // The coroutine records the outcome and unregisters the downloader when its op completes.
        CommonApplication.StartCoroutine(UpdateProgress(op, bundle), null);
        return DlcDownloader.Error.OK;
    }


    private IEnumerator UpdateProgress(DlcDownloader.AsyncOperation op, Bundle bundle)
    {
        while (op.isDone == false) yield return null;
        if (op.success != DlcDownloader.Error.Downloaded)
        {
            // Keeps the last failure; a later success does not reset it.
            lastDownloadError = op.success;
        }
        // Only its own entry: a download of the bundle started again since keeps running.
        DlcBundleDownloader running;
        if (downloaders.TryGetValue(bundle.name, out running) && running.op == op) downloaders.Remove(bundle.name);
    }

    public DlcDownloader.Error StartDownloads(Demand demand, out DlcDownloader.AsyncOperation op)
    {
        var bundles = GetBundles(demand);
        var downloadingBundles = new List<Bundle>();
        foreach (var bundle in bundles)
        {
            if (!bundle.downloaded)
            {
                downloadingBundles.Add(bundle);
            }
        }
        // With nothing missing, the result is OK with a null op, so callers must check op before
        // waiting on it.
        if (downloadingBundles.Count == 0)
        {
            op = null;
            return DlcDownloader.Error.OK;
        }
        if (lastDownloadError == DlcDownloader.Error.DiskError && Utils.GetFreeSpace(downloadDir) < 5 * 1024 * 1024)
        {
            op = null;
            return DlcDownloader.Error.DiskError;
        }
        var name = demand.ToString();
        var downloader = new DlcBundleDownloader(name, downloadingBundles, rootUrl, downloadDir, notifyFileUpdated);
        // Started at once, bypassing the queue and the concurrency cap.
        op = downloader.Start();
        // Keyed by the demand name, such as "Mandatory"; Add throws if that name is still
        // registered, for example on a second call while the first download runs.
        downloaders.Add(name, downloader);
        CommonApplication.StartCoroutine(UpdateProgress(op, downloadingBundles, name), null);
        return DlcDownloader.Error.OK;
    }
    private IEnumerator UpdateProgress(DlcDownloader.AsyncOperation op, List<Bundle> bundles, string name)
    {
        // Determine whether the download manager has ended
        while (op.isDone == false) yield return null;
        if (op.success != DlcDownloader.Error.Downloaded)
        {
            lastDownloadError = op.success;
        }
        DlcBundleDownloader running;
        if (downloaders.TryGetValue(name, out running) && running.op == op) downloaders.Remove(name);
    }

    protected virtual void DoStopAllDownloads()
    {

    }
    public void StopAllDownloads()
    {
        // First stop the in progress downloader and answer the request as quickly as possible
        foreach (var pair in downloaders)
        {
            // Calling Update right after Stop lets each downloader handle the stop now rather than
            // on a later frame.
            pair.Value.Stop();
            pair.Value.Update();
        }
        // Cleared after the loop, because removing entries while enumerating the dictionary would
        // throw; the UpdateProgress coroutines then find no entry and remove nothing.
        downloaders.Clear();
        // Then stop the download manager that has not yet started execution
        while (queuedDownloaders.Count > 0)
        {
            var down = queuedDownloaders.Dequeue();
            down.Stop();
            down.Update();
        }

        DoStopAllDownloads();
    }

    public virtual void Update()
    {
        switch (state)
        {
            case State.Idle:
                CheckIndexId();
                break;
            case State.UpdateIndexId:
                if (indexId != 0) CheckIndex();
                break;
            // UpdateIndex waits; no step in this method leaves it.
            case State.UpdateIndex:
                break;
            case State.UpdateBundle:
                // Moves queued downloaders into the running set until the cap is reached or the
                // queue is empty; a dequeued downloader whose name is already running is dropped
                // without starting.
                while (true)
                {
                    if (queuedDownloaders.Count > 0)
                    {
                        if (downloaders.Count < maxBundleDownloadingCount)
                        {
                            var downloader = queuedDownloaders.Dequeue();
                            if (!downloaders.ContainsKey(downloader.op.name))
                            {
                                downloader.Start();
                                downloaders.Add(downloader.op.name, downloader);
                            }
                        }
                        else break;
                    }
                    else break;
                }
                if (downloaders.Count > 0)
                {
                    foreach (var pair in downloaders)
                    {
                        pair.Value.Update();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// An exception in parsing or in the file checks deletes the cached index file and ends in
    /// NoUpdate; when it is thrown before index is assigned, the previous index stays.
    /// </summary>
    protected void SetIndex(string content)
    {
        try
        {
            JSONNode json = JSON.Parse(content);
            // First filter the dlc_version you need to download
            json = json[dlcVersion];
            // No entry for this dlcVersion means nothing to update.
            if (json == null)
            {
                SetState(State.NoUpdate);
                return;
            }
            int bundle_version = json["bundle_version"].AsInt;
            // The same bundle_version as the installed one gives NoUpdate and leaves index as it
            // was.
            if (bundle_version == existBundleVersion)
            {
                SetState(State.NoUpdate);
                return;
            }
            json = json["bundles"][BuildEnv.platform];
            // Generating new indexes
            Index newIndex = new Index();
            newIndex.version = bundle_version;
            newIndex.bundles = new Dictionary<string, Bundle>();
            foreach (JSONNode bundle_json in json.Childs)
            {
                Bundle b = new Bundle();
                b.name = bundle_json["name"].Value;
                if (b.name == "Bin_Mandatory.pack")
                {
                    // Conversion version separation is no longer used, directly sticking to programmers, skipping this step
                    continue;
                }
                // Keeps only this server's entry: with serverVer "3", just "Bin[3]_Mandatory.pack"
                // is read and renamed to Bin_Mandatory.pack, and other "Bin[" entries are skipped.
                if (b.name.StartsWith("Bin["))
                {
                    // Only screen servers need
                    if (b.name != "Bin[" + this.serverVer + "]_Mandatory.pack") continue;
                    b.name = "Bin_Mandatory.pack";
                }
                b.version = bundle_json["version"].AsInt;
                b.url = bundle_json["url"].Value;
                b.size = bundle_json["size"].AsInt;
                b.demand = (Demand)bundle_json["demand"].AsInt;
                b.downloadedSize = 0;
                // Parse the internal file combination of package files
                var fileArray = bundle_json["files"];
                foreach (JSONNode file_json in fileArray.Childs)
                {
                    BundleFile bundleFile = new BundleFile();
                    var names = file_json["names"] as JSONArray;
                    bundleFile.names = new string[names.Count];
                    for (int i = 0; i < names.Count; ++i)
                    {
                        bundleFile.names[i] = names[i].Value.ToLower();
                    }
                    bundleFile.hash = file_json["hash"].Value;
                    bundleFile.size = file_json["size"].AsInt;
                    bundleFile.offset = file_json["offset"].AsInt;
                    var hashes = file_json["hashes"] as JSONArray;
                    // Blockage hash
                    if (hashes != null)
                    {
                        bundleFile.hashes = new string[hashes.Count];
                        for (int i = 0; i < bundleFile.hashes.Length; ++i)
                        {
                            bundleFile.hashes[i] = hashes[i].Value;
                        }
                    }


                    // Uses the name property, so names {"a.ab", "b.ab"} with hash "h" map to
                    // "a.ab[2]_h" in downloadDir.
                    var fileName = bundleFile.name + "_" + bundleFile.hash;
                    // A rooted name or a ".." segment throws, which discards the whole index
                    // through the catch below.
                    if (!IsRelativeInside(fileName)) throw new FormatException("Invalid file name: " + fileName);
                    var path = downloadDir + "/" + fileName;
                    // Presence on disk is the only test; the size and hash of the stored file are
                    // not compared here.
                    if (File.Exists(path))
                    {
                        bundleFile.fullPath = path;
                        bundleFile.downloaded = true;
                        b.downloadedSize += bundleFile.size;
                    }
                    else
                    {
                        bundleFile.downloaded = false;
                    }
                    bundleFile.parent = b;
                    b.files.Add(bundleFile.name, bundleFile);
                }
                newIndex.bundles.Add(b.name, b);
            }
            // The lookup tables are built before index is published, since the file getters use
            // them at once.
            newIndex._IndexFiles();
            index = newIndex;
            SetState(State.UpdateBundle);

            // clean up old index files
            var paths = Directory.GetFiles(downloadDir);
            foreach (var p in paths)
            {
                var name = Path.GetFileName(p);
                // Matches cIndexPrefix followed by digits and an optional ".!dl", such as older
                // index files or partial downloads; the id file does not match, because "id"
                // follows the prefix.
                var reg = new Regex(cIndexPrefix + @"\d+(\.!dl)?");
                var m = reg.Match(name);
                if (m.Success && name != cIndex)
                {
                    try
                    {
                        File.Delete(p);
                    }
                    catch { }
                }
            }
        }
        catch
        {
            // File.Delete does nothing for a missing file, so this works whether or not the index
            // was saved.
            string path = downloadDir + "/" + cIndex;
            File.Delete(path);
            SetState(State.NoUpdate);
        }
    }

    /// <summary>
    /// Same rule as in the downloader: empty passes, and rooted paths or ".." segments fail.
    /// </summary>
    private static bool IsRelativeInside(string relative)
    {
        if (string.IsNullOrEmpty(relative)) return true;
        if (Path.IsPathRooted(relative)) return false;
        foreach (var part in relative.Split('/', '\\'))
        {
            if (part == "..") return false;
        }
        return true;
    }

    /// <summary>
    /// Requires index to be set; reports each downloaded file of the current and the old bundles,
    /// with oldFile null.
    /// </summary>
    public void NotifyAllUpdatedFiles()
    {
        foreach (var bundle in index.bundles.Values)
        {
            foreach (var file in bundle.files)
            {
                if (file.Value.downloaded)
                {
                    notifyFileUpdated.Invoke(file.Value, null);
                }
            }
            if (bundle.old != null)
            {
                foreach (var file in bundle.old.files)
                {
                    if (file.Value.downloaded)
                    {
                        notifyFileUpdated.Invoke(file.Value, null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// New file first, previous version second; NotifyAllUpdatedFiles passes null for the second.
    /// </summary>
    public delegate void NotifyBundleFileUpdated(BundleFile newFile, BundleFile oldFile);
}
