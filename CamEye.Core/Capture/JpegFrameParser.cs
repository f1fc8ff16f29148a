/*
 * Splits a byte stream into complete JPEG images. Push appends each chunk to one buffer, and Scan
 * walks it with three states: find FF D8, step over length-prefixed marker segments, then search
 * the compressed data for FF D9. Emit copies each finished image out, and Trim drops bytes already
 * returned or skipped. _pos, _soi and _consumed are indexes into _buf that Trim shifts together,
 * and nothing is locked.
 */
namespace CamEye.Core.Capture;

/// <summary>
/// Incremental JPEG (SOI..EOI) parser for an MJPEG byte stream. Frames only
/// become visible once their trailing EOI arrives; entropy data is scanned for
/// the FF D9 terminator.
/// </summary>
public sealed class JpegFrameParser
{
    private readonly List<byte> _buf = new(128 * 1024);
    private State _state = State.LookingForSoi;
    /// <summary>
    /// Index of the open frame's FF D8, or negative while no frame is open.
    /// </summary>
    private int _soi = -1;
    private int _pos;        // scan cursor
    private int _consumed;   // bytes at the front of _buf already belonging to returned frames

    /// <summary>
    /// A frame split across chunks stays buffered until its FF D9 arrives, so the list can be empty
    /// or hold several frames.
    /// </summary>
    public List<byte[]> Push(ReadOnlySpan<byte> chunk)
    {
        _buf.AddRange(chunk);
        var frames = new List<byte[]>();
        Scan(frames);
        Trim();
        return frames;
    }

    /// <summary>
    /// Drops any partial frame so stale bytes cannot be joined onto the start of a new byte source.
    /// </summary>
    public void Reset()
    {
        _buf.Clear();
        _state = State.LookingForSoi;
        _pos = 0;
        _soi = -1;
        _consumed = 0;
    }

    public int PendingBytes => Math.Max(0, _buf.Count - _consumed);

    private void Scan(List<byte[]> frames)
    {
        while (true)
        {
            switch (_state)
            {
                case State.LookingForSoi:
                {
                    var i = Find(_pos, 0xFF, 0xD8);
                    if (i < 0)
                    {
                        // Hold back the last byte in case it's the start of an SOI marker.
                        _consumed = Math.Max(_consumed, _buf.Count > 0 ? _buf.Count - 1 : 0);
                        _pos = _consumed;
                        return;
                    }
                    // Bytes before the SOI are skipped. For example, 00 00 FF D8 gives i = 2, and
                    // Trim drops two bytes.
                    _consumed = i;
                    _soi = i;
                    _pos = i + 2;
                    _state = State.Marker;
                    continue;
                }
                case State.Marker:
                {
                    // Both marker bytes are needed; returning leaves _pos on the marker so the
                    // next Push retries it.
                    if (_pos + 1 >= _buf.Count) return;
                    if (_buf[_pos] != 0xFF)
                    {
                        // Lost framing — resync to the next FF.
                        var i = FindFF(_pos);
                        if (i < 0) { _pos = _buf.Count; return; }
                        _pos = i;
                        continue;
                    }
                    var m = _buf[_pos + 1];
                    if (m == 0xD9) // EOI — frame complete
                    {
                        Emit(frames, _pos + 2);
                        continue;
                    }
                    // TEM, RST0–RST7 and FF fill bytes have no length field.
                    if (m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF)
                    {
                        _pos += 2; // standalone marker / padding
                        continue;
                    }
                    // Segment with a 2-byte length prefix.
                    if (_pos + 3 >= _buf.Count) return;
                    // The big-endian length counts its own two bytes: FF E0 00 10 advances 2 + 16
                    // = 18 bytes. A segment not yet fully buffered waits for more data.
                    int len = (_buf[_pos + 2] << 8) | _buf[_pos + 3];
                    // Skipping only the marker keeps _pos moving forward on an invalid length.
                    if (len < 2) { _pos += 2; continue; }
                    var segEnd = _pos + 2 + len;
                    if (segEnd > _buf.Count) return;
                    _pos = segEnd;
                    // After the start-of-scan header comes compressed data, which is searched only
                    // for FF D9.
                    if (m == 0xDA) _state = State.Entropy;
                    continue;
                }
                case State.Entropy:
                {
                    var i = FindEoi(_pos);
                    if (i < 0)
                    {
                        // An FF at the buffer end may pair with a D9 in the next chunk.
                        _pos = _buf.Count > 0 ? _buf.Count - 1 : 0;
                        return;
                    }
                    Emit(frames, i + 2);
                    continue;
                }
            }
        }
    }

    private void Emit(List<byte[]> frames, int endExclusive)
    {
        int from = _soi < 0 ? _consumed : _soi;
        if (endExclusive > from) frames.Add(_buf.GetRange(from, endExclusive - from).ToArray());
        _consumed = endExclusive;
        _pos = endExclusive;
        _soi = -1;
        _state = State.LookingForSoi;
    }

    private void Trim()
    {
        var drop = _consumed;
        if (drop <= 0) return;
        if (drop > _buf.Count) drop = _buf.Count;
        _buf.RemoveRange(0, drop);
        _pos -= drop;
        _soi -= drop;
        _consumed = 0;
        if (_pos < 0) _pos = 0;
        // An open frame's SOI sat at _consumed, so after the shift it starts at 0.
        if (_soi < 0 && _state != State.LookingForSoi) _soi = 0;
    }

    private int FindEoi(int from)
    {
        for (int i = Math.Max(from, 0); i + 1 < _buf.Count; i++)
            if (_buf[i] == 0xFF && _buf[i + 1] == 0xD9) return i;
        return -1;
    }

    private int Find(int from, byte m0, byte m1)
    {
        for (int i = Math.Max(from, 0); i + 1 < _buf.Count; i++)
            if (_buf[i] == m0 && _buf[i + 1] == m1) return i;
        return -1;
    }

    private int FindFF(int from)
    {
        for (int i = Math.Max(from, 0); i < _buf.Count; i++)
            if (_buf[i] == 0xFF) return i;
        return -1;
    }

    private enum State { LookingForSoi, Marker, Entropy }
}
