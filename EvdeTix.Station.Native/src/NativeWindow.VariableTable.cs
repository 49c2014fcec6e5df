/*
 * Builds the editable variables grid from a JSON array of variable objects, wrapping each object
 * in a VariableCell so that grid edits write into the same nodes. Reordering, copying, deleting
 * and enabling or disabling change the array directly, then call Changed and Render. Secure values
 * are entered through a password popup instead of the cell editor. VariableEditInPlace adds type
 * completion and checking to a type text box and records rejected entries in
 * _invalidVariableEdits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EvdeTix.Station.Native;

#pragma warning disable CS0612
public sealed partial class NativeWindow : Window
{
    DataGrid TypedVariables(JsonArray vars)
    {
        // Index 1 of this width list sizes the Type column.
        var widths = _variableColumnWidths ?? [440, 132, 42, 272, 46];
        // These locals are shared by the mouse handlers below and reset on each left press.
        VariableCell? dragged = null;
        Point start = default;
        var gripSelection = false;
        var table = new DataGrid { AutoGenerateColumns = false, RowHeaderWidth = 0, CanUserAddRows = false, CanUserResizeRows = false, EnableColumnVirtualization = false, EnableRowVirtualization = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionUnit = DataGridSelectionUnit.FullRow, GridLinesVisibility = DataGridGridLinesVisibility.None, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
        var typeCell = new FrameworkElementFactory(typeof(ContentControl));
        // The editor is built once the per-row control loads, because only then is its DataContext
        // the row's VariableCell.
        typeCell.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { var control = (ContentControl)sender; if (control.DataContext is VariableCell cell) control.Content = BuildVariableTypeEditor(cell); }));
        var typeColumn = new DataGridTemplateColumn { Header = "Type", Width = widths[1], CellTemplate = new DataTemplate { VisualTree = typeCell } };
        Variables(table, vars);
        // Variables adds the other columns first, so Type lands second, or first if none were
        // added.
        table.Columns.Insert(Math.Min(1, table.Columns.Count), typeColumn);
        // Array entries that are not JSON objects get no row.
        table.ItemsSource = vars.OfType<JsonObject>().Select(v => new VariableCell { Owner = this, Node = v }).ToList();
        table.BeginningEdit += (_, args) =>
        {
            // Only the display-index-3 cell of a secure row is diverted; the built-in edit is
            // cancelled and the password popup writes "value" instead.
            if (args.Column.DisplayIndex != 3 || args.Row.Item is not VariableCell secure || !secure.Secure) return;
            args.Cancel = true;
            var panel = new StackPanel { Width = 240 };
            var password = new PasswordBox();
            panel.Children.Add(password);
            var popup = CreatePopup(table, panel);
            panel.Children.Add(Action("Apply secure value", () => { secure.Node["value"] = password.Password; Changed(); popup.IsOpen = false; }, false, false));
            popup.IsOpen = true;
        };
        table.SelectionChanged += (_, _) => VariableSelection();
        // A press in column 0 acts as a drag grip and turns on the grip highlight. A press in any
        // other column except Type starts editing after the click is processed.
        table.PreviewMouseLeftButtonDown += (_, args) => { var cell = Ancestor<DataGridCell>(args.OriginalSource as DependencyObject); if (cell == null) return; dragged = cell.Column.DisplayIndex == 0 ? (cell.DataContext as VariableCell) : null; start = args.GetPosition(table); gripSelection = cell.Column.DisplayIndex == 0; VariableSelection(); if (cell.Column.DisplayIndex > 0 && cell.Column != typeColumn) Dispatcher.BeginInvoke(() => table.BeginEdit()); };
        // A drag starts only after the pointer moves more than 6 units while pressed, and dragged
        // is cleared so each press starts at most one drag.
        table.PreviewMouseMove += (_, args) => { if (dragged != null && args.LeftButton == MouseButtonState.Pressed && (args.GetPosition(table) - start).Length > 6) { var item = dragged; dragged = null; DragDrop.DoDragDrop(table, new DataObject("StationVariable", item), DragDropEffects.Move); } };
        // Rows reorder live as the drag passes over them. For example, with [A,B,C] and A dragged
        // over C, index is 2, removing A gives [B,C], and inserting at 2 gives [B,C,A].
        table.DragOver += (_, args) => { if (_busy || _recording || args.Data.GetData("StationVariable") is not VariableCell moved || Ancestor<DataGridRow>(args.OriginalSource as DependencyObject)?.Item is not VariableCell target || moved == target) return; var index = vars.IndexOf(target.Node); vars.Remove(moved.Node); vars.Insert(Math.Min(index, vars.Count), moved.Node); Changed(); Render(); args.Handled = true; };
        table.ContextMenu = new();
        foreach (var (header, operation) in new[] { ("Copy variable", "copy"), ("Enable variable", "enable"), ("Disable variable", "disable"), ("Delete variable", "delete") }) { var item = new MenuItem { Header = header }; item.Click += (_, _) => VariableOperation(table, vars, operation); table.ContextMenu.Items.Add(item); }
        // Keys are ignored while a text box has focus so typing works. 0 enables when every
        // selected row is disabled, otherwise it disables; with nothing selected this chooses
        // enable, which changes nothing.
        table.KeyDown += (_, args) => { if (Ancestor<TextBox>(Keyboard.FocusedElement as DependencyObject) != null) return; var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control); if (control && args.Key == Key.A) { table.SelectAll(); args.Handled = true; } else if (control && args.Key == Key.C) { VariableOperation(table, vars, "copy"); args.Handled = true; } else if (args.Key == Key.Delete) { VariableOperation(table, vars, "delete"); args.Handled = true; } else if (args.Key is Key.D0 or Key.NumPad0) { VariableOperation(table, vars, table.SelectedItems.Cast<VariableCell>().All(item => item.Disabled) ? "enable" : "disable"); args.Handled = true; } };
        return table;

        // Tints selected rows only when the selection began in the grip column; items without a
        // generated row are skipped.
        void VariableSelection()
        {
            foreach (var item in table.Items)
                if (table.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
                    row.Background = gripSelection && table.SelectedItems.Contains(item) ? new SolidColorBrush(Color.FromArgb(28, 140, 140, 140)) : System.Windows.Media.Brushes.Transparent;
        }
    }

        void VariableOperation(DataGrid table, JsonArray vars, string operation)
        {
            // Pending cell and row edits are committed first; if either commit fails, the
            // operation is dropped.
            if (_busy || _recording || !table.CommitEdit(DataGridEditingUnit.Cell,true) || !table.CommitEdit(DataGridEditingUnit.Row,true)) return;
            var variables = table.SelectedItems.Cast<VariableCell>().ToArray();
            // Copy works on deep clones and blanks the value of secure or credential entries
            // before putting the JSON on the clipboard; it does not call Changed.
            if (operation=="copy") { var copied=new JsonArray(variables.Select(variable=>variable.Node.DeepClone()).ToArray()); foreach(var item in copied.OfType<JsonObject>()) if((item["isSecure"]?.GetValue<bool>()??false)||item["type"]?.ToString()=="credential") item["value"]=""; Clipboard.SetText(copied.ToJsonString()); return; }
            // Delete removes the underlying nodes; enable and disable set isDisabled to false or
            // true.
            foreach (var variable in variables) { if (operation=="delete") vars.Remove(variable.Node); else variable.Node["isDisabled"]=operation=="disable"; }
            Changed(); Render();
        }

    void VariableEditInPlace(DataGrid table, VariableCell item, TextBox input)
    {
        // Tab completes to the first type that starts with the trimmed text and commits it, but is
        // not marked handled, so focus can still move on. Empty text matches the first type.
        // Escape puts back the stored type.
        input.PreviewKeyDown += (_, e) => { if (e.Key == Key.Tab) { var match = VariableTypes.FirstOrDefault(type => type.StartsWith(input.Text.Trim(), StringComparison.OrdinalIgnoreCase)); if (match != null) { input.Text = match; input.CaretIndex = match.Length; CommitVariableType(); return; } } if (e.Key == Key.Enter) { CommitVariableType(); e.Handled = true; } else if (e.Key == Key.Escape) { input.Text = item.Type; e.Handled = true; } };
        input.LostKeyboardFocus += (_, _) => CommitVariableType();
        // The tooltip shows the completion only when it differs from the current text.
        input.TextChanged += (_, _) => { var match = VariableTypes.FirstOrDefault(type => type.StartsWith(input.Text.Trim(), StringComparison.OrdinalIgnoreCase)); input.ToolTip = match != null && match != input.Text ? match + " · Tab to complete" : null; };
        var arrow = new Button { BorderThickness = new Thickness(0), ToolTip = "Show types", Padding = new Thickness(0), Content = NativeDesign.Icon(Icons.Expand,13), Focusable = false };
        // The first seven types are listed directly and the rest go under More….
        arrow.Click += (_, _) => { var menu = new ContextMenu(); foreach (var type in VariableTypes.Take(7)) menu.Items.Add(MenuFor(type)); var more = new MenuItem { Header = "More…" }; foreach (var type in VariableTypes.Skip(7)) more.Items.Add(MenuFor(type)); menu.Items.Add(more); menu.PlacementTarget = arrow; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; };
        // The input is moved into a DockPanel with the arrow in front of it. A ScrollViewer's
        // content is cleared first so the input is detached before it is reparented.
        if (input.Parent is Panel panel) { panel.Children.Remove(input); panel.Children.Insert(0, new DockPanel { LastChildFill = true, Children = { arrow, input } }); }
        else if (input.Parent is ScrollViewer scroll) { scroll.Content = null; scroll.Content = new DockPanel { LastChildFill = true, Children = { arrow, input } }; }
        MenuItem MenuFor(string type) { var item = new MenuItem { Header=type}; item.Click+=(_, _) => {input.Text=type; CommitVariableType();}; return item; }
        void CommitVariableType()
        {
            var match = VariableTypes.FirstOrDefault(type => string.Equals(type, input.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            // Invalid edits are tracked per variable by its id, or its name if there is no id,
            // with "type" appended.
            var key = item.Node["id"]?.ToString() ?? item.Name;
            // An unknown type is flagged and the typed text is kept so the user can correct it.
            if (match == null)
            {
                _invalidVariableEdits.Add(key + "type");
                input.BorderThickness = new Thickness(1);
                input.BorderBrush = System.Windows.Media.Brushes.IndianRed;
                input.ToolTip = "Choose a supported type.";
                return;
            }
            _invalidVariableEdits.Remove(key + "type");
            input.BorderThickness = new Thickness(0);
            // The type is assigned only when it changes.
            if (item.Type != match) item.Type = match;
        }
    }

}
