/// <summary>
/// Web index whose index name is a fixed prefix plus the server version, with no separate id name.
/// Its id check goes straight to the index check, and the constructor fixes the version string.
/// </summary>
internal class DlcBinIndex : DlcWebIndex
{
	public DlcBinIndex(string rootUrl, string downloadDir, string gameVersion, string serverVer, DlcIndex.NotifyBundleFileUpdated notifyFileUpdated, int existIndexId = 0, int existBundleVersion = 0) : base(rootUrl, downloadDir, gameVersion, serverVer, notifyFileUpdated, existIndexId, existBundleVersion)
	{
		indexId = existIndexId;
		dlcVersion = "0.0.1";
	}

	protected override string cIndexId { get { return null; } }
    protected override string cIndexPrefix { get { return "dlc_index_bin_"; } }
	protected override string cIndex { get { return cIndexPrefix + serverVer; } }

	protected override void CheckIndexId()
	{
		CheckIndex();
	}
}
