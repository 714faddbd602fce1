// Stand-in: gesture recognizers and their event args — headless replacement for MAUI, not MAUI itself.
// Each recognizer has public Send... methods that raise its events as the platform would (the host's tap/pan/swipe use them).
using System.Windows.Input;

namespace Microsoft.Maui.Controls;

public partial class GestureRecognizer : Element, IGestureRecognizer { }

// Positions handed to the events are relative to the element the recognizer is attached to (sender).
public partial class TappedEventArgs : EventArgs
{
    readonly Element? _sender; readonly Point? _pos;
    public TappedEventArgs(object? parameter) => Parameter = parameter;
    internal TappedEventArgs(object? parameter, Element? sender, Point? position, ButtonsMask buttons) : this(parameter) { _sender = sender; _pos = position; Buttons = buttons; }
    public object? Parameter { get; }
    public ButtonsMask Buttons { get; } = ButtonsMask.Primary;
    /// <summary>
    /// The position is built from X, Y and Translation up the parent chain, so Scale, Rotation and
    /// anchors play no part, whereas MAUI takes it from the platform view.
    /// </summary>
    public virtual Point? GetPosition(Element? relativeTo) => Gesture.Relative(_sender, _pos, relativeTo);
}

internal static class Gesture
{
    public static Point? Relative(Element? sender, Point? pos, Element? relativeTo)
    {
        if (sender == null || pos is not { } p) return null;
        var o = BP.Origin(sender); var abs = new Point(o.X + p.X, o.Y + p.Y);
        if (relativeTo == null) return abs;
        var r = BP.Origin(relativeTo);
        return new Point(abs.X - r.X, abs.Y - r.Y);
    }
    public static bool Enabled(Element sender) => sender is not VisualElement v || v.IsEnabled;
}

public sealed partial class TapGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty CommandProperty = BP.Create<TapGestureRecognizer, ICommand?>(nameof(Command));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<TapGestureRecognizer, object?>(nameof(CommandParameter));
    public static readonly BindableProperty NumberOfTapsRequiredProperty = BP.Create<TapGestureRecognizer, int>(nameof(NumberOfTapsRequired), 1);
    public static readonly BindableProperty ButtonsProperty = BP.Create<TapGestureRecognizer, ButtonsMask>(nameof(Buttons), ButtonsMask.Primary);
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }
    public ButtonsMask Buttons { get => (ButtonsMask)GetValue(ButtonsProperty); set => SetValue(ButtonsProperty, value); }
    public event EventHandler<TappedEventArgs>? Tapped;

    // A tap (of NumberOfTapsRequired taps) on sender at position (relative to sender; default its middle): Command, then Tapped.
    public void SendTapped(Element sender, Point? position = null, ButtonsMask button = ButtonsMask.Primary)
    {
        // One call stands for the whole gesture because NumberOfTapsRequired is never read,
        // whereas MAUI raises Tapped only after that many taps.
        if (!Gesture.Enabled(sender) || (Buttons & button) == 0) return;
        BP.Run(Command, CommandParameter);
        Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter, sender, position ?? BP.Center(sender), button));
    }
}

public partial class PanUpdatedEventArgs : EventArgs
{
    public PanUpdatedEventArgs(GestureStatus type, int gestureId) : this(type, gestureId, 0, 0) { }
    public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly) { StatusType = type; GestureId = gestureId; TotalX = totalx; TotalY = totaly; }
    public GestureStatus StatusType { get; }
    public int GestureId { get; }
    public double TotalX { get; }
    public double TotalY { get; }
}

public sealed partial class PanGestureRecognizer : GestureRecognizer
{
    static int _ids;
    public static readonly BindableProperty TouchPointsProperty = BP.Create<PanGestureRecognizer, int>(nameof(TouchPoints), 1);
    public int TouchPoints { get => (int)GetValue(TouchPointsProperty); set => SetValue(TouchPointsProperty, value); }
    public event EventHandler<PanUpdatedEventArgs>? PanUpdated;

    public void SendPanUpdated(Element sender, GestureStatus status, double totalX, double totalY, int gestureId = 1)
    {
        // TouchPoints is never read, so every call on an enabled sender raises PanUpdated, whereas
        // MAUI pans only with that many fingers down.
        if (Gesture.Enabled(sender)) PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(status, gestureId, totalX, totalY));
    }
    // Not MAUI: a whole drag by (dx, dy) in `steps` moves: Started, Running…, Completed.
    public void SendPan(Element sender, double dx, double dy, int steps = 4)
    {
        int id = Interlocked.Increment(ref _ids);
        SendPanUpdated(sender, GestureStatus.Started, 0, 0, id);
        for (int i = 1; i <= steps; i++) SendPanUpdated(sender, GestureStatus.Running, dx * i / steps, dy * i / steps, id);
        SendPanUpdated(sender, GestureStatus.Completed, 0, 0, id);
    }
}

public partial class SwipedEventArgs : EventArgs
{
    public SwipedEventArgs(object? parameter, SwipeDirection direction) { Parameter = parameter; Direction = direction; }
    public object? Parameter { get; }
    public SwipeDirection Direction { get; }
}

public sealed partial class SwipeGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty CommandProperty = BP.Create<SwipeGestureRecognizer, ICommand?>(nameof(Command));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<SwipeGestureRecognizer, object?>(nameof(CommandParameter));
    public static readonly BindableProperty DirectionProperty = BP.Create<SwipeGestureRecognizer, SwipeDirection>(nameof(Direction));
    public static readonly BindableProperty ThresholdProperty = BP.Create<SwipeGestureRecognizer, uint>(nameof(Threshold), 100u);
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public SwipeDirection Direction { get => (SwipeDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
    public uint Threshold { get => (uint)GetValue(ThresholdProperty); set => SetValue(ThresholdProperty, value); }
    public event EventHandler<SwipedEventArgs>? Swiped;

    // A swipe in direction: raised only if it is one of Direction's flags.
    public bool SendSwiped(Element sender, SwipeDirection direction)
    {
        // Threshold is never read, so a swipe counts however short it is, whereas MAUI raises
        // Swiped only for movement beyond Threshold.
        if (!Gesture.Enabled(sender) || (Direction & direction) == 0) return false;
        BP.Run(Command, CommandParameter);
        Swiped?.Invoke(sender, new SwipedEventArgs(CommandParameter, direction));
        return true;
    }
}

public partial class PointerEventArgs : EventArgs
{
    readonly Element? _sender; readonly Point? _pos;
    public PointerEventArgs() { }
    internal PointerEventArgs(Element? sender, Point? position, ButtonsMask button) { _sender = sender; _pos = position; Button = button; }
    public ButtonsMask Button { get; } = ButtonsMask.Primary;
    public virtual Point? GetPosition(Element? relativeTo) => Gesture.Relative(_sender, _pos, relativeTo);
}

public sealed partial class PointerGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty PointerEnteredCommandProperty = BP.Create<PointerGestureRecognizer, ICommand?>(nameof(PointerEnteredCommand));
    public static readonly BindableProperty PointerExitedCommandProperty = BP.Create<PointerGestureRecognizer, ICommand?>(nameof(PointerExitedCommand));
    public static readonly BindableProperty PointerMovedCommandProperty = BP.Create<PointerGestureRecognizer, ICommand?>(nameof(PointerMovedCommand));
    public static readonly BindableProperty PointerPressedCommandProperty = BP.Create<PointerGestureRecognizer, ICommand?>(nameof(PointerPressedCommand));
    public static readonly BindableProperty PointerReleasedCommandProperty = BP.Create<PointerGestureRecognizer, ICommand?>(nameof(PointerReleasedCommand));
    public static readonly BindableProperty PointerEnteredCommandParameterProperty = BP.Create<PointerGestureRecognizer, object?>(nameof(PointerEnteredCommandParameter));
    public static readonly BindableProperty PointerExitedCommandParameterProperty = BP.Create<PointerGestureRecognizer, object?>(nameof(PointerExitedCommandParameter));
    public static readonly BindableProperty PointerMovedCommandParameterProperty = BP.Create<PointerGestureRecognizer, object?>(nameof(PointerMovedCommandParameter));
    public static readonly BindableProperty PointerPressedCommandParameterProperty = BP.Create<PointerGestureRecognizer, object?>(nameof(PointerPressedCommandParameter));
    public static readonly BindableProperty PointerReleasedCommandParameterProperty = BP.Create<PointerGestureRecognizer, object?>(nameof(PointerReleasedCommandParameter));
    public static readonly BindableProperty ButtonsProperty = BP.Create<PointerGestureRecognizer, ButtonsMask>(nameof(Buttons), ButtonsMask.Primary);

    public ICommand? PointerEnteredCommand { get => (ICommand?)GetValue(PointerEnteredCommandProperty); set => SetValue(PointerEnteredCommandProperty, value); }
    public ICommand? PointerExitedCommand { get => (ICommand?)GetValue(PointerExitedCommandProperty); set => SetValue(PointerExitedCommandProperty, value); }
    public ICommand? PointerMovedCommand { get => (ICommand?)GetValue(PointerMovedCommandProperty); set => SetValue(PointerMovedCommandProperty, value); }
    public ICommand? PointerPressedCommand { get => (ICommand?)GetValue(PointerPressedCommandProperty); set => SetValue(PointerPressedCommandProperty, value); }
    public ICommand? PointerReleasedCommand { get => (ICommand?)GetValue(PointerReleasedCommandProperty); set => SetValue(PointerReleasedCommandProperty, value); }
    public object? PointerEnteredCommandParameter { get => GetValue(PointerEnteredCommandParameterProperty); set => SetValue(PointerEnteredCommandParameterProperty, value); }
    public object? PointerExitedCommandParameter { get => GetValue(PointerExitedCommandParameterProperty); set => SetValue(PointerExitedCommandParameterProperty, value); }
    public object? PointerMovedCommandParameter { get => GetValue(PointerMovedCommandParameterProperty); set => SetValue(PointerMovedCommandParameterProperty, value); }
    public object? PointerPressedCommandParameter { get => GetValue(PointerPressedCommandParameterProperty); set => SetValue(PointerPressedCommandParameterProperty, value); }
    public object? PointerReleasedCommandParameter { get => GetValue(PointerReleasedCommandParameterProperty); set => SetValue(PointerReleasedCommandParameterProperty, value); }
    public ButtonsMask Buttons { get => (ButtonsMask)GetValue(ButtonsProperty); set => SetValue(ButtonsProperty, value); }

    public event EventHandler<PointerEventArgs>? PointerEntered;
    public event EventHandler<PointerEventArgs>? PointerExited;
    public event EventHandler<PointerEventArgs>? PointerMoved;
    public event EventHandler<PointerEventArgs>? PointerPressed;
    public event EventHandler<PointerEventArgs>? PointerReleased;

    void Raise(EventHandler<PointerEventArgs>? ev, ICommand? cmd, object? par, Element sender, Point? pos)
    {
        if (!Gesture.Enabled(sender)) return;
        // Buttons is never read and every event reports Primary, so presses and releases pass for
        // any button, whereas MAUI filters by Buttons and reports the button actually used.
        ev?.Invoke(sender, new PointerEventArgs(sender, pos ?? BP.Center(sender), ButtonsMask.Primary));
        BP.Run(cmd, par);
    }
    public void SendPointerEntered(Element sender, Point? position = null) => Raise(PointerEntered, PointerEnteredCommand, PointerEnteredCommandParameter, sender, position);
    public void SendPointerExited(Element sender, Point? position = null) => Raise(PointerExited, PointerExitedCommand, PointerExitedCommandParameter, sender, position);
    public void SendPointerMoved(Element sender, Point? position = null) => Raise(PointerMoved, PointerMovedCommand, PointerMovedCommandParameter, sender, position);
    public void SendPointerPressed(Element sender, Point? position = null) => Raise(PointerPressed, PointerPressedCommand, PointerPressedCommandParameter, sender, position);
    public void SendPointerReleased(Element sender, Point? position = null) => Raise(PointerReleased, PointerReleasedCommand, PointerReleasedCommandParameter, sender, position);
}

// ---- drag and drop ----
public partial class DataPackagePropertySet : Dictionary<string, object> { }

public partial class DataPackage
{
    public DataPackagePropertySet Properties { get; } = new();
    public string? Text { get; set; }
    public ImageSource? Image { get; set; }
    public DataPackageView View => new(this);
}

public partial class DataPackageView
{
    readonly DataPackage _p;
    internal DataPackageView(DataPackage p) => _p = p;
    public IReadOnlyDictionary<string, object> Properties => _p.Properties;
    public Task<string?> GetTextAsync() => Task.FromResult(_p.Text);
    public Task<ImageSource?> GetImageAsync() => Task.FromResult(_p.Image);
}

public partial class DragStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    public DataPackage Data { get; } = new();
}

public partial class DropCompletedEventArgs : EventArgs { }

public partial class DragEventArgs : EventArgs
{
    public DragEventArgs(DataPackage dataPackage) => Data = dataPackage;
    public DataPackage Data { get; }
    public DataPackageOperation AcceptedOperation { get; set; } = DataPackageOperation.Copy;
}

public partial class DropEventArgs : EventArgs
{
    public DropEventArgs(DataPackageView view) => Data = view;
    public DataPackageView Data { get; }
    public bool Handled { get; set; }
}

public partial class DragGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty CanDragProperty = BP.Create<DragGestureRecognizer, bool>(nameof(CanDrag), true);
    public bool CanDrag { get => (bool)GetValue(CanDragProperty); set => SetValue(CanDragProperty, value); }
    public event EventHandler<DragStartingEventArgs>? DragStarting;
    public event EventHandler<DropCompletedEventArgs>? DropCompleted;

    // Starts a drag from sender: the package the DragStarting handlers filled, or null when cancelled/not draggable.
    public DataPackage? SendDragStarting(Element sender)
    {
        if (!CanDrag || !Gesture.Enabled(sender)) return null;
        var e = new DragStartingEventArgs();
        DragStarting?.Invoke(sender, e);
        return e.Cancel ? null : e.Data;
    }
    public void SendDropCompleted(Element sender) => DropCompleted?.Invoke(sender, new DropCompletedEventArgs());
    // Not MAUI: a whole drag from sender onto target (which has a DropGestureRecognizer).
    public bool DragTo(Element sender, Element target)
    {
        var data = SendDragStarting(sender);
        if (data == null) return false;
        var drop = (target as View)?.GestureRecognizers.OfType<DropGestureRecognizer>().FirstOrDefault();
        var ok = drop?.SendDrop(target, data) == true;
        SendDropCompleted(sender);
        return ok;
    }
}

public partial class DropGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty AllowDropProperty = BP.Create<DropGestureRecognizer, bool>(nameof(AllowDrop), true);
    public bool AllowDrop { get => (bool)GetValue(AllowDropProperty); set => SetValue(AllowDropProperty, value); }
    public event EventHandler<DragEventArgs>? DragOver;
    public event EventHandler<DragEventArgs>? DragLeave;
    public event EventHandler<DropEventArgs>? Drop;

    // The package is dragged over sender and dropped: DragOver, then Drop if accepted.
    public bool SendDrop(Element sender, DataPackage data)
    {
        if (!AllowDrop) return false;
        var over = new DragEventArgs(data);
        DragOver?.Invoke(sender, over);
        // DragLeave is raised only here, when DragOver handlers reject the package, whereas MAUI
        // raises it whenever a drag moves off the element without dropping.
        if (over.AcceptedOperation == DataPackageOperation.None) { DragLeave?.Invoke(sender, new DragEventArgs(data)); return false; }
        Drop?.Invoke(sender, new DropEventArgs(data.View));
        return true;
    }
}
