// Stand-in: a canvas that records the strings a Drawable draws (the rest is ignored) — headless replacement for MAUI's renderer, not MAUI itself.
using System.Numerics;
using Microsoft.Maui.Graphics.Text;

namespace Microsoft.Maui.Headless;

/// <summary>An ICanvas that keeps the strings drawn on it, in order; shapes, paints and transforms are ignored.</summary>
public sealed partial class RecordingCanvas : ICanvas
{
    public List<string> Strings { get; } = new();
    public float DisplayScale { get; set; } = 1;
    public float StrokeSize { get; set; }
    public float MiterLimit { get; set; }
    public Color StrokeColor { get; set; } = Colors.Black;
    public LineCap StrokeLineCap { get; set; }
    public LineJoin StrokeLineJoin { get; set; }
    public float[] StrokeDashPattern { get; set; } = Array.Empty<float>();
    public float StrokeDashOffset { get; set; }
    public Color FillColor { get; set; } = Colors.White;
    public Color FontColor { get; set; } = Colors.Black;
    public IFont Font { get; set; } = Microsoft.Maui.Graphics.Font.Default;
    public float FontSize { get; set; } = 14;
    public float Alpha { get; set; } = 1;
    public bool Antialias { get; set; }
    public BlendMode BlendMode { get; set; }

    public void DrawString(string value, float x, float y, HorizontalAlignment horizontalAlignment) => Record(value);
    public void DrawString(string value, float x, float y, float width, float height, HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment, TextFlow textFlow = TextFlow.ClipBounds, float lineSpacingAdjustment = 0) => Record(value);
    /// <summary>
    /// Only the plain text is kept; the attributes of the text are dropped.
    /// </summary>
    public void DrawText(IAttributedText value, float x, float y, float width, float height) => Record(value?.Text);
    /// <summary>
    /// Null, empty and whitespace-only strings are never recorded.
    /// </summary>
    void Record(string? value) { if (!string.IsNullOrWhiteSpace(value)) Strings.Add(value); }

    // No text is laid out: a rough size (0.6 em per character, 1.2 em high) so drawables can place things.
    public SizeF GetStringSize(string value, IFont font, float fontSize) => new((value?.Length ?? 0) * fontSize * 0.6f, fontSize * 1.2f);
    public SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment) =>
        GetStringSize(value, font, fontSize);

    /// <summary>
    /// These methods and the ones below draw, clip and transform nothing, unlike MAUI's platform
    /// canvases, so the colour, font and stroke settings above never affect the output.
    /// </summary>
    public void DrawPath(PathF path) { }
    public void FillPath(PathF path, WindingMode windingMode) { }
    public void SubtractFromClip(float x, float y, float width, float height) { }
    public void ClipPath(PathF path, WindingMode windingMode = WindingMode.NonZero) { }
    public void ClipRectangle(float x, float y, float width, float height) { }
    public void DrawLine(float x1, float y1, float x2, float y2) { }
    public void DrawArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise, bool closed) { }
    public void FillArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise) { }
    public void DrawRectangle(float x, float y, float width, float height) { }
    public void FillRectangle(float x, float y, float width, float height) { }
    public void DrawRoundedRectangle(float x, float y, float width, float height, float cornerRadius) { }
    public void FillRoundedRectangle(float x, float y, float width, float height, float cornerRadius) { }
    public void DrawEllipse(float x, float y, float width, float height) { }
    public void FillEllipse(float x, float y, float width, float height) { }
    public void Rotate(float degrees, float x, float y) { }
    public void Rotate(float degrees) { }
    public void Scale(float sx, float sy) { }
    public void Translate(float tx, float ty) { }
    public void ConcatenateTransform(Matrix3x2 transform) { }
    public void SaveState() { }
    public bool RestoreState() => true;
    public void ResetState() { }
    public void SetShadow(SizeF offset, float blur, Color color) { }
    public void SetFillPaint(Paint paint, RectF rectangle) { }
    public void DrawImage(Microsoft.Maui.Graphics.IImage image, float x, float y, float width, float height) { }
}
