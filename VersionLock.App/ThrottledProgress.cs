/*
 * Passes on at most one progress report per interval, so a fast loop doesn't flood the UI thread.
 */
namespace VersionLock.App;

public sealed class ThrottledProgress(IProgress<int> inner, int milliseconds) : IProgress<int>
{
    private long _next;

    public void Report(int value)
    {
        var now = Environment.TickCount64;
        if (now < _next) return;
        _next = now + milliseconds;
        inner.Report(value);
    }
}
