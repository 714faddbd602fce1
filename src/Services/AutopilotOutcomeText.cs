/*
 * Turns an autopilot outcome into a localized text. NotConfirmed and NotSupported each get their
 * own key, and every other outcome falls back to the send-failed text.
 */
using Seltabex.Display.Core;

namespace Seltabex.Display.Services;

/// <summary>Viser bekræftelsesgraden på autopilotens heading-kommando.</summary>
public static class AutopilotOutcomeText
{
    public static string For(AutopilotOutcome outcome) =>
        Strings.Get(outcome switch
        {
            AutopilotOutcome.NotConfirmed => "Autopilot_NotConfirmed",
            AutopilotOutcome.NotSupported => "Autopilot_NotSupported",
            _ => "Autopilot_SendFailed",
        });
}
