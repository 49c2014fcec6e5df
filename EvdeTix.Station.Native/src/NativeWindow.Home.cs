/*
 * Builds the window's home page from scratch and swaps it into the body, so each call discards the
 * previous page along with its search text. It reads three kinds of state: the open project in
 * _document, the _busy and _pause run flags, and the automation files listed by _store. From these
 * it stacks a header, a schedules panel, an optional card for continuing the open project,
 * optional run controls, a searchable project list or an empty-state area, run history and a
 * footnote. Each project row gets its own buttons that act on that row's parsed document and file
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private void RenderHome()
    {
        // MaxWidth caps the content column at 1088 pixels on wide windows, and the 32-pixel margin
        // also pads narrow ones.
        var page = new StackPanel { MaxWidth = 1088, Margin = new Thickness(32) };
        var header = new Grid();
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Heading: plain, no plate
        var titleStack = new StackPanel();
        var heading = Label("Assistant", 24); heading.FontWeight = FontWeights.SemiBold;
        titleStack.Children.Add(heading);
        titleStack.Children.Add(Label("Run your automations and review recent executions.", 14, true));
        header.Children.Add(titleStack);

        // Use a WrapPanel so buttons can flow to the next line on a narrow window.
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Action("Scheduler", () => SetMode("scheduler")));
        actions.Children.Add(AsyncAction("Record new task", () => NewProjectAsync(true)));
        actions.Children.Add(AsyncAction("New project", () => NewProjectAsync(false), primary: true));
        Grid.SetColumn(actions, 1);
        // This replaces the Auto width set above with 1*, and the default first column is also 1*,
        // so the title and the buttons each get half of the header.
        header.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        header.Children.Add(actions);
        page.Children.Add(header);

        // Upcoming schedules
        _homeSchedules = new StackPanel();
        page.Children.Add(_homeSchedules);
        // The schedules panel is stored in _homeSchedules and placed on the page before
        // RefreshHomeSchedules runs, keeping it just under the header.
        RefreshHomeSchedules();

        // Continue editing — visible only when the open project has activities
        if ((_document["activities"] as System.Text.Json.Nodes.JsonArray)?.Count > 0)
        {
            var editPanel = new StackPanel();
            editPanel.Children.Add(Label("Continue editing", 12, true));
            editPanel.Children.Add(Label(_document["name"]?.GetValue<string>() ?? "My Recording", 18));
            editPanel.Children.Add(Row(
                AsyncAction("Run", RunAsync, primary: true),
                Action("Record in existing project", () => SetMode("lite")),
                AsyncAction("Duplicate", () => DuplicateProjectAsync(_document)),
                Action("Continue editing", () => SetMode(EditingView))
            ));
            page.Children.Add(Card(editPanel,
                new Thickness(0, 25, 0, 12)));
        }

        // Active run controls
        if (_busy || _pause is not null)
        {
            var run = new StackPanel();
            run.Children.Add(PanelHeading("Play", "Running automation", "This is an attended run. Pause stops at an activity boundary; Stop cancels the run."));
            run.Children.Add(Row(
                AsyncAction("Pause", () => _runtime.SendAsync("run.control.pause", new { }), false, false),
                AsyncAction("Stop", () => _runtime.SendAsync("run.control.stop", new { }), false, false)
            ));
            if (_pause is not null)
            {
                run.Children.Add(BuildExecutionPanel());
            }
            page.Children.Add(Card(run));
        }

        // Project list
        var projectsSection = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };
        // Two-part header: title and count on the left, search and import on the right
        var projectsHeader = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        projectsHeader.ColumnDefinitions.Add(new());
        projectsHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // ToArray takes the file list once, so the loop and the count both work from the same
        // snapshot.
        var automationFiles = _store.AutomationFiles().ToArray();
        var projectCount = new System.Windows.Controls.TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 0, 0), Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center };
        var projectsTitle = Row(
            new System.Windows.Controls.TextBlock { Text = "Projects", FontSize = 16, FontWeight = FontWeights.Medium },
            projectCount
        );
        projectsHeader.Children.Add(projectsTitle);

        var search = new TextBox
        {
            Width = 248,
            Height = 36,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Search automations",
            Tag = "Search automations"
        };
        var searchEntries = new List<(string Name, FrameworkElement Card)>();
        // The handler reads searchEntries only when the text changes, after the loop below has
        // filled it, so it sees every listed card. An empty search matches every name because
        // Contains("") is true; typing "inv" shows "Invoice run" and hides "Payroll".
        search.TextChanged += (_, _) =>
        {
            foreach (var entry in searchEntries)
            {
                entry.Card.Visibility = entry.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
            }
        };
        var rightActions = Row(
            search,
            IconAction("Import", "Import", () => Guard(ImportAsync))
        );
        Grid.SetColumn(rightActions, 1);
        projectsHeader.Children.Add(rightActions);

        projectsSection.Children.Add(projectsHeader);
        var added = false;
        foreach (var file in automationFiles)
        {
            System.Text.Json.Nodes.JsonObject? doc;
            // Files that cannot be read or parsed are skipped, and the count shown above is set
            // to the projects listed once the loop ends.
            try { doc = WorkspaceStore.Parse(File.ReadAllText(file)); }
            catch { continue; }
            added = true;
            // A missing name falls back to the file name, so "orders.json" is shown when the
            // document has no "name" property.
            var displayName = doc["name"]?.ToString() ?? Path.GetFileName(file);

            // Each project is a list item, shown only while its name matches the search.
            var rowGrid = new Grid { MinHeight = 50 };
            // A 2:3 star split gives the name 40% of the row and the buttons 60%; on a 1000-pixel
            // row that is 400 and 600.
            rowGrid.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new() { Width = new GridLength(3, GridUnitType.Star) });

            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Long names are cut with an ellipsis, and the tooltip still shows the full name.
            namePanel.Children.Add(new TextBlock { Text = displayName, ToolTip = displayName, FontSize = 15, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            // The date is the file's local last-write time in the current culture's short format.
            var saved = Label("Saved " + File.GetLastWriteTime(file).ToShortDateString(), 11, true);
            saved.Margin = new Thickness(0, 2, 0, 0);
            namePanel.Children.Add(saved);
            rowGrid.Children.Add(namePanel);

            var actionPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // doc and file are declared fresh in each loop pass, so every lambda here is bound to
            // its own row's project, not the last one.
            foreach (var button in new[]
            {
                AsyncAction("▶  Run",     () => RunAsync(false, doc)),
                AsyncAction("Edit",       () => OpenProjectAsync(doc, file, false)),
                AsyncAction("Record here",() => OpenProjectAsync(doc, file, true)),
                AsyncAction("Duplicate",  () => DuplicateProjectAsync(doc)),
                AsyncAction("Export",     () => ExportAsync(doc)),
                AsyncAction("Delete",     () => ChooseProjectRemovalAsync(doc, file))
            })
            {
                button.Height = 28; button.FontSize = 12; button.Padding = new Thickness(8, 3, 8, 3); button.Margin = new Thickness(1);
                actionPanel.Children.Add(button);
            }

            Grid.SetColumn(actionPanel, 1);
            rowGrid.Children.Add(actionPanel);

            var rowCard = Card(rowGrid, new Thickness(0, 0, 0, 8));
            rowCard.Padding = new Thickness(12, 5, 12, 5);
            // Only rows that parsed are registered, so the filter and the count cover exactly the
            // listed cards.
            searchEntries.Add((displayName, rowCard));
            projectsSection.Children.Add(rowCard);
        }

        // The count is the number of parsed files, not of files on disk: 5 files with 2 unreadable
        // shows 3.
        projectCount.Text = searchEntries.Count.ToString();
        // Set only when at least one file parsed, so the empty state shows with a count of zero.
        if (!added)
        {
            // With no parsed files the list area holds only the header and this placeholder.
            var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var icon = NativeDesign.Icon("FolderOpen", 40, (Brush)FindResource("Muted"));
            icon.Margin = new Thickness(0, 0, 0, 12);
            empty.Children.Add(icon);
            empty.Children.Add(Label("Create a project or import a workflow to get started.", 14));
            empty.Children.Add(Label("Local to this computer. Export files to keep a backup.", 12, true));
            var area = new Grid { MinHeight = 216 };
            // The dashed rectangle and the message share the grid's single cell, so the rectangle
            // draws a rounded border behind the centred text.
            area.Children.Add(new System.Windows.Shapes.Rectangle { Stroke = (Brush)FindResource("Border"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 }, RadiusX = 16, RadiusY = 16 });
            area.Children.Add(empty);
            projectsSection.Children.Add(area);
        }

        page.Children.Add(projectsSection);

        // Recent runs — because an attended robot needs visible history.
        page.Children.Add(BuildRunHistory());
        var footnote = Label("Attended automation · Start runs here and keep Windows unlocked while a robot is working.", 12, true);
        footnote.Margin = new Thickness(0, 32, 0, 0);
        page.Children.Add(footnote);
        // Wrapping the page in a ScrollViewer with an automatic scroll bar lets a long project
        // list scroll instead of being clipped.
        _body.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
