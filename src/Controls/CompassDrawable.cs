/*
 * Draws a compass dial whose ring, ticks and cardinal labels rotate so that the current heading
 * always sits at the fixed top marker, with the numeric heading printed in the centre. When a
 * target heading is set, a teal arc runs along the ring from the top to the target's position,
 * taking the shorter way round, and ends in a dot. Colours switch between two palettes on IsDark,
 * and all canvas settings changed during drawing are undone at the end.
 */
using System;
using Seltabex.Display.Core;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls
{
	public class CompassDrawable : IDrawable
	{
		public bool IsDark { get; set; } = true;
		
		// Null shows no heading value
		public double? HeadingDegrees { get; set; } 
		
		// Null hides the target course
		public double? TargetHeadingDegrees { get; set; }

		/// <summary>
		/// Keys are passed to Strings.Get to get the displayed text; the number is the bearing in
		/// degrees clockwise from north.
		/// </summary>
		private static readonly (string, double)[] CardinalLabels =
		{
			("Dir_N", 0), ("Dir_NE", 45), ("Dir_E", 90), ("Dir_SE", 135),
			("Dir_S", 180), ("Dir_SW", 225), ("Dir_W", 270), ("Dir_NW", 315)
		};

		/// <summary>
		/// Centre and radius come from the rect's size only, so its X and Y offsets are ignored.
		/// Padding is 15% of the radius, capped at 30.
		/// </summary>
		public void Draw(ICanvas canvas, RectF rect)
		{
			float cx = rect.Width / 2;
			float cy = rect.Height / 2;
			float r = Math.Min(cx, cy);
			float padding = Math.Min(30f, r * 0.15f);
			float ringR = r - padding;

			// A null heading still draws the dial, oriented as if the heading were 0, while the
			// centre text shows dashes.
			double currentHeading = HeadingDegrees ?? 0;

			// Brand colors
			Color colorGold = IsDark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
			Color colorBorder = IsDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#C8CCE0");
			Color colorText = IsDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");

			canvas.SaveState();

			// Draw Outer Ring
			canvas.StrokeColor = colorBorder;
			canvas.StrokeSize = 1.5f;
			canvas.DrawCircle(cx, cy, ringR);

			// Draw Ticks
			for (int deg = 0; deg < 360; deg += 30)
			{
				// Subtracting the heading rotates the dial, and the extra -90 puts bearing 0 at
				// the top because screen angle 0 points right and y grows downward. With heading
				// 90, east gives -90 degrees, so it lands at the top.
				double angleRad = (deg - currentHeading - 90) * Math.PI / 180;
				bool isMajor = deg % 90 == 0;
				float tickLen = isMajor ? 14f : 8f;
				float tx1 = (float)(cx + (ringR - tickLen) * Math.Cos(angleRad));
				float ty1 = (float)(cy + (ringR - tickLen) * Math.Sin(angleRad));
				float tx2 = (float)(cx + ringR * Math.Cos(angleRad));
				float ty2 = (float)(cy + ringR * Math.Sin(angleRad));
				
				canvas.StrokeColor = isMajor ? colorGold : colorBorder;
				canvas.StrokeSize = isMajor ? 2.5f : 1.5f;
				canvas.DrawLine(tx1, ty1, tx2, ty2);
			}

			// Draw Cardinal Labels
			float fontSize = ringR * 0.15f;
			canvas.FontSize = fontSize;

			foreach (var (key, deg) in CardinalLabels)
			{
				double angleRad = (deg - currentHeading - 90) * Math.PI / 180;
				// Labels sit inside the ring by 28% of its radius, capped at 26, so they clear the
				// ticks.
				float labelR = ringR - Math.Min(26f, ringR * 0.28f);
				float lx = (float)(cx + labelR * Math.Cos(angleRad));
				// Shift the label 6px upward
				float ly = (float)(cy + labelR * Math.Sin(angleRad)) - 6f; 

				canvas.FontColor = deg == 0 ? colorGold : colorText.WithAlpha(0.75f);
				canvas.DrawTextCentered(Strings.Get(key), lx, ly - fontSize * 0.35f, fontSize, ringR);
			}

			// Draw Target Course Arc (From current heading to target)
			if (TargetHeadingDegrees.HasValue)
			{
				Color colorTeal = IsDark ? Color.FromArgb("#6BC97A") : Color.FromArgb("#2E8B45");
				double target = TargetHeadingDegrees.Value;
				// Wraps the difference into [-180, 180), giving the signed shorter turn. For
				// target 10 and heading 350: -340 + 540 = 200, 200 % 360 = 200, minus 180 gives
				// +20, a 20-degree clockwise turn.
				double diff = (((target - currentHeading) % 360 + 540) % 360) - 180;

				// Arc line
				if (Math.Abs(diff) >= 1.0)
				{
					canvas.StrokeColor = colorTeal.WithAlpha(0.55f);
					canvas.StrokeSize = 6f;
					canvas.StrokeLineCap = LineCap.Round;

					var arcPath = new PathF();
					// About 1.5 segments per degree, with at least 2. A 20-degree difference gives
					// 30 steps and 31 points, running from the top of the ring to the target.
					int steps = Math.Max(2, (int)(Math.Abs(diff) * 1.5));
					for (int i = 0; i <= steps; i++)
					{
						double ang = (diff * i / steps - 90) * Math.PI / 180;
						float ax = (float)(cx + ringR * Math.Cos(ang));
						float ay = (float)(cy + ringR * Math.Sin(ang));
						if (i == 0) arcPath.MoveTo(ax, ay);
						else arcPath.LineTo(ax, ay);
					}
					canvas.DrawPath(arcPath);
				}

				// Target dot
				double dotAng = (diff - 90) * Math.PI / 180;
				float dotX = (float)(cx + ringR * Math.Cos(dotAng));
				float dotY = (float)(cy + ringR * Math.Sin(dotAng));
				canvas.FillColor = colorTeal;
				canvas.FillCircle(dotX, dotY, 9f);
				canvas.StrokeColor = IsDark ? Color.FromArgb("#0B1020") : Colors.White;
				canvas.StrokeSize = 2f;
				canvas.DrawCircle(dotX, dotY, 9f);
			}

			// Triangle Top Marker
			canvas.FillColor = colorGold;
			var markerPath = new PathF();
			markerPath.MoveTo(cx, cy - ringR - 4f);
			markerPath.LineTo(cx - 8f, cy - ringR + 12f);
			markerPath.LineTo(cx + 8f, cy - ringR + 12f);
			markerPath.Close();
			canvas.FillPath(markerPath);

			// Center Heading Digits
			float digitSize = ringR * 0.34f;
			canvas.FontColor = colorText;
			canvas.FontSize = digitSize;
			// The "000" format pads to three digits, so 7 prints as "007°".
			string valueStr = HeadingDegrees.HasValue ? $"{HeadingDegrees.Value:000}°" : "---°";
			canvas.DrawTextCentered(valueStr, cx, cy + ringR * 0.1f - digitSize * 0.35f, digitSize, ringR * 2f);

			canvas.RestoreState();
		}
	}
}
