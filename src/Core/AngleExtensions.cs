/*
 * Extension methods that convert degrees to radians and back; 180.0.ToRad() gives π.
 */
namespace Seltabex.Display.Core;

/// <summary>Grader og radianer (SunMath).</summary>
public static class AngleExtensions
{
    public static double ToRad(this double degrees) => degrees * Math.PI / 180d;

    public static double ToDeg(this double radians) => radians * 180d / Math.PI;
}
