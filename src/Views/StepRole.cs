/*
 * Internal enum of six roles; Trigger, being zero, is the default.
 */
namespace Seltabex.Display.Views;

internal enum StepRole { Trigger, Condition, Action, SceneAction, InverseAction, Recheck }
