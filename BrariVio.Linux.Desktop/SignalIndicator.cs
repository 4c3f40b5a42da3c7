/*
 * Draws a connection indicator in a 100×100 coordinate space scaled to the control's bounds: three
 * fading rings spread outward behind a stroked mark and a dot. State and Slow choose one of three
 * colors, and MainWindow's animation timer advances Phase and calls InvalidateVisual to move the
 * rings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrariVio.Linux.Desktop;

public sealed class SignalIndicator : Control
{
    public string State { get; set; } = "Disconnected";
    public bool Slow { get; set; }
    public bool Flowing { get; set; }
    public double Phase { get; set; }
    private static readonly Geometry Mark = Geometry.Parse("M34 65 L47.35 39 Q50 34 52.65 39 L66 65 M45 54.5 Q50 50.25 55 54.5");

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The first color is used for NormalNetwork or a fast Connected state, the second for Slow
        // or a transitional state, and the third for anything else, including Disconnected. For
        // example, Connected with Slow true gets the second color.
        string color = State == "NormalNetwork" || (State == "Connected" && !Slow)
            ? "#4ADE80"
            : Slow || State is "Connecting" or "Verifying" or "Recovering" or "Paused"
                ? "#FACC15"
                : "#F87171";
        var brush = new SolidColorBrush(Color.Parse(color));
        using var scaled = context.PushTransform(Matrix.CreateScale(Bounds.Width / 100, Bounds.Height / 100));
        for (int i = 0; i < 3; i++)
        {
            // Each ring is offset by a third of a cycle. The wave fraction moves the radius from
            // 20 to 48 and the opacity from 0.34 to 0. For example, Phase = π and i = 1 gives 0.5
            // + 0.333 = 0.833, a radius of about 43.3 and an opacity of about 0.057.
            double wave = (Phase / (Math.PI * 2) + i / 3.0) % 1;
            using (context.PushOpacity((1 - wave) * 0.34))
                context.DrawEllipse(null, new Pen(brush, 5), new Point(50, 50), 20 + 28 * wave, 20 + 28 * wave);
        }
        // A wide, faint stroke is drawn under the narrow, rounded one to give the mark a glow.
        using (context.PushOpacity(0.14))
            context.DrawGeometry(null, new Pen(brush, 13), Mark);
        context.DrawGeometry(null, new Pen(brush, 4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), Mark);
        context.DrawEllipse(brush, null, new Point(50, 60), 2.2, 2.2);
    }
}
