namespace Seltabex.Display.Views;

internal enum StepRole { Trigger, Condition, Action, SceneAction }
