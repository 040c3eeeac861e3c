using System.Net;

namespace IxraRia.DataAccess.Tools;

/// <summary>
/// Stream content that reports how much of it has been sent, in percent of <c>totalSize</c>.
/// </summary>
internal class ProgressableStreamContent : HttpContent
{
    private readonly Stream _content;
    private readonly int _bufferSize;
    private readonly long _totalSize;
    private readonly IProgress<int> _progress;

    public ProgressableStreamContent(Stream content, int bufferSize, long totalSize, IProgress<int> progress)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize);

        _content = content;
        _bufferSize = bufferSize;
        _totalSize = totalSize;
        _progress = progress;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        var buffer = new byte[_bufferSize];
        long sent = 0;
        var reported = -1;

        Report(0, ref reported);

        int read;
        while ((read = await _content.ReadAsync(buffer.AsMemory(0, _bufferSize), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            sent += read;
            Report(_totalSize > 0 ? (int)Math.Min(100, sent * 100 / _totalSize) : 100, ref reported);
        }

        Report(100, ref reported);
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _totalSize;
        return _totalSize >= 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _content.Dispose();
        }

        base.Dispose(disposing);
    }

    private void Report(int percent, ref int reported)
    {
        if (percent == reported)
            return;

        reported = percent;
        _progress.Report(percent);
    }
}
