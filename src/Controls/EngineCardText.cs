using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

// Übersetzt die Motor-Quellkennung einer Card in den Motornamen.
internal static class EngineCardText
{
    // Ohne Quellkennung kein Name; sonst der gespeicherte Name, ersatzweise
    // "Motor n" aus der Instanznummer oder generisch "Motor".
    public static string? MissingEngineName(LiveDataStore store, string? sourceKey)
    {
        if (sourceKey == null)
        {
            return null;
        }

        // Instance numbers count from zero, so key "0" becomes "Motor 1"; a non-numeric key gives
        // plain "Motor".
        return store.FindSensorName("engine", sourceKey) ?? (int.TryParse(sourceKey, out int instance) ? $"Motor {instance + 1}" : "Motor");
    }
}
