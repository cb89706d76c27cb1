/*
 * Downloads one URL into a ".!dl" part file under toDir, reusing an earlier part file as far as
 * its per-block CRCs match, and renames the file to toName on success. StartDownload runs
 * PrepareDownload on a background task, which checks or creates the part file and sets the Range
 * header; its completion delegate then sends the asynchronous GET. ResponseCallback checks the
 * announced length against totalSize and begins a read chain in which each ResponseReadCallback
 * writes one buffer and starts the next read. CloseAtEnd releases the request, response and file
 * under the same lock as the writes, and the preparing flag holds it off until setup is done.
 */
using common;
using System;
using System.IO;
using System.Net;

public class DlcHttpDownloader : DlcDownloader
{
    /// <summary>
    /// Milliseconds, used for both the whole-request timeout and the read/write timeout, so a
    /// stalled transfer fails after 15 s.
    /// </summary>
    private const int TIMEOUT = 15000;
    private const int BUFFER_SIZE = 163840;

    private string url;
    private string toName;
    private bool returnContent;
    /// <summary>
    /// Expected CRC32 of the whole file; 0 means no check, and then crc stays null.
    /// </summary>
    private uint hash;
    /// <summary>
    /// Expected CRC32 of each kChunkSize block, indexed by block number; only used to decide how
    /// much of an existing part file can be kept.
    /// </summary>
    private uint[] hashes;

    /// <summary>
    /// Bytes of a verified part file kept from an earlier run; the request starts after them and
    /// the response must supply exactly the rest.
    /// </summary>
    private long existChunkSize;
    private HttpWebRequest req;
    private HttpWebResponse resp;
    private IAsyncResult reqHandle;
    private FileStream writer;
    private long rangeFrom = -1;
    private Crc32Calculator crc;
    /// <summary>
    /// True until PrepareDownload has published writer; while it is set CloseAtEnd returns at once,
    /// and PrepareDownload calls CloseAtEnd itself afterwards if the state changed meanwhile.
    /// </summary>
    private bool preparing = true;

    /// <summary>
    /// One buffer for every read; reuse works because each read is started only after the previous
    /// buffer was written.
    /// </summary>
    private byte[] buffer = new byte[BUFFER_SIZE];

    public DlcHttpDownloader(string url, string name, string toDir, string toName, long rangeFrom = -1, long expectSize = 0, bool returnContent = false, uint hash = 0, uint[] hashes = null)
        : base(name, toDir, expectSize)
    {
        this.url = url;
        this.toName = toName;
        this.returnContent = returnContent;
        this.hash = hash;
        if (hash != 0) crc = new Crc32Calculator();
        this.hashes = hashes;
        req = WebRequest.Create(url) as HttpWebRequest;
        req.Method = "GET";
        req.Timeout = TIMEOUT;
        req.ReadWriteTimeout = TIMEOUT;
        this.rangeFrom = rangeFrom;
	}

    /// <summary>
    /// The completion delegate sends the request only if PrepareDownload left the state at
    /// Downloading, so Success, DiskError or a stop during setup sends nothing.
    /// </summary>
    protected override void StartDownload()
    {
        CommonApplication.PerformTaskAsync(delegate(object o)
        {
            PrepareDownload();
        }, null, delegate(object o)
        {
            // Only send the request if preparation left the download running
            if (state == State.Downloading) reqHandle = req.BeginGetResponse(ResponseCallback, null);
        });
    }

    private void PrepareDownload()
    {
        // Exist chunk check
        string chunkPath = toDir + "/" + toName + ".!dl";
        FileStream chunkStream = null;
        try
        {
            // The IOException for a rooted name or a ".." segment lands in the catch below and
            // ends as DiskError before any file is touched.
            if (!IsRelativeInside(toName)) throw new IOException("Invalid file name: " + toName);
            if (File.Exists(chunkPath))
            {
                // If with hashes, check from hashes
                if (hashes != null && new FileInfo(chunkPath).Length <= totalSize)
                {
                    chunkStream = new FileStream(chunkPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // 1MB
                    byte[] block = new byte[DlcConfig.kChunkSize];
                    // Ceiling division: totalSize 2,500,000 with a block size of 1,000,000 gives 2
                    // + 1 = 3 blocks, the last one partial.
                    int blockCount = (int)(totalSize / DlcConfig.kChunkSize + (totalSize % DlcConfig.kChunkSize == 0 ? 0 : 1));
                    for (int blockId = 0; blockId < blockCount; blockId++)
                    {
                        int readBytes = chunkStream.Read(block, 0, block.Length);
                        var crc32 = new Crc32Calculator();
                        uint value = crc32.CalculateBytesCrc(block, 0, readBytes);
                        if (value != hashes[blockId])
                        {
                            // Steps back over the first mismatching block, so the position marks
                            // the end of the verified prefix; new data overwrites the file from
                            // there.
                            chunkStream.Seek(-readBytes, SeekOrigin.Current);
                            break;
                        }
                        // Verified blocks feed the whole-file CRC, so the final comparison still
                        // covers the resumed part.
                        if (crc != null) crc.CalculateBytesCrc(block, 0, readBytes);
                    }

                    if (chunkStream.Position == totalSize)
                    {
                        // Use file directly
                    }
                    else
                    {
                        existChunkSize = chunkStream.Position;
                    }
                }
                else
                {
                    // No hash, full check disable, we must delete it
                    File.Delete(chunkPath);
                }
            }
            if (!Directory.Exists(toDir)) Directory.CreateDirectory(toDir);
            if (!File.Exists(chunkPath))
            {
                chunkStream = new FileStream(chunkPath, FileMode.Create, FileAccess.Write, FileShare.None);
            }
        }
        catch (Exception e)
        {
            // Any IO failure closes and drops chunkStream, which becomes DiskError below.
            if (chunkStream != null) chunkStream.Close();
            chunkStream = null;
        }

        // important: When setting Range and the file length back to the server is 0, it will be confused in transmission and cause exceptions,
        // Therefore, add a non empty judgment
        if (rangeFrom >= 0 || existChunkSize > 0)
        {
            // Example: rangeFrom 100, existChunkSize 50 and totalSize 1000 give the range
            // 150-1099; the end shows that totalSize counts from rangeFrom, not from the start of
            // the resource.
            long bytes = 0;
            if (rangeFrom >= 0) bytes += rangeFrom;
            if (existChunkSize > 0) bytes += existChunkSize;
            req.AddRange((int)bytes, (int)((rangeFrom >= 0 ? rangeFrom : 0) + totalSize - 1));
        }

        lock (this)
        {
            // file create handling
            if (chunkStream != null)
            {
                writer = chunkStream;
                // totalSize > 0 keeps a new empty file from counting as complete while the size is
                // still unknown.
                if (totalSize > 0 && chunkStream.Position == totalSize) SetState(State.Success);
            }
            else
            {
                SetState(State.DiskError);
            }
            // From here CloseAtEnd no longer returns early, so a stop that arrived during
            // preparation is handled by the call just below.
            preparing = false;
        }

        // Stopped or finished during preparation
        if (state != State.Downloading) CloseAtEnd();
    }


    /// <summary>
    /// Empty passes; a rooted path or any "/" or "\" segment equal to ".." fails, so "a/../b" is
    /// rejected while "a/b..c" passes.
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
    /// Each resource is nulled after release, so repeated calls skip it. Only a Success state moves
    /// the part file to its final name, replacing any file already there; an exception in flush,
    /// close or rename turns the state into DiskError and leaves the ".!dl" name.
    /// </summary>
    void CloseAtEnd()
    {
        lock (this)
        {
            if (preparing) return;
            try
            {
                if (resp != null) 
                {
                    resp.Close();
                    resp = null;
                }
                if (req != null)
                {
                    req.Abort();
                    req = null;
                }
            }
            catch { }
            if (writer != null)
            {
                try
                {
                    position = writer.Position;
                    writer.Flush();
                    writer.Close();
                    if (state == State.Success)
                    {
                        string toPath = toDir + "/" + toName;
                        if (File.Exists(toPath)) File.Delete(toPath);
                        File.Move(toPath + ".!dl", toPath);
                    }
                }
                catch (Exception)
                {
                    SetState(State.DiskError);
                }
                writer = null;
            }
        }
    }

    protected override void Downloading()
    {

    }

    protected override void EndDownload()
    {
        CloseAtEnd();
    }

    void ResponseCallback(IAsyncResult reqHandle)
    {
        Stream stream = null;
        try
        {
            // When the download was stopped before the response arrived, the response is still
            // ended and closed so the connection is released, and no reading starts.
            if (state != State.Downloading)
            {
                try
                {
                    resp = req.EndGetResponse(reqHandle) as HttpWebResponse;
                    resp.Close();
                    resp = null;
                }
                catch { }
                return;
            }
            resp = req.EndGetResponse(reqHandle) as HttpWebResponse;
            if (totalSize != 0)
            {
                // The server must send exactly the missing bytes: with totalSize 1000 and
                // existChunkSize 400, a reply carrying all 1000 bytes fails here with NetError
                // instead of appending a second copy.
                if (resp.ContentLength + existChunkSize != totalSize)
                {
                    SetState(State.NetError);
                    return;
                }
            }
            else
            {
                totalSize = resp.ContentLength;
            }
            if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.PartialContent)
            {
                if (resp.ContentLength + existChunkSize == totalSize && state == State.Downloading)
                {
                    if (returnContent)
                    {
                        content = new byte[totalSize];
                        // A resumed part is read back from the file, which ends where it was.
                        if (existChunkSize > 0)
                        {
                            writer.Seek(0, SeekOrigin.Begin);
                            // Read may return fewer bytes than asked, hence the loop; it leaves
                            // writer at existChunkSize, where new data is appended.
                            for (int read = 0; read < existChunkSize; ) read += writer.Read(content, read, (int)existChunkSize - read);
                        }
                    }
                    stream = resp.GetResponseStream();
                    stream.BeginRead(buffer, 0, buffer.Length, ResponseReadCallback, stream);
                }
                else
                {
                    SetState(State.NetError);
                }
            }
            else
            {
                SetState(State.NetError);
            }
        }
        catch (Exception e)
        {
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
            SetState(State.NetError);
        }
    }

    /// <summary>
    /// Each completed read feeds the CRC and the optional in-memory copy. The data is then written
    /// under the lock CloseAtEnd takes, and the next read is started only while the state is still
    /// Downloading.
    /// </summary>
    void ResponseReadCallback(IAsyncResult readHandle)
    {
        var stream = readHandle.AsyncState as Stream;
        if (state != State.Downloading)
        {
            try
            {
                stream.EndRead(readHandle);
                stream.Close();
                stream.Dispose();
            }
            catch { }

            // stream already released, cannot be used again
            return;
        }

        int readBytes = 0;
        try
        {
            readBytes = stream.EndRead(readHandle);
            // Zero bytes means the stream ended before totalSize was reached, since reaching it
            // returns below without another read.
            if (readBytes <= 0)
            {
                SetState(State.NetError);
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                return;
            }
            else
            {
                if (returnContent)
                {
                    // Copied before the write, while writer.Position is still this buffer's offset
                    // in the file.
                    Array.Copy(buffer, 0, content, writer.Position, readBytes);
                }
                if (crc != null) crc.CalculateBytesCrc(buffer, 0, readBytes);
            }
        }
        catch (Exception e)
        {
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
                stream = null;
            }
            SetState(State.NetError);
            return; 
        }

        try
        {
            lock (this)
            {
                // Checked again under the lock because CloseAtEnd may have closed writer since the
                // check above.
                if (state != State.Downloading) { return; }
                writer.Write(buffer, 0, readBytes);
                position = writer.Position;
                if (totalSize == writer.Position)
                {
                    // With a hash, only a CRC over all bytes, resumed and new, equal to it gives
                    // Success; otherwise NetError, and the part file is not renamed.
                    if (crc != null && crc.Crc != hash)
                    {
                        SetState(State.NetError);
                        try
                        {
                            if (stream != null)
                            {
                                stream.Close();
                                stream.Dispose();
                                stream = null;
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        SetState(State.Success);
                        try
                        {
                            if (stream != null)
                            {
                                stream.Close();
                                stream.Dispose();
                                stream = null;
                            }
                        }
                        catch { }
                    }
                    return;
                }
                else if (totalSize < writer.Position)
                {
                    SetState(State.NetError);
                    try
                    {
                        if (stream != null)
                        {
                            stream.Close();
                            stream.Dispose();
                            stream = null;
                        }
                    }
                    catch { }
                    return;
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions in this block come from writing or positioning the file, hence DiskError.
            SetState(State.DiskError);
            try
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }
            catch { }
            return;
        }
        // State check (important), responsible for not processing data and ending the request
        if (state != State.Downloading) 
        {
            try
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }
            catch { }
            return;
        }
        try
        {
            stream.BeginRead(buffer, 0, buffer.Length, ResponseReadCallback, stream);
        }
        catch
        {
            SetState(State.NetError);
        }
    }
}
