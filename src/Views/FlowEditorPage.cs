/*
 * Builds the page that edits one AutomationFlow in place. The name entry and the enabled switch
 * write straight into the flow object, the trigger gets a single StepEditor, and the condition and
 * action lists are rebuilt by RenderSteps after every add, delete or move. Changes are sent to the
 * owning AutomationsPage only through SaveFlowAsync, from either Save or Run Now. The page pops
 * itself only when that call (or DeleteAsync) reports success. An existing flow also gets a delete
 * button and a Run Now button, while a new flow shows only Save.
 */
using Seltabex.Display.Models;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// The editor for an automation flow: Name + Enabled, then three stages — "When", "If…",
/// "Then…".
/// </summary>
internal sealed class FlowEditorPage : ContentPage
{
    private readonly AutomationsPage _owner;
    private readonly AutomationFlow _flow;
    private readonly bool _isNew;

    /// <summary>
    /// Fetched once from the owner and passed to every StepEditor and StepText call on this page,
    /// so all steps are built from the same options.
    /// </summary>
    private readonly StepOptions _opts;
    /// <summary>
    /// RenderSteps clears and refills this container and _actions. The add buttons sit beside them
    /// in their panes rather than inside, so re-rendering never removes the buttons.
    /// </summary>
    private readonly VerticalStackLayout _conditions = new() { Spacing = 8 };
    private readonly VerticalStackLayout _actions = new() { Spacing = 8 };

    public FlowEditorPage(AutomationsPage owner, AutomationFlow flow, bool isNew)
    {
        _owner = owner;
        _flow = flow;
        _isNew = isNew;
        _opts = owner.Options();

        BackgroundColor = AutomationsPage.PageBg;

        var nameEntry = new Entry
        {
            Text = flow.Name, Placeholder = Seltabex.Display.Core.Strings.Get("Flows_FlowNamePlaceholder"),
            FontFamily = "Outfit", FontSize = 17, TextColor = AutomationsPage.Text,
            PlaceholderColor = AutomationsPage.Muted,
        };
        // A null text is stored as an empty string. SaveAsync later replaces a blank name with a
        // description of the trigger.
        nameEntry.TextChanged += (_, e) => _flow.Name = e.NewTextValue ?? "";

        var enabled = new Switch { IsToggled = flow.Enabled, OnColor = AutomationsPage.Gold };
        enabled.Toggled += (_, e) => _flow.Enabled = e.Value;

        var enabledRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        enabledRow.Add(new Label {
            Text = Seltabex.Display.Core.Strings.Get("Flows_Enabled"), FontFamily = "Outfit", FontSize = 15,
            TextColor = AutomationsPage.Text, VerticalOptions = LayoutOptions.Center,
        }, 0);
        enabledRow.Add(enabled, 1);

        // The condition and action panes: a list of steps plus an add button each.
        var conditionsPane = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { _conditions,
                FlowUi.AddButton(Seltabex.Display.Core.Strings.Get("Flows_AddCondition"), FlowUi.ConditionColor,
                    () =>
                    {
                        // A new condition starts from StepText.Reset with the "sun" kind and is
                        // appended to the end of the list. The lists are then redrawn so the new
                        // row shows up.
                        var step = new FlowStep();
                        StepText.Reset(step, "sun", StepRole.Condition, _opts);
                        _flow.Conditions.Add(step);
                        RenderSteps();
                    }) },
        };
        var actionsPane = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { _actions,
                FlowUi.AddButton(Seltabex.Display.Core.Strings.Get("Flows_AddAction"), FlowUi.ActionColor,
                    () =>
                    {
                        // New actions start from the "shelly" kind and go to the end of the action
                        // list.
                        var step = new FlowStep();
                        StepText.Reset(step, "shelly", StepRole.Action, _opts);
                        _flow.Actions.Add(step);
                        RenderSteps();
                    }) },
        };

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 8, 16, 24), Spacing = 16,
            Children =
            {
                AutomationsPage.Card(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        StepEditor.Field("Flows_Name", nameEntry),
                        enabledRow,
                    },
                }),

                // The three stages, stacked.
                new VerticalStackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        FlowUi.Stage(Seltabex.Display.Core.Strings.Get("Flows_When"), null,
                            FlowUi.TriggerColor, "M8 5v14l11-7z",
                            new StepEditor(_flow.Trigger, StepRole.Trigger, _opts, null, null).View),
                        FlowUi.Stage(Seltabex.Display.Core.Strings.Get("Flows_If"), Seltabex.Display.Core.Strings.Get("Flows_IfHelp"),
                            FlowUi.ConditionColor, FlowUi.IconFor("time"), conditionsPane),
                        FlowUi.Stage(Seltabex.Display.Core.Strings.Get("Flows_Then"), null,
                            FlowUi.ActionColor, FlowUi.IconFor("shelly"), actionsPane, last: true),
                    },
                },
            },
        };
        // Only a flow that already exists gets a delete button.
        if (!isNew)
            content.Add(FlowUi.DeleteButton(Seltabex.Display.Core.Strings.Get("Flows_Delete"), DeleteAsync));

        // Run Now saves first and calls RunAsync with the flow's Id only when SaveFlowAsync
        // returns true. With isScene false, the owner treats the Id as a flow.
        View bottomBar = isNew
            ? FlowUi.BottomBar(FlowUi.Button(Seltabex.Display.Core.Strings.Get("Flows_Save"), primary: true, SaveAsync))
            : FlowUi.BottomBar(
                FlowUi.Button(Seltabex.Display.Core.Strings.Get("Flows_RunNow"), primary: false,
                    async () => { if (await _owner.SaveFlowAsync(_flow)) await _owner.RunAsync(_flow.Id, isScene: false); },
                    icon: "M8 5v14l11-7z"),
                FlowUi.Button(Seltabex.Display.Core.Strings.Get("Flows_Save"), primary: true, SaveAsync));

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        // The back button pops the page without calling SaveFlowAsync.
        root.Add(PageHeader.Build(isNew ? Seltabex.Display.Core.Strings.Get("Flows_NewFlowTitle") : Seltabex.Display.Core.Strings.Get("Flows_EditFlowTitle"), null,
            async () => await Navigation.PopAsync(false)), 0, 0);
        root.Add(new ScrollView { Content = content }, 0, 1);
        root.Add(bottomBar, 0, 2);
        Content = root;
        // The first render fills both lists. Until it runs, the panes show only their add buttons.
        RenderSteps();
    }

    /// <summary>Re-renders the condition and action lists in place.</summary>
    private void RenderSteps()
    {
        // Conditions are rebuilt from scratch each time. An empty list shows a hint line instead
        // of rows.
        _conditions.Children.Clear();
        if (_flow.Conditions.Count == 0)
            _conditions.Add(AutomationsPage.Small(Seltabex.Display.Core.Strings.Get("Flows_IfNone")));
        // Each delete closure captures its own step and removes it by reference before redrawing.
        // Conditions get no move-up handler, so their order cannot be changed here.
        foreach (var step in _flow.Conditions.ToList())
            _conditions.Add(new StepEditor(step, StepRole.Condition, _opts, onDelete: () =>
            {
                _flow.Conditions.Remove(step);
                RenderSteps();
            }).View);

        _actions.Children.Clear();
        for (var i = 0; i < _flow.Actions.Count; i++)
        {
            var step = _flow.Actions[i];
            // The C# for-loop variable is shared by all iterations, so without this copy every
            // closure would see the final count. For example, with actions A, B, C, moving up the
            // row at index 2 does RemoveAt(2) then Insert(1, C), giving A, C, B. The row at index
            // 0 gets a null handler.
            var idx = i; // captured per row, for the move-up closure
            _actions.Add(new StepEditor(step, StepRole.Action, _opts,
                onDelete: () =>
                {
                    _flow.Actions.Remove(step);
                    RenderSteps();
                },
                onMoveUp: idx == 0 ? null : () =>
                {
                    _flow.Actions.RemoveAt(idx);
                    _flow.Actions.Insert(idx - 1, step);
                    RenderSteps();
                }).View);
        }
    }

    private async Task SaveAsync()
    {
        // A blank or whitespace-only name is filled with the trigger's description before saving.
        if (string.IsNullOrWhiteSpace(_flow.Name))
            _flow.Name = StepText.Describe(_flow.Trigger, StepRole.Trigger, _opts);

        // On a failed save the page stays open with the edits still in the flow object.
        if (await _owner.SaveFlowAsync(_flow))
            await Navigation.PopAsync(false);
    }

    private async Task DeleteAsync()
    {
        // A blank name is shown as the localized "unnamed" text in the confirmation.
        var name = string.IsNullOrWhiteSpace(_flow.Name) ? Seltabex.Display.Core.Strings.Get("Flows_Unnamed") : _flow.Name;
        // Choosing Cancel returns without calling the owner.
        if (!await DisplayAlertAsync(Seltabex.Display.Core.Strings.Get("Flows_Delete"), Seltabex.Display.Core.Strings.Format("Flows_DeleteConfirm", name), Seltabex.Display.Core.Strings.Get("Flows_Delete"), Seltabex.Display.Core.Strings.Get("Common_Cancel")))
            return;
        // The page closes only if the owner reports that the delete succeeded.
        if (await _owner.DeleteAsync(_flow.Id))
            await Navigation.PopAsync(false);
    }
}
