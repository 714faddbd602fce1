/*
 * Logging hook whose Info method discards every message it receives.
 */
namespace Seltabex.Display.Core;

public static class PerfLog
{
	public static void Info(string message) { }
}
