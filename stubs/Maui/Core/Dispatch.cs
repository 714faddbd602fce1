// Stand-in: the UI loop, dispatcher, timers, layout pass and animations — headless replacement for MAUI, not MAUI itself.
using System.Collections;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Dispatching
{
    public partial interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
        IDispatcherTimer CreateTimer();
    }

    public partial interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }
        bool IsRepeating { get; set; }
        bool IsRunning { get; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public partial interface IDispatcherProvider { IDispatcher? GetForCurrentThread(); }

    public partial class Dispatcher : IDispatcher
    {
        internal Dispatcher() { }
        public static IDispatcher? GetForCurrentThread() => Headless.UiLoop.IsUiThread ? Headless.UiLoop.Dispatcher : null;
        public bool IsDispatchRequired => !Headless.UiLoop.IsUiThread;
        public bool Dispatch(Action action) { Headless.UiLoop.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Headless.UiLoop.Schedule(delay, action); return true; }
        public IDispatcherTimer CreateTimer() => new DispatcherTimer();
    }

    internal sealed class DispatcherTimer : IDispatcherTimer
    {
        int _generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Arm(++_generation);
        }
        public void Stop() { IsRunning = false; _generation++; }
        void Arm(int gen) => Headless.UiLoop.Schedule(Interval, () =>
        {
            if (!IsRunning || gen != _generation) return;
            if (IsRepeating) Arm(gen); else IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
        });
    }

    public static partial class DispatcherExtensions
    {
        public static void StartTimer(this IDispatcher dispatcher, TimeSpan interval, Func<bool> callback)
        {
            var t = dispatcher.CreateTimer();
            t.Interval = interval;
            t.Tick += (_, _) => { if (!callback()) t.Stop(); };
            t.Start();
        }
        public static Task DispatchAsync(this IDispatcher dispatcher, Action action) => dispatcher.DispatchAsync(() => { action(); return true; });
        public static Task<T> DispatchAsync<T>(this IDispatcher dispatcher, Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            dispatcher.Dispatch(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }
        public static Task DispatchAsync(this IDispatcher dispatcher, Func<Task> func) => dispatcher.DispatchAsync<Task>(func).Unwrap();
        public static Task<T> DispatchAsync<T>(this IDispatcher dispatcher, Func<Task<T>> func) => dispatcher.DispatchAsync<Task<T>>(func).Unwrap();
    }
}

namespace Microsoft.Maui.Headless
{
    // One UI thread with a SynchronizationContext; timers run in real time.
    public static partial class UiLoop
    {
        static readonly object Gate = new();
        static readonly Queue<Action> Queue = new();
        static readonly List<(DateTime Due, long Seq, Action Action)> Timers = new();
        static long _seq;
        static Thread? _thread;
        static bool _busy;
        static DateTime _lastActivity = DateTime.UtcNow;
        [ThreadStatic] static bool _onUi;

        public static IDispatcher Dispatcher { get; } = new Dispatching.Dispatcher();
        public static SynchronizationContext Context { get; } = new UiContext();
        public static bool IsRunning => _thread != null;
        public static bool IsUiThread => _onUi;
        public static DateTime Now => DateTime.Now;
        public static List<Exception> Errors { get; } = new();
        public static event Action<Exception>? UnhandledException;

        public static void Start()
        {
            lock (Gate)
            {
                if (_thread != null) return;
                _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
                _thread.Start();
            }
        }

        public static void Post(Action action)
        {
            lock (Gate) { Queue.Enqueue(action); Monitor.PulseAll(Gate); }
        }

        // Runs now if the loop is not running (plain tests), else posts.
        internal static void Defer(Action action) { if (IsRunning) Post(action); else action(); }

        internal static void Schedule(TimeSpan delay, Action action)
        {
            lock (Gate)
            {
                Timers.Add((DateTime.UtcNow + (delay < TimeSpan.Zero ? TimeSpan.Zero : delay), _seq++, action));
                Monitor.PulseAll(Gate);
            }
        }

        public static void Invoke(Action action)
        {
            if (IsUiThread) { action(); return; }
            Start();
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Invoke<T>(Func<T> func) { T r = default!; Invoke(() => { r = func(); }); return r; }

        public static Task InvokeAsync(Func<Task> func)
        {
            Start();
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () => { try { await func(); tcs.SetResult(); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }

        public static Task<T> InvokeAsync<T>(Func<Task<T>> func)
        {
            Start();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () => { try { tcs.SetResult(await func()); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }

        // Waits until the queue has been empty (and no timer due) for a short quiet time, at most `max`; then runs the layout pass.
        public static void Settle(TimeSpan max)
        {
            Start();
            var end = DateTime.UtcNow + max;
            var quiet = TimeSpan.FromMilliseconds(40);
            while (DateTime.UtcNow < end)
            {
                bool idle;
                lock (Gate) idle = !_busy && Queue.Count == 0 && !Timers.Any(t => t.Due <= DateTime.UtcNow) && DateTime.UtcNow - _lastActivity >= quiet;
                if (idle) break;
                Thread.Sleep(5);
            }
            Invoke(LayoutPass.Run);
        }

        static void Run()
        {
            _onUi = true;
            SynchronizationContext.SetSynchronizationContext(Context);
            while (true)
            {
                Action? next = null;
                lock (Gate)
                {
                    while (next == null)
                    {
                        var now = DateTime.UtcNow;
                        if (Queue.Count > 0) { next = Queue.Dequeue(); break; }
                        int due = -1;
                        for (int i = 0; i < Timers.Count; i++)
                            if (Timers[i].Due <= now && (due < 0 || Timers[i].Due < Timers[due].Due || (Timers[i].Due == Timers[due].Due && Timers[i].Seq < Timers[due].Seq))) due = i;
                        if (due >= 0) { next = Timers[due].Action; Timers.RemoveAt(due); break; }
                        var wait = Timers.Count == 0 ? 1000 : Math.Clamp((int)(Timers.Min(t => t.Due) - now).TotalMilliseconds + 1, 1, 1000);
                        Monitor.Wait(Gate, wait);
                    }
                    _busy = true;
                }
                try { next(); }
                catch (Exception e) { Report(e); }
                finally { lock (Gate) { _busy = false; _lastActivity = DateTime.UtcNow; } }
            }
        }

        internal static void Report(Exception e)
        {
            lock (Errors) Errors.Add(e);
            if (UnhandledException != null) UnhandledException(e);
            else Console.Error.WriteLine("[ui] unhandled exception: " + e);
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => UiLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    // Arranges every open window's pages at the window size.
    public static partial class LayoutPass
    {
        public static double WindowWidth { get; set; } = 1280;
        public static double WindowHeight { get; set; } = 800;

        static int _pass;
        internal static int PassId { get; private set; }

        public static void Run()
        {
            if (!UiLoop.IsUiThread && UiLoop.IsRunning) { UiLoop.Invoke(Run); return; }
            var app = Application.Current;
            if (app == null || PassId != 0) return;
            PassId = ++_pass;
            try
            {
                foreach (var w in app.Windows.ToList())
                {
                    var bounds = new Rect(0, 0, WindowWidth, WindowHeight);
                    w.Page?.ArrangeInternal(bounds);
                    foreach (var m in w.ModalStack.ToList()) m.ArrangeInternal(bounds);
                }
            }
            finally { PassId = 0; }
        }

        // Not MAUI: places a child in a slot of its parent (margin, requests, options) — for containers outside Core.
        public static void Place(VisualElement child, Rect slot) => child.Place(slot);
        public static Size Measure(VisualElement child, double width, double height) => child.Measure(width, height);
    }
}

namespace Microsoft.Maui
{
    public partial class Easing
    {
        readonly Func<double, double> _f;
        public Easing(Func<double, double> easingFunc) => _f = easingFunc;
        public double Ease(double v) => _f(v);
        public static implicit operator Easing(Func<double, double> func) => new(func);
        public static readonly Easing Linear = new(x => x);
        public static readonly Easing Default = new(x => x);
        public static readonly Easing SinOut = new(x => Math.Sin(x * Math.PI * 0.5));
        public static readonly Easing SinIn = new(x => 1 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing SinInOut = new(x => -Math.Cos(Math.PI * x) / 2 + 0.5);
        public static readonly Easing CubicIn = new(x => x * x * x);
        public static readonly Easing CubicOut = new(x => Math.Pow(x - 1, 3) + 1);
        public static readonly Easing CubicInOut = new(x => x < 0.5 ? Math.Pow(x * 2, 3) / 2 : (Math.Pow((x - 1) * 2, 3) + 2) / 2);
        /// <summary>
        /// BounceOut and BounceIn are plain linear curves in this stub (x gives x). In MAUI both
        /// follow a bouncing curve.
        /// </summary>
        public static readonly Easing BounceOut = new(x => x);
        public static readonly Easing BounceIn = new(x => x);
        public static readonly Easing SpringIn = new(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
    }
}

namespace Microsoft.Maui.Animations
{
    public partial interface IAnimationManager { }
}

namespace Microsoft.Maui.Controls
{
    public partial interface IAnimatable
    {
        void BatchBegin();
        void BatchCommit();
    }

    // An animation jumps to its end value and finishes at once; a repeating one runs once.
    public partial class Animation : IEnumerable
    {
        readonly List<Animation> _children = new();
        readonly Action<double>? _step; readonly double _start, _end; readonly Action? _finished;
        public Animation() { }
        public Animation(Action<double> callback, double start = 0, double end = 1, Easing? easing = null, Action? finished = null)
        { _step = callback; _start = start; _end = end; Easing = easing ?? Easing.Linear; _finished = finished; }
        public Easing Easing { get; set; } = Easing.Linear;
        public IEnumerator GetEnumerator() => _children.GetEnumerator();
        /// <summary>
        /// beginAt and finishAt are dropped here, so a child runs to its end together with its
        /// parent. MAUI plays a child only within that fraction of the parent's duration.
        /// </summary>
        public void Add(double beginAt, double finishAt, Animation animation) => _children.Add(animation);
        public Animation Insert(double beginAt, double finishAt, Animation animation) { Add(beginAt, finishAt, animation); return this; }
        public Animation WithConcurrent(Animation animation, double beginAt = 0, double finishAt = 1) { _children.Add(animation); return this; }
        public Animation WithConcurrent(Action<double> callback, double start = 0, double end = 1, Easing? easing = null, double beginAt = 0, double finishAt = 1)
        { _children.Add(new Animation(callback, start, end, easing)); return this; }
        /// <summary>
        /// The returned callback ignores the progress value it is given and runs the whole tree to
        /// its end values. In MAUI the callback applies that progress to this animation's step and
        /// to each child within its time span.
        /// </summary>
        public Action<double> GetCallback() => _ => RunToEnd();

        internal void RunToEnd()
        {
            _step?.Invoke(_end);
            foreach (var c in _children) c.RunToEnd();
            _finished?.Invoke();
        }

        /// <summary>
        /// rate, length, easing and repeat have no effect in this stub, and the animation normally
        /// completes inside this call. MAUI ticks it over length milliseconds and runs it again
        /// while repeat returns true.
        /// </summary>
        public void Commit(IAnimatable owner, string name, uint rate = 16, uint length = 250, Easing? easing = null, Action<double, bool>? finished = null, Func<bool>? repeat = null)
            => owner.Animate(name, this, rate, length, easing, finished, repeat);
    }

    public static partial class AnimationExtensions
    {
        [ThreadStatic] static HashSet<(IAnimatable, string)>? _running;

        static void Run(IAnimatable self, string name, Action body)
        {
            _running ??= new();
            var key = (self, name);
            // A finished callback that restarts its own animation would recurse for ever: run the restart later.
            if (_running.Contains(key)) { Headless.UiLoop.Post(() => Run(self, name, body)); return; }
            _running.Add(key);
            try { body(); } finally { _running.Remove(key); }
        }

        /// <summary>
        /// The animation jumps to its end at once, and finished is told (1.0, false), meaning not
        /// cancelled. MAUI instead drives the step frame by frame with eased progress values.
        /// </summary>
        public static void Animate(this IAnimatable self, string name, Animation animation, uint rate = 16, uint length = 250, Easing? easing = null, Action<double, bool>? finished = null, Func<bool>? repeat = null)
            => Run(self, name, () => { animation.RunToEnd(); finished?.Invoke(1.0, false); });

        public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16, uint length = 250, Easing? easing = null, Action<double, bool>? finished = null, Func<bool>? repeat = null)
            => Run(self, name, () => { callback(end); finished?.Invoke(end, false); });

        public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250, Easing? easing = null, Action<double, bool>? finished = null, Func<bool>? repeat = null)
            => self.Animate(name, callback, 0, 1, rate, length, easing, finished, repeat);

        public static void Animate<T>(this IAnimatable self, string name, Func<double, T> transform, Action<T> callback, uint rate = 16, uint length = 250, Easing? easing = null, Action<T, bool>? finished = null, Func<bool>? repeat = null)
            => Run(self, name, () => { var v = transform(1.0); callback(v); finished?.Invoke(v, false); });

        /// <summary>
        /// Always false here, because no animation is ever left running to abort or report. MAUI
        /// aborts a running animation under that handle and returns true when it found one.
        /// </summary>
        public static bool AbortAnimation(this IAnimatable self, string handle) => false;
        public static bool AnimationIsRunning(this IAnimatable self, string handle) => false;
    }

    public static partial class ViewExtensions
    {
        static Task<bool> Done => Task.FromResult(false);
        /// <summary>
        /// Opacity is set at once and an already completed false result (not cancelled) comes back,
        /// with length and easing ignored. MAUI animates over length milliseconds. The other To
        /// methods below set their properties at once in the same way.
        /// </summary>
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing? easing = null) { view.Opacity = opacity; return Done; }
        public static Task<bool> FadeToAsync(this VisualElement view, double opacity, uint length = 250, Easing? easing = null) => view.FadeTo(opacity, length, easing);
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing? easing = null) { view.TranslationX = x; view.TranslationY = y; return Done; }
        public static Task<bool> TranslateToAsync(this VisualElement view, double x, double y, uint length = 250, Easing? easing = null) => view.TranslateTo(x, y, length, easing);
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing? easing = null) { view.Scale = scale; return Done; }
        public static Task<bool> ScaleToAsync(this VisualElement view, double scale, uint length = 250, Easing? easing = null) => view.ScaleTo(scale, length, easing);
        public static Task<bool> ScaleXTo(this VisualElement view, double scale, uint length = 250, Easing? easing = null) { view.ScaleX = scale; return Done; }
        public static Task<bool> ScaleYTo(this VisualElement view, double scale, uint length = 250, Easing? easing = null) { view.ScaleY = scale; return Done; }
        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing? easing = null) { view.Rotation = rotation; return Done; }
        public static Task<bool> RotateToAsync(this VisualElement view, double rotation, uint length = 250, Easing? easing = null) => view.RotateTo(rotation, length, easing);
        public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing? easing = null) => view.RotateTo(view.Rotation + drotation, length, easing);
        public static Task<bool> RelScaleTo(this VisualElement view, double dscale, uint length = 250, Easing? easing = null) => view.ScaleTo(view.Scale + dscale, length, easing);
        public static Task<bool> LayoutTo(this VisualElement view, Rect bounds, uint length = 250, Easing? easing = null) { view.ArrangeInternal(bounds); return Done; }
        public static Task<bool> LayoutToAsync(this VisualElement view, Rect bounds, uint length = 250, Easing? easing = null) => view.LayoutTo(bounds, length, easing);
        /// <summary>
        /// Empty in this stub, since nothing runs over time that could be cancelled. MAUI aborts
        /// the view's running animations.
        /// </summary>
        public static void CancelAnimations(this VisualElement view) { }
    }
}
