namespace Seltabex.Display.Controls;

/// <summary>
/// Sonar/radar icon: concentric rings around a center dot + vertical
/// sonar beam — depth measurement.
/// </summary>
internal class DepthSonarDrawable : IDrawable {
	public void Draw(ICanvas canvas, RectF rect) {
		var cx = rect.Width  / 2f;
		var cy = rect.Height / 2f;

		var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme
			== Microsoft.Maui.ApplicationModel.AppTheme.Dark;
		var accent = isDark ? Color.FromArgb("#7EB8D4") : Color.FromArgb("#2E7EA8");

		// Concentric radar rings
		int[] radii = { 36, 26, 16 };
		foreach (var r in radii) {
			canvas.StrokeColor = accent.WithAlpha(0.15f);
			canvas.StrokeSize  = 1f;
			// Radii are given for an 80-unit-wide rect and scale with its width; at 160 wide they
			// become 72, 52 and 32.
			canvas.DrawCircle(cx, cy, r * rect.Width / 80f);
		}

		// Center dot
		canvas.FillColor = accent;
		canvas.FillCircle(cx, cy, 5f);

		// Vertical sonar beam
		canvas.StrokeColor      = accent.WithAlpha(0.30f);
		canvas.StrokeSize       = 1.5f;
		canvas.StrokeDashPattern = new float[] { 3f, 4f };
		// The beam starts at the edge of the fixed 5-radius center dot and stops 4 short of the
		// bottom.
		canvas.DrawLine(cx, cy + 5f, cx, rect.Height - 4f);
	}
}
