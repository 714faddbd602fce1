using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Animated water around the boat: foam, wake, shadow and lighting.
/// </summary>
public sealed class BoatWaterView : GraphicsView
{
    public enum Motion
    {
        Still,
        Idle,
        Underway,
    }

    readonly WaterDrawable _water = new();
    IDispatcherTimer? _timer;
    DateTime _last;
    bool _running;

    public BoatWaterView()
    {
        Drawable = _water;
        InputTransparent = true;
        BackgroundColor = Colors.Transparent;
    }

    public void SetBoat(RectF boat) => _water.Boat = boat;

    /// <summary>
    /// Sets the hull half-beam profile, sampled from stem to transom.
    /// Without a profile a parametric taper is used.
    /// </summary>
    public void SetHullProfile(float[]? profile) => _water.Profile = profile;

    /// <summary>
    /// Appends the hull outline for the given boat rectangle, profile and inset.
    /// </summary>
    internal static void AppendHull(PathF path, RectF boat, float[]? profile, float inset)
        => WaterDrawable.AppendHullPath(path, boat, profile, inset);

    public void SetMotion(Motion motion, double knots)
    {
        _water.Target = motion;
        _water.Knots = (float)Math.Clamp(knots, 0, 30);
    }

    /// <summary>The water tracks the app theme: light mode reads as daylight water, dark as deep.</summary>
    public bool IsDark
    {
        get => _water.IsDark;
        set => _water.IsDark = value;
    }

    /// <summary>
    /// Lighting levels (0–1 each); the drawn lights ease toward them.
    /// </summary>
    public void SetLights(double underwater, double navigation, double anchor)
    {
        _water.Underwater = (float)Math.Clamp(underwater, 0, 1);
        _water.Navigation = (float)Math.Clamp(navigation, 0, 1);
        _water.Anchor = (float)Math.Clamp(anchor, 0, 1);
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _last = DateTime.UtcNow;
#if WINDOWS
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnFrame;
#endif
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
#if WINDOWS
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFrame;
#endif
    }

    void OnFrame(object? sender, object e)
    {
        // Hidden tab: pause and restart from now so the particles don't
        // jump when this tab returns.
        for (var p = (Element?)this; p is not null; p = p.Parent)
            if (p is VisualElement v && !v.IsVisible)
            {
                _last = DateTime.UtcNow;
                return;
            }
        var now = DateTime.UtcNow;
        var dt = (float)Math.Clamp((now - _last).TotalSeconds, 0, 1.0 / 10);
        _last = now;
        _water.Step(dt);
        Invalidate();
    }

    sealed class WaterDrawable : IDrawable
    {
        struct Foam
        {
            public float X, Y, Vx, Vy, Age, Life, Size, Alpha;
        }

        // Tangent of the ~19.5° Kelvin wake half-angle.
        static readonly float KelvinTan = MathF.Tan(0.3403392f);

        public RectF Boat;
        public Motion Target = Motion.Still;
        public float Knots;
        public bool IsDark = true;
        public float Underwater, Navigation, Anchor;     // target lighting 0–1
        public float[]? Profile;

        float _still = 1f, _idle, _way, _underwater, _navigation, _anchor, _time;
        readonly Random _rnd = new(7);
        readonly List<Foam> _foam = new();

        /// <summary>
        /// Half-beam at normalized length u.
        /// </summary>
        float Hull(float u) => HullAt(Profile, u);

        /// <summary>
        /// Half-beam at normalized length u from the profile; a parametric taper
        /// is the fallback while no profile is available.
        /// </summary>
        internal static float HullAt(float[]? profile, float u)
        {
            u = Math.Clamp(u, 0, 1);
            if (profile is { Length: > 1 } lines)
            {
                var t = u * (lines.Length - 1);
                var i = Math.Min((int)t, lines.Length - 2);
                return lines[i] + (lines[i + 1] - lines[i]) * (t - i);
            }
            return MathF.Min(1, MathF.Pow(u / 0.38f, 0.3f));
        }

        float R() => (float)_rnd.NextDouble();

        // Hull outline at the default 0.97 inset.
        void AppendHull(PathF path, RectF b) => AppendHullPath(path, b, Profile);

        /// <summary>
        /// Hull outline from the stem (top) to the transom, 60 segments per side,
        /// half-beam scaled by the inset.
        /// </summary>
        internal static void AppendHullPath(PathF path, RectF b, float[]? profile,
                                            float inset = 0.97f)
        {
            float Hull(float u) => HullAt(profile, u);

            float hw = b.Width / 2 * inset, cx = b.Center.X;
            const int n = 60;

            path.MoveTo(cx, b.Top + b.Height * 0.01f);
            for (int i = 1; i <= n; i++)
            {
                float v = (float)i / n;
                path.LineTo(cx + hw * Hull(v), b.Top + b.Height * v);
            }
            for (int i = n; i >= 1; i--)
            {
                float v = (float)i / n;
                path.LineTo(cx - hw * Hull(v), b.Top + b.Height * v);
            }
            path.Close();
        }

        /// <summary>Soft layered shadow under the hull, offset right and down.</summary>
        void DrawShadow(ICanvas canvas, RectF b)
        {
            var dx = b.Width * 0.07f;
            var dy = b.Height * 0.018f;
            var shade = IsDark ? Color.FromArgb("#01040C") : Color.FromArgb("#1E3A5F");
            const int layers = 6;
            for (int i = 0; i < layers; i++)
            {
                float k = 1 + i * 0.035f;
                var r = new RectF(b.Center.X + dx - b.Width * k / 2,
                                  b.Center.Y + dy - b.Height * (1 + i * 0.012f) / 2,
                                  b.Width * k, b.Height * (1 + i * 0.012f));
                var p = new PathF();
                AppendHullPath(p, r, Profile, inset: 1f);
                canvas.FillColor = shade.WithAlpha((IsDark ? 0.16f : 0.07f) * (1f - (float)i / layers));
                canvas.FillPath(p);
            }
        }

        // --- lighting ---
        // Glows are alpha-faded circles, optionally stretched vertically; radii
        // are clamped so the glow stays inside the view.

        /// <summary>Radial light spot, optionally stretched vertically.</summary>
        static void Glow(ICanvas canvas, float x, float y, float r, Color color,
                         float alpha, float stretch = 1f)
        {
            if (alpha <= 0.005f || r <= 0f) return;
            canvas.SaveState();
            canvas.Translate(x, y);
            if (stretch != 1f) canvas.Scale(1f, stretch);
            canvas.SetFillPaint(new RadialGradientPaint
            {
                StartColor = color.WithAlpha(alpha),
                EndColor = color.WithAlpha(0f),
                Center = new Point(0.5, 0.5),
                Radius = 0.5,
            }, new RectF(-r, -r, r * 2, r * 2));
            canvas.FillCircle(0, 0, r);
            canvas.RestoreState();
        }

        void DrawLights(ICanvas canvas, RectF b, RectF rect)
        {
            float hw = b.Width / 2, cx = b.Center.X;

            // Underwater: six drifting cyan spots along the hull, clamped to
            // the view's edges.
            if (_underwater > 0.01f)
            {
                var cyan = Color.FromArgb(IsDark ? "#22D3EE" : "#06B6D4");
                for (int i = 0; i < 6; i++)
                {
                    float u = 0.18f + i * 0.14f;
                    float drift = 0.75f + 0.25f * MathF.Sin(_time * (0.8f + i * 0.37f) + i * 1.9f);
                    float y = b.Top + b.Height * u;
                    float r = MathF.Min(hw * (1.6f + 0.12f * MathF.Sin(_time * 0.6f + i)),
                                        MathF.Min((rect.Bottom - y) / 1.25f, MathF.Min(rect.Right - cx, y - rect.Top)));
                    Glow(canvas, cx, y, r, cyan, _underwater * drift * (IsDark ? 0.28f : 0.32f), stretch: 1.25f);
                }
            }

            // Anchor light: soft radial wash around the hull.
            if (_anchor > 0.01f)
            {
                float u = b.Top + b.Height * 0.45f;
                float r = MathF.Min(hw * 2.4f,
                                    MathF.Min(rect.Right - cx, MathF.Min(rect.Bottom - u, u - rect.Top) / 1.3f));
                Glow(canvas, cx, u, r, Colors.White, _anchor * (IsDark ? 0.10f : 0.08f), stretch: 1.3f);
            }

            // Navigation: red and green sidelights at u = 0.30 on either side,
            // stern white at the transom.
            if (_navigation > 0.01f)
            {
                float u = b.Top + b.Height * 0.30f;
                float x = hw * Hull(0.30f);
                Glow(canvas, cx - x, u, hw * 0.70f, Color.FromArgb("#FF3B3B"), _navigation * 0.50f);
                Glow(canvas, cx + x, u, hw * 0.70f, Color.FromArgb("#22E36B"), _navigation * 0.50f);
                Glow(canvas, cx, b.Bottom, hw * 0.60f, Colors.White, _navigation * (IsDark ? 0.40f : 0.30f));
            }
        }

        void Emit(float count, Func<Foam> make)
        {
            for (; count >= 1; count--) _foam.Add(make());
            // fractional remainder: spawn with that probability this frame
            if (count > 0 && R() < count) _foam.Add(make());
        }

        public void Step(float dt)
        {
            _time += dt;

            // Ease the motion blend toward the target state.
            var k = Math.Min(1, dt * 2);
            _still += ((Target == Motion.Still ? 1 : 0) - _still) * k;
            _idle += ((Target == Motion.Idle ? 1 : 0) - _idle) * k;
            _way += ((Target == Motion.Underway ? 1 : 0) - _way) * k;

            // Lighting eases toward the requested levels, a little faster.
            var kk = Math.Min(1, dt * 4);
            _underwater += (Underwater - _underwater) * kk;
            _navigation += (Navigation - _navigation) * kk;
            _anchor += (Anchor - _anchor) * kk;

            var b = Boat;
            if (b.Width <= 0 || b.Height <= 0) return;

            float hw = b.Width / 2, cx = b.Center.X;

            // Gentle foam shed along both sides of the hull.
            Emit((_still * 14f + _idle * 26f) * dt, () =>
            {
                int side = _rnd.Next(2) == 0 ? -1 : 1;
                float p = 0.04f + R() * 0.94f;
                float localHw = hw * Hull(p);
                float spd = 5f + R() * 7f + _idle * 5f;
                return new Foam
                {
                    X = cx + side * (localHw + 1.5f), Y = b.Top + b.Height * p,
                    Vx = side * spd, Vy = (R() - 0.5f) * 3f,
                    Life = 2.2f + R() * 1.6f, Size = 0.7f + R() * 1.1f,
                    Alpha = 0.45f,
                };
            });

            // Idle: light wash trailing off the transom.
            Emit(_idle * 12f * dt, () => new Foam
            {
                X = cx + (R() - 0.5f) * hw * 0.5f, Y = b.Bottom + b.Height * 0.01f,
                Vx = (R() - 0.5f) * 10f, Vy = 8f + R() * 10f,
                Life = 1.4f + R() * 1.0f, Size = 0.5f + R() * 0.6f, Alpha = 0.5f,
            });

            if (_way > 0.01f)
            {
                // Downstream flow: 50 px/s base, +6 px/s per knot up to 25 kt.
                float flow = 50f + MathF.Min(Knots, 25) * 6f;

                // Kelvin wake arms: foam shed from the forward hull, spreading
                // outward at the Kelvin angle.
                Emit(_way * 130f * dt, () =>
                {
                    int side = _rnd.Next(2) == 0 ? -1 : 1;
                    float v = 0.03f + R() * 0.3f;
                    float fy = flow * (0.9f + R() * 0.2f);
                    return new Foam
                    {
                        X = cx + side * (hw * (Hull(v) + 0.04f) + 3), Y = b.Top + b.Height * (0.05f + v),
                        Vx = side * fy * KelvinTan * (0.85f + R() * 0.3f), Vy = fy,
                        Life = 2.2f + R() * 1.2f, Size = 0.9f + R() * 1.4f, Alpha = 0.95f,
                    };
                });

                // Spray peeling off the hull sides.
                Emit(_way * 40f * dt, () =>
                {
                    int side = _rnd.Next(2) == 0 ? -1 : 1;
                    float v = 0.2f + R() * 0.75f;
                    return new Foam
                    {
                        X = cx + side * (hw * Hull(v) + 2), Y = b.Top + b.Height * v,
                        Vx = side * (4f + R() * 8f), Vy = flow,
                        Life = 0.8f + R() * 0.6f, Size = 0.8f + R() * 1.2f, Alpha = 0.6f,
                    };
                });

                // Stern wash: broad cloud trailing the transom.
                Emit(_way * 45f * dt, () =>
                {
                    float u = R() - 0.5f;
                    return new Foam
                    {
                        X = cx + u * hw * 0.9f, Y = b.Bottom,
                        Vx = u * 24f, Vy = flow * (0.7f + R() * 0.3f),
                        Life = 1.6f + R() * 1.2f, Size = 1.0f + R() * 1.6f, Alpha = 0.7f,
                    };
                });
            }

            for (int n = _foam.Count - 1; n >= 0; n--)
            {
                var f = _foam[n];
                f.Age += dt;
                if (f.Age >= f.Life) { _foam.RemoveAt(n); continue; }
                f.X += f.Vx * dt;
                f.Y += f.Vy * dt;
                _foam[n] = f;
            }

            if (_foam.Count > 700) _foam.RemoveRange(0, _foam.Count - 700);
        }

        /// <summary>
        /// Draws the water around the hull: shadow, lights, idle glow behind the
        /// stern and the foam particles. The hull itself is clipped out.
        /// </summary>
        public void Draw(ICanvas canvas, RectF rect)
        {
            var b = Boat;
            if (b.Width <= 0 || b.Height <= 0) return;
            var fillC = IsDark ? Color.FromArgb("#D8F3FF") : Color.FromArgb("#4FA9D6");

            // Clip out the hull so the water draws only around it.
            var underwater = new PathF();
            underwater.AppendRectangle(rect);
            AppendHull(underwater, b);
            canvas.ClipPath(underwater, WindingMode.EvenOdd);

            DrawShadow(canvas, b);
            DrawLights(canvas, b, rect);   // over the shadow, under the foam

            // Idle: soft flickering glow behind the stern.
            if (_idle > 0.02f)
            {
                var hw = b.Width / 2;
                var cx = b.Center.X;
                for (int r = 0; r < 2; r++)
                {
                    float tw = 0.75f + 0.25f * MathF.Sin(_time * (1.7f + r * 0.9f) + r * 2.1f);
                    float rr = hw * (0.55f + r * 0.25f);
                    float oy = b.Bottom + hw * (0.15f + r * 0.35f);
                    var spill = _idle * tw * (IsDark ? 0.16f : 0.22f) / (1 + r);
                    canvas.SaveState();
                    canvas.Translate(cx, oy);
                    canvas.Scale(1f, 1.5f);
                    canvas.SetFillPaint(new RadialGradientPaint
                    {
                        StartColor = fillC.WithAlpha(spill),
                        EndColor = fillC.WithAlpha(0f),
                        Center = new Point(0.5, 0.5),
                        Radius = 0.5,
                    }, new RectF(-rr, -rr, rr * 2, rr * 2));
                    canvas.FillCircle(0, 0, rr);
                    canvas.RestoreState();
                }
            }

            // Foam: each spot is a soft glow circle plus a crisp dot, grouped
            // into 12 alpha bands so the whole field paints as a few path fills.
            const int bands = 12;
            var glow = new PathF[bands];
            var dots = new PathF[bands];
            for (int n = 0; n < bands; n++) { glow[n] = new PathF(); dots[n] = new PathF(); }
            foreach (var f in _foam)
            {
                float age = f.Age / f.Life;
                // Quick fade-in, quadratic fade-out over the spot's life.
                float a = Math.Min(1, f.Age * 6f) * (1f - age) * (1f - age)
                        * f.Alpha * (IsDark ? 0.55f : 0.8f);
                if (a <= 0.01f || f.X < rect.Left || f.X > rect.Right || f.Y > rect.Bottom) continue;
                float r = f.Size * (1 + age * 1.5f);
                int band = Math.Clamp((int)(a * bands), 0, bands - 1);
                glow[band].AppendCircle(f.X, f.Y, r * 2.4f);
                dots[band].AppendCircle(f.X, f.Y, r);
            }

            for (int n = 0; n < bands; n++)
            {
                float bright = (n + 0.5f) / bands;
                if (glow[n].Count > 0)
                {
                    canvas.FillColor = fillC.WithAlpha(bright * 0.25f);
                    canvas.FillPath(glow[n]);
                }
                if (dots[n].Count > 0)
                {
                    canvas.FillColor = fillC.WithAlpha(bright);
                    canvas.FillPath(dots[n]);
                }
            }
        }
    }
}
