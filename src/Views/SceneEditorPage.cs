/*
 * Builds the page that edits one AutomationScene in place, using the same layout pattern as the
 * flow editor but with a single action list and no trigger or conditions. The name entry writes
 * into the scene directly, and Render rebuilds the action rows after every add, delete or move.
 * Save and Run send the scene to the owning AutomationsPage through SaveSceneAsync. Run calls
 * RunAsync with isScene true only after a successful save. The page pops itself only when the
 * owner reports success.
 */
using Seltabex.Display.Models;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// The editor for a Scene — a named, manual preset that sets several devices at once.
/// Its actions are edited with the same step editor as a flow's.
/// </summary>
internal sealed class SceneEditorPage : ContentPage
{
    private readonly AutomationsPage _owner;
    private readonly AutomationScene _scene;

    private readonly StepOptions _opts;
    private readonly VerticalStackLayout _actions = new() { Spacing = 8 };

    public SceneEditorPage(AutomationsPage owner, AutomationScene scene, bool isNew)
    {
        _owner = owner;
        _scene = scene;
        // Fetched once and shared by every StepEditor and StepText call on this page.
        _opts = owner.Options();

        BackgroundColor = AutomationsPage.PageBg;

        var nameEntry = new Entry
        {
            Text = scene.Name, Placeholder = Seltabex.Display.Core.Strings.Get("Flows_NamePlaceholder"),
            FontFamily = "Outfit", FontSize = 17, TextColor = AutomationsPage.Text,
            PlaceholderColor = AutomationsPage.Muted,
        };
        // A null text is stored as an empty string. SaveAsync replaces a blank name with a default
        // scene name.
        nameEntry.TextChanged += (_, e) => _scene.Name = e.NewTextValue ?? "";

        var actionsPane = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { _actions,
                FlowUi.AddButton(Seltabex.Display.Core.Strings.Get("Flows_AddAction"), FlowUi.ActionColor,
                    () =>
                    {
                        // New actions use the SceneAction role rather than Action and start from
                        // the "shelly" kind. They are appended to the end of the list.
                        var step = new FlowStep();
                        StepText.Reset(step, "shelly", StepRole.SceneAction, _opts);
                        _scene.Actions.Add(step);
                        Render();
                    }) },
        };

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 8, 16, 24), Spacing = 16,
            Children =
            {
                AutomationsPage.Card(StepEditor.Field("Flows_Name", nameEntry)),
                FlowUi.Stage(Seltabex.Display.Core.Strings.Get("Flows_SceneSets"), Seltabex.Display.Core.Strings.Get("Flows_SceneHelp"),
                    FlowUi.ActionColor, FlowUi.IconFor("scene"), actionsPane, last: true),
            },
        };
        // Only a scene that already exists gets a delete button and the Run button.
        if (!isNew)
            content.Add(FlowUi.DeleteButton(Seltabex.Display.Core.Strings.Get("Flows_Delete"), DeleteAsync));

        View bottomBar = isNew
            ? FlowUi.BottomBar(FlowUi.Button(Seltabex.Display.Core.Strings.Get("Flows_Save"), primary: true, SaveAsync))
            : FlowUi.BottomBar(
                FlowUi.Button(Seltabex.Display.Core.Strings.Get("Flows_Run"), primary: false,
                    async () => { if (await _owner.SaveSceneAsync(_scene)) await _owner.RunAsync(_scene.Id, isScene: true); },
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
        root.Add(PageHeader.Build(isNew ? Seltabex.Display.Core.Strings.Get("Flows_NewSceneTitle") : Seltabex.Display.Core.Strings.Get("Flows_EditSceneTitle"), null,
            async () => await Navigation.PopAsync(false)), 0, 0);
        root.Add(new ScrollView { Content = content }, 0, 1);
        root.Add(bottomBar, 0, 2);
        Content = root;
        Render();
    }

    private void Render()
    {
        // The empty-state hint is added before the loop, so it shows only when there are no
        // actions.
        _actions.Children.Clear();
        if (_scene.Actions.Count == 0)
            _actions.Add(AutomationsPage.Small(Seltabex.Display.Core.Strings.Get("Flows_SceneEmpty")));

        for (var i = 0; i < _scene.Actions.Count; i++)
        {
            var action = _scene.Actions[i];
            // Per-row copy of i so each move-up closure keeps its own index. For example, moving
            // index 1 up in A, B gives B, A. The first row gets a null handler.
            var idx = i;
            _actions.Add(new StepEditor(action, StepRole.SceneAction, _opts,
                onDelete: () =>
                {
                    _scene.Actions.Remove(action);
                    Render();
                },
                onMoveUp: idx == 0 ? null : () =>
                {
                    _scene.Actions.RemoveAt(idx);
                    _scene.Actions.Insert(idx - 1, action);
                    Render();
                }).View);
        }
    }

    private async Task SaveAsync()
    {
        // A blank or whitespace-only name becomes the localized default scene name, not a
        // description of any step.
        if (string.IsNullOrWhiteSpace(_scene.Name))
            _scene.Name = Seltabex.Display.Core.Strings.Get("Flows_DefaultSceneName");

        // If the save fails, the page stays open and the edits remain in the scene object.
        if (await _owner.SaveSceneAsync(_scene))
            await Navigation.PopAsync(false);
    }

    private async Task DeleteAsync()
    {
        // A blank name is shown as the localized "unnamed" text in the confirmation.
        var name = string.IsNullOrWhiteSpace(_scene.Name) ? Seltabex.Display.Core.Strings.Get("Flows_Unnamed") : _scene.Name;
        if (!await DisplayAlertAsync(Seltabex.Display.Core.Strings.Get("Flows_Delete"), Seltabex.Display.Core.Strings.Format("Flows_DeleteConfirm", name), Seltabex.Display.Core.Strings.Get("Flows_Delete"), Seltabex.Display.Core.Strings.Get("Common_Cancel")))
            return;
        // This uses the same owner DeleteAsync as flows, passing only the scene's Id, and pops the
        // page only on success.
        if (await _owner.DeleteAsync(_scene.Id))
            await Navigation.PopAsync(false);
    }
}
