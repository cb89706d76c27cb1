/*
 * Index loaded only from files already on disk, with no URL. The constructor reads the stored
 * index id and, if it exists, the stored index JSON. The id and index checks do nothing, so this
 * index never fetches.
 */
using System.IO;
using UnityEngine;
using common;

public class DlcDiskIndex : DlcIndex
{
	public DlcDiskIndex(string downloadDir, string gameVersion, string serverVer, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated) : base(string.Empty, downloadDir, gameVersion, serverVer, notifyFileUpdated)
	{
		CheckAll();
	}

    protected override string cIndexPrefix { get { return "dlc_index_mixed_"; } }

	private void CheckAll()
	{
		string path = downloadDir + "/" + cIndexId;
		try
		{
			if (File.Exists(path))
			{
				string s = File.ReadAllText(path);
				indexId = int.Parse(s);
				path = downloadDir + "/" + cIndex;
				if (File.Exists(path))
				{
					string json = File.ReadAllText(path);
					SetIndex(json);
					SetState(State.NoUpdate);
				}
			}
		}
		catch (System.FormatException)
		{
			// An unreadable id leaves the disk index without an index.
		}
		finally
		{
			// NoUpdate is set even when either file is missing or the id cannot be parsed.
			SetState(State.NoUpdate);
		}
	}

	protected override void CheckIndexId() { }
	protected override void CheckIndex() { }
}
