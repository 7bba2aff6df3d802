/*
 * Reads newline-separated lines from a stream as byte spans that point into one growable buffer,
 * where _start to _end is the unread region. Fill first moves that region to the front, then
 * doubles the buffer if it is full, then reads more. A returned span is valid only until the next
 * TryReadLine call, because Fill may move or replace the buffer.
 */
namespace JvMlKeiba.Training.Data;

/// <summary>ストリームから改行区切りの行をバイト列のまま読む。バッファは16MBから始め、行が収まらなければ倍にする。</summary>
internal sealed class LineReader(Stream stream)
{
    private byte[] _buffer = new byte[16 * 1024 * 1024];
    private int _start;
    private int _end;
    private bool _eof;

    public bool TryReadLine(out ReadOnlySpan<byte> line)
    {
        // skip counts bytes already searched without finding a newline, so after a refill the
        // search resumes where it stopped. A trailing '\r' from CRLF stays in the line.
        var skip = 0;
        while (true)
        {
            var newLine = _buffer.AsSpan(_start + skip, _end - _start - skip).IndexOf((byte)'\n');
            if (newLine >= 0)
            {
                line = _buffer.AsSpan(_start, skip + newLine);
                _start += skip + newLine + 1;
                return true;
            }

            skip = _end - _start;
            // At end of stream the remaining bytes form a last line without a newline. An empty
            // remainder returns false.
            if (_eof)
            {
                line = _buffer.AsSpan(_start, _end - _start);
                _start = _end;
                return line.Length > 0;
            }

            Fill();
        }
    }

    private void Fill()
    {
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }

        if (_end == _buffer.Length)
        {
            Array.Resize(ref _buffer, _buffer.Length * 2);
        }

        var read = stream.Read(_buffer, _end, _buffer.Length - _end);
        if (read == 0)
        {
            _eof = true;
        }

        _end += read;
    }
}
