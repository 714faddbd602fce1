/*
 * Draws a line chart on a MAUI canvas: a filled background series scaled to its own peak, a dashed
 * reference line, the foreground line, then a dashed cursor at one index. Both series share one
 * horizontal scale sized by the longer array.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class RouteDetailPage
{
    private static readonly TimeSpan PlaybackTickInterval = TimeSpan.FromMilliseconds(150);
    private static readonly int[] SpeedOptions = [1, 4, 12];

    internal static string Compass(double deg) => WeatherCodeMapper.CompassAbbreviation(deg);
}

/// <summary>Liniendiagramm mit Hintergrundfläche, Referenzlinie und Positions-Cursor.</summary>
internal sealed class TripChartDrawable : IDrawable
{
	public double?[]? Line { get; set; }
	public double?[]? Area { get; set; }
	public double? Reference { get; set; }
	public Color LineColor { get; set; } = Colors.Gold;
	public Color AreaColor { get; set; } = Colors.SteelBlue;
	public int Cursor { get; set; } = -1;
	public bool Dark { get; set; } = true;

	public void Draw(ICanvas canvas, RectF r)
	{
		int n = Math.Max(Line?.Length ?? 0, Area?.Length ?? 0);
		if (n < 2 || r.Width <= 0)
		{
			return;
		}

		// Spreads indices evenly from the left to the right edge; with n = 5 and width 200, index
		// 2 lands 100 units in.
		float X(int i) => r.Left + (r.Width * i) / (n - 1);

		canvas.StrokeColor = Color.FromArgb(Dark ? "#1A2545" : "#D0D8E8");
		canvas.StrokeSize = 1;
		canvas.DrawLine(r.Left, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);

		// Hintergrund-Fläche (z. B. Antrieb RPM) unten.
		if (Area is not null && Area.Any(v => v.HasValue))
		{
			// Nulls count as zero, and the peak reaches 90 % of the height.
			double amax = Area.Max(v => v ?? 0);
			if (amax > 0)
			{
				var p = new PathF();
				p.MoveTo(r.Left, r.Bottom);
				for (int i = 0; i < Area.Length; i++)
				{
					p.LineTo(X(i), r.Bottom - (float)((Area[i] ?? 0) / amax * r.Height * 0.9));
				}

				p.LineTo(r.Right, r.Bottom);
				p.Close();
				canvas.FillColor = AreaColor.WithAlpha(0.55f);
				canvas.FillPath(p);
			}
		}

		// Vordergrund-Linie.
		if (Line is not null && Line.Any(v => v.HasValue))
		{
			double max = Line.Max(v => v ?? 0);
			if (Reference is double rv)
			{
				max = Math.Max(max, rv);
			}

			// Adds 10 % headroom: a peak of 50 with reference 60 gives max 66, so the reference
			// sits at about 91 % height. Y reads max when called, so the fallback to 1 below still
			// applies.
			max *= 1.1;
			float Y(double v) => r.Bottom - (float)(v / max) * r.Height;

			if (max <= 0)
			{
				max = 1;
			}

			if (Reference is double refVal)
			{
				canvas.StrokeColor = Color.FromArgb("#9AA2B8");
				canvas.StrokeSize = 1.5f;
				canvas.StrokeDashPattern = [6, 4];
				canvas.DrawLine(r.Left, Y(refVal), r.Right, Y(refVal));
				canvas.StrokeDashPattern = null;
			}

			canvas.StrokeColor = LineColor;
			canvas.StrokeSize = 2.5f;
			canvas.StrokeLineJoin = LineJoin.Round;
			var path = new PathF();
			bool started = false;
			for (int i = 0; i < Line.Length; i++)
			{
				// A null value ends the current segment, so gaps stay open instead of being
				// bridged.
				if (Line[i] is not double v)
				{
					started = false;
					continue;
				}

				if (!started)
				{
					path.MoveTo(X(i), Y(v));
					started = true;
				}
				else
				{
					path.LineTo(X(i), Y(v));
				}
			}

			canvas.DrawPath(path);
		}

		// Positions-Cursor (gestrichelt).
		if (Cursor >= 0 && Cursor < n)
		{
			// Drawn only for an index inside the longer series; the default -1 hides it.
			canvas.StrokeColor = Color.FromArgb(Dark ? "#E8EDF5" : "#0F1A2E");
			canvas.StrokeSize = 1;
			canvas.StrokeDashPattern = [3, 3];
			canvas.DrawLine(X(Cursor), r.Top, X(Cursor), r.Bottom);
			canvas.StrokeDashPattern = null;
		}
	}
}
