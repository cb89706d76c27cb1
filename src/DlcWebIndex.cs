using System.Text;

/// <summary>
/// The index that comes from the file host: the id of the newest index (rootUrl + cIndexId), then
/// that index (rootUrl + cIndex), both saved into downloadDir under the names DlcDiskIndex reads
/// back.
/// </summary>
public class DlcWebIndex : DlcIndex
{
	private DlcHttpDownloader idDownloader;
	private DlcHttpDownloader indexDownloader;

	public DlcWebIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0)
		: base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, existIndexId, existBundleVersion)
	{
	}

	protected override string cIndexPrefix { get { return "dlc_index_mixed_"; } }

	protected override void CheckIndexId()
	{
		SetState(State.UpdateIndexId);
		idDownloader = new DlcHttpDownloader(rootUrl + cIndexId, cIndexId, downloadDir, cIndexId, -1, 0, true);
		idDownloader.Start();
	}

	protected override void CheckIndex()
	{
		SetState(State.UpdateIndex);
		indexDownloader = new DlcHttpDownloader(rootUrl + cIndex, cIndex, downloadDir, cIndex, -1, 0, true);
		indexDownloader.Start();
	}

	public override void Update()
	{
		base.Update();
		string text;
		if (Fetched(ref idDownloader, out text))
		{
			int id;
			if (!int.TryParse(text.Trim(), out id) || id == 0) SetState(State.Error);
			else if (id == existIndexId) SetState(State.NoUpdate);
			else indexId = id;
		}
		if (Fetched(ref indexDownloader, out text))
		{
			SetIndex(text);
		}
	}

	/// <summary>
	/// Steps the downloader; once it has ended, answers true with its text when it succeeded, and
	/// sets State.Error when it failed.
	/// </summary>
	private bool Fetched(ref DlcHttpDownloader downloader, out string text)
	{
		text = null;
		if (downloader == null) return false;
		downloader.Update();
		var op = downloader.op;
		if (!op.isDone) return false;
		downloader = null;
		if (op.success != DlcDownloader.Error.Downloaded)
		{
			lastDownloadError = op.success;
			SetState(State.Error);
			return false;
		}
		text = Encoding.UTF8.GetString(op.content);
		return true;
	}
}
