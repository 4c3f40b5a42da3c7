/*
 * Keeps up to 60 download and upload samples, at most one per second, and draws them as two
 * polylines over three horizontal grid lines. Add drops calls that come too soon and trims both
 * queues to 60 entries. Render scales both series to one shared maximum and places the newest
 * sample at the right edge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrariVio.Linux.Desktop;

public sealed class TrafficGraph : Control
{
    private readonly Queue<double> _downloads = new(), _uploads = new();
    /// <summary>
    /// MinValue marks that nothing has been accepted yet, so the first Add always records.
    /// </summary>
    private long _lastSample = long.MinValue;

    public void Add(double download, double upload = 0)
    {
        // One sample per second; the retained window stays one minute.
        long now = Environment.TickCount64;
        // Calls within 1000 ms of the last accepted one are discarded, not averaged.
        if (_lastSample != long.MinValue && now - _lastSample < 1_000) return;
        _lastSample = now;
        // Negative values are clamped to zero. Both queues are filled together, so their counts
        // stay equal.
        _uploads.Enqueue(Math.Max(0, upload)); while (_uploads.Count > 60) _uploads.Dequeue();
        _downloads.Enqueue(Math.Max(0, download)); while (_downloads.Count > 60) _downloads.Dequeue();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        double width = Bounds.Width, height = Bounds.Height - 4;
        // Four pixels are kept back from the height as a margin.
        if (height < 4 || width < 4) return;
        var grid = new Pen(new SolidColorBrush(Color.Parse("#29313C")), 1);
        for (int i = 1; i <= 3; i++) context.DrawLine(grid, new Point(0, height * i / 3), new Point(width, height * i / 3));
        // At least two points are needed to draw a line.
        if (_downloads.Count < 2) return;
        // Scale to the larger of download and upload so every peak stays visible at once.
        double max = Math.Max(1024, Math.Max(_downloads.Max(), _uploads.Max()));
        DrawSeries(context, _downloads.ToArray(), "#6AD9F4", width, height, max);
        DrawSeries(context, _uploads.ToArray(), "#A2BFFF", width, height, max);
    }

    // samples[0] is the oldest retained second. Older graph slots remain empty until data accumulates.
    private static void DrawSeries(DrawingContext context, double[] samples, string color, double width, double height, double max)
    {
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            for (int i = 0; i < samples.Length; i++)
            {
                // x places the newest sample at width and leaves older empty slots on the left;
                // with 10 samples the first lands at width × 50 / 59. y runs from height at zero
                // to 4 at max.
                var point = new Point(width * (60 - samples.Length + i) / 59, height - samples[i] / max * (height - 4));
                if (i == 0) gc.BeginFigure(point, false); else gc.LineTo(point);
            }
            gc.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse(color)), 2), geometry);
    }
}
