/// <summary>
/// Base state machine for downloads driven by repeated Update calls. Start moves Idle to
/// Downloading once and calls StartDownload; each Update while Downloading calls Downloading, where
/// a subclass may set Success, DiskError, NetError or Cancel. The next Update calls EndDownload,
/// maps that state to the matching Error in success and moves to End, which stays put. Stop sets
/// Cancel unless already End. AsyncOperation is a live view of one downloader: isDone is true only
/// at End, success stays NotReady until then, and progress is position over totalSize, or 0 when
/// totalSize is 0, e.g. 250 of 1000 gives 0.25.
/// </summary>
public abstract class DlcDownloader
{

	public enum State
	{
		Idle,
		Downloading,
		Success,
		DiskError,
		NetError,
		Cancel,
		End
	}

	public enum Error
	{
		NotReady,
		NotExist,
		Downloaded,
		DiskError,
		NetError,
		Cancel,
		OK
	}

	public class AsyncOperation
	{
		private DlcDownloader downloader;

		public AsyncOperation(DlcDownloader downloader)
		{
			this.downloader = downloader;
		}

		public string name { get { return downloader.name; } }
		public long downloadedSize { get { return downloader.position; } }
		public long size { get { return downloader.totalSize; } }
		public bool isDone { get { return downloader.state == State.End; } }
		public Error success { get { return downloader.success; } }
		public float progress { get { return size > 0 ? downloadedSize / (float)size : 0f; } }
		public byte[] content { get { return downloader.content; } }

		public void Stop()
		{
			downloader.Stop();
		}
	}

	protected State state = State.Idle;

	public AsyncOperation op = null;
	private Error success = Error.NotReady;

	protected string name;
	protected string toDir;
	protected long position = 0;
	protected long totalSize = 0;
	protected byte[] content = null;

	public DlcDownloader(string name, string toDir, long expectSize = 0)
	{
		this.name = name;
		this.toDir = toDir;
		this.totalSize = expectSize;
		this.op = new AsyncOperation(this);
	}

	protected void SetState(State s)
	{
		state = s;
	}

	public AsyncOperation Start()
	{
		if (state == State.Idle)
		{
			SetState(State.Downloading);
			StartDownload();
		}
		return op;
	}

	public void Stop()
	{
		// An ended download keeps its result.
		if (state != State.End) SetState(State.Cancel);
	}

	public virtual void Update()
	{
		switch (state)
		{
			case State.Idle:
				break;
			case State.Downloading:
				Downloading();
				break;
			case State.Success:
			case State.DiskError:
			case State.NetError:
			case State.Cancel:
				EndDownload();
				if (state == State.Success)
					success = Error.Downloaded;
				else if (state == State.DiskError)
					success = Error.DiskError;
				else if (state == State.NetError)
					success = Error.NetError;
				else if (state == State.Cancel)
					success = Error.Cancel;
				SetState(State.End);
				break;
			case State.End:
				break;
		}
	}

	protected abstract void StartDownload();
	protected abstract void Downloading();
	protected abstract void EndDownload();
}
