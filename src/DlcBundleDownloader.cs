/*
 * Downloads the files of one bundle that are not yet downloaded, or those of several bundles
 * merged into one new bundle, with at most 1 or 8 transfers running at once. Each Downloading tick
 * starts at most one pending file with a DlcHttpDownloader and pumps every running child. A
 * coroutine watches each child: it sums the per-file byte counts into position, and on success
 * marks the file and calls the notify callback, or on failure records the file. Once no file is
 * pending or running, the state becomes Success or the recorded error.
 */
using System;
using System.IO;
using System.Collections.Generic;

public class DlcBundleDownloader : DlcDownloader
{
	private const int MAX_DOWNLOADING = 1;

	private DlcIndex.Bundle bundle;
	private string rootUrl;
	private event DlcIndex.NotifyBundleFileUpdated notifyFileUpdated;
	private List<DlcIndex.BundleFile> downloadingFiles = new List<DlcIndex.BundleFile>();
	private List<DlcIndex.BundleFile> pendingFiles = new List<DlcIndex.BundleFile>();
	private List<DlcIndex.BundleFile> failedFiles = new List<DlcIndex.BundleFile>();
	private Dictionary<string, DlcHttpDownloader> downloaders = new Dictionary<string, DlcHttpDownloader>();
	private Dictionary<string, long> downloadingProgress = new Dictionary<string, long>();
	private Error error;
	private int maxDownloadingCount = MAX_DOWNLOADING;

	/// <summary>
	/// Expected size is the bytes still missing, e.g. size 100 with 30 downloaded gives 70.
	/// </summary>
	public DlcBundleDownloader(DlcIndex.Bundle bundle, string rootUrl, string toDir, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated) : base (bundle.name, toDir, bundle.size - bundle.downloadedSize)
	{
		maxDownloadingCount = MAX_DOWNLOADING;
		this.bundle = bundle;
		this.rootUrl = rootUrl;
		this.notifyFileUpdated = notifyFileUpdated;
	}

	/// <summary>
	/// Gathers the files of all bundles that are not yet downloaded under their names; totalSize is
	/// the sum of their sizes.
	/// </summary>
	public DlcBundleDownloader(string name, List<DlcIndex.Bundle> bundles, string rootUrl, string toDir, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated) : base (name, toDir)
	{
		maxDownloadingCount = 8;
		this.rootUrl = rootUrl;
		this.notifyFileUpdated = notifyFileUpdated;
		bundle = new DlcIndex.Bundle();
		foreach (DlcIndex.Bundle b in bundles)
		{
			foreach (DlcIndex.BundleFile v in b.files.Values)
			{
				if (v.downloaded)
					continue;
				bundle.files.Add(v.name, v);
				bundle.size += v.size;
			}
		}
		totalSize = bundle.size;
	}

	/// <summary>
	/// Each queued file gets a zero progress entry, because UpdateProgress reads and overwrites it
	/// by file name.
	/// </summary>
	protected override void StartDownload()
	{
		foreach (DlcIndex.BundleFile file in bundle.files.Values)
		{
			if (file.downloaded)
				continue;
			downloadingProgress.Add(file.name, 0);
			pendingFiles.Add(file);
		}
	}

	protected override void Downloading()
	{
		// Only one file starts per tick, so reaching 8 running transfers takes 8 ticks.
		if (downloadingFiles.Count < maxDownloadingCount && pendingFiles.Count > 0)
		{
			DlcIndex.BundleFile file = pendingFiles[0];
			pendingFiles.RemoveAt(0);
			downloadingFiles.Add(file);
			// A file named "a/b.dat" with hash 123 is saved in toDir/a as "b.dat_123".
			string saveDir = toDir + "/" + Path.GetDirectoryName(file.name);
			string saveName = Path.GetFileName(file.name) + "_" + file.hash;
			uint[] hashes = null;
			if (file.hashes != null)
			{
				hashes = new uint[file.hashes.Length];
				for (int i = 0; i < hashes.Length; i++)
					hashes[i] = Convert.ToUInt32(file.hashes[i]);
			}
			// The file's offset and size are passed with its parent bundle's URL.
			DlcHttpDownloader downloader = new DlcHttpDownloader(rootUrl + file.parent.url, file.name, saveDir, saveName, file.offset, file.size, false, Convert.ToUInt32(file.hash), hashes);
			downloaders.Add(file.name, downloader);
			AsyncOperation op = downloader.Start();
			common.CommonApplication.StartCoroutine(UpdateProgress(op, file, saveDir,saveName), null);
		}
		else if (pendingFiles.Count <= 0 && downloadingFiles.Count <= 0)
		{
			if (failedFiles.Count > 0)
			{
				if (error == Error.DiskError)
					SetState(State.DiskError);
				else if (error == Error.NetError)
					SetState(State.NetError);
				else if (error == Error.Cancel)
					SetState(State.Cancel);
				failedFiles.Clear();
			}
			else
			{
				position = totalSize;
				SetState(State.Success);
			}
		}
		// Children are only advanced here, and their isDone depends on it.
		foreach (var downloader in downloaders)
			downloader.Value.Update();
	}

	private System.Collections.IEnumerator UpdateProgress(AsyncOperation op, DlcIndex.BundleFile file, string toDir, string toName)
	{
		Action checkOp = () =>
		{
			// position is the sum of the last seen byte counts of all files, e.g. 300 and 500 give
			// 800.
			if (downloadingProgress[file.name] != op.downloadedSize)
			{
				downloadingProgress[file.name] = op.downloadedSize;
				long p = 0;
				foreach (var value in downloadingProgress.Values)
					p += value;
				position = p;
			}
		};
		while (!op.isDone)
		{
			checkOp();
			yield return null;
		}
		// One last check after the loop records the final byte count.
		checkOp();
		if (op.success == Error.Downloaded)
		{
			downloadingFiles.Remove(file);
			downloaders.Remove(file.name);
			file.fullPath = toDir + "/" + toName;
			file.downloaded = true;
			file.parent.downloadedSize += file.size;
			// When the file's parent is not this bundle, this bundle's own count is raised as
			// well.
			if (file.parent.name != bundle.name)
				bundle.downloadedSize += file.size;

			DlcIndex.BundleFile oldFile = null;
			// The callback gets the same-named file from the parent's older bundle, or null.
			if (file.parent.old != null && file.parent.old.files.ContainsKey(file.name))
				oldFile = file.parent.old.files[file.name];

			notifyFileUpdated(file, oldFile);
		}
		else
		{
			downloadingFiles.Remove(file);
			downloaders.Remove(file.name);
			failedFiles.Add(file);
			// DiskError is kept once set; otherwise the latest failure's code wins.
			error = (error == Error.DiskError) ? error : op.success;
		}
	}

	protected override void EndDownload()
	{
		// A cancel stops each running child and updates it once, so it moves into its own end
		// state before the list is cleared.
		if (state == State.Cancel)
		{
			foreach (var downloader in downloaders)
			{
				downloader.Value.Stop();
				downloader.Value.Update();
			}
			downloaders.Clear();
		}
	}
}
