/*
 * Shows the first windlass on the bus as a chain drawing plus status rows, with the rode-out
 * length as the headline. Build writes the sample into the drawable before producing any text, so
 * the picture and the numbers come from the same reading. When there is no windlass, Build returns
 * null and the drawable keeps its previous values.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Windlass status, rode-out metres and motor current.
/// </summary>
public sealed class WindlassInstrumentCard : BusDataInstrumentCard
{
    private readonly WindlassVisual _chain = new();

    public WindlassInstrumentCard() : base("InstrumentCard_Windlass") { }

    protected override IDrawable Visual => _chain;
    protected override double VisualAspect => 0.80;

    protected override BusCardContent? Build(LiveDataStore store)
    {
        if (store.BusData?.Windlasses.FirstOrDefault() is not { } w) return null;

        // The anchor run itself, drawn from the same sample as the numbers below.
        _chain.RodeOutMetres = w.RodeOutMetres;
        _chain.Motion        = w.Motion;
        _chain.Docked        = w.Docked == true;

        // Docked takes precedence over the motion code for the status text, which is also reused
        // as the hero's sub-line.
        var motion = w.Docked == true
            ? Strings.Get("Bus_AnchorHome")
            : BusDataText.Code("WindlassMotion", w.Motion);

        var rows = new List<BusCardRow>
        {
            new(Strings.Get("Bus_WindlassStatus"), motion,
                w.Motion is 1 or 2
                    ? BusCardAccent.Good : BusCardAccent.None),
        };

        if (w.RodeType is not null)
            rows.Add(new(Strings.Get("Bus_Rode"), BusDataText.Code("RodeType", w.RodeType)));

        // Line speed is shown only for motion codes 1 and 2, the same codes that give the status
        // row its good accent, so any other code hides the speed.
        if (w.LineSpeedMetresPerMinute is { } speed
            && w.Motion is 1 or 2)
            rows.Add(new(Strings.Get("Bus_LineSpeed"), $"{speed:0} m/min"));

        // The motor row appears when either reading exists, and Join receives null for the missing
        // one.
        if (w.MotorCurrentA is not null || w.ControllerVoltage is not null)
            rows.Add(new(Strings.Get("Bus_WindlassMotor"),
                BusDataText.Join(w.MotorCurrentA is { } amps ? $"{amps:0} A" : null,
                                 w.ControllerVoltage is { } volts ? $"{volts:0.0} V" : null)));

        if (w.TotalMotorMinutes is { } minutes)
            rows.Add(new(Strings.Get("Bus_MotorTime"), BusDataText.Minutes(minutes)));

        // There is no hero without a rode-out length. Otherwise the length is shown in metres with
        // one decimal, so 7.26 shows as 7.3.
        BusCardHero? hero = w.RodeOutMetres is { } m
            ? new BusCardHero(Strings.Get("Bus_RodeOut"), m.ToString("0.0"), "m", motion) : null;

        return new BusCardContent(hero, rows);
    }
}
