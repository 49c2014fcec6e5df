/*
 * Builds and runs the variables pane. The pane is a DataGrid over the document's "variables" JSON
 * array, with a grip column, name, type and value columns, grip-based multi-row selection,
 * drag-to-reorder and a copy/delete/disable/enable menu. Each row is a VariableCell that keeps its
 * backing JsonObject in Node, and reordering compares rows by their position in the document
 * array. The file also checks typed values, rewrites {{name}} references after a rename, and holds
 * the window's runtime and lifecycle handlers, which queue their UI work on the dispatcher. The
 * _busy and _recording flags gate editing and menu items.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using EvdeTix.Station.Desktop;
using ZenbeLia.Desktop;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Builds a fresh grid on each call and stores it in _variableTable, so the previous grid's
    /// state is still readable at the start of the call.
    /// </summary>
    private UIElement BuildVariablesPane()
    {
        // The cast throws if the document has no "variables" array.
        var variables=(JsonArray)_document["variables"]!;
        // LostFocus commits an edit only when the cell is left, and ValidatesOnExceptions shows an
        // exception thrown by a VariableCell setter as a validation error.
        static Binding Bind(string field)=>new(field){UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,ValidatesOnExceptions=true};
        // Skipping the grip column leaves the Name, Type and Value widths the user may have
        // resized. This is null on the first build.
        var savedWidths=_variableTable?.Columns.Skip(1).Select(c=>c.Width).ToArray();
        var table=new DataGrid{AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,CanUserReorderColumns=false,SelectionMode=DataGridSelectionMode.Extended,SelectionUnit=DataGridSelectionUnit.FullRow,HeadersVisibility=DataGridHeadersVisibility.Column,RowHeaderWidth=0,RowHeight=24,ColumnHeaderHeight=25,BorderThickness=new Thickness(0),GridLinesVisibility=DataGridGridLinesVisibility.All,Background=Brushes.Transparent,Foreground=(Brush)FindResource("Text"),HorizontalGridLinesBrush=new SolidColorBrush(Color.FromArgb(32,128,128,128)),VerticalGridLinesBrush=new SolidColorBrush(Color.FromArgb(24,128,128,128)),IsReadOnly=_busy||_recording};
        _variableTable=table;
        // Rows whose item has Disabled set to true are drawn at 40% opacity, and a selected row
        // gets a faint grey background.
        var rowStyle=new Style(typeof(DataGridRow));rowStyle.Setters.Add(new Setter(DataGridRow.BackgroundProperty,Brushes.Transparent));rowStyle.Setters.Add(new Setter(DataGridRow.ForegroundProperty,FindResource("Text")));var disabledTrigger=new DataTrigger{Binding=new Binding("Disabled"),Value=true};disabledTrigger.Setters.Add(new Setter(OpacityProperty,.4));rowStyle.Triggers.Add(disabledTrigger);var selectedRowTrigger=new Trigger{Property=DataGridRow.IsSelectedProperty,Value=true};selectedRowTrigger.Setters.Add(new Setter(DataGridRow.BackgroundProperty,new SolidColorBrush(Color.FromArgb(28,140,140,140))));rowStyle.Triggers.Add(selectedRowTrigger);table.RowStyle=rowStyle;
        // Selected cells stay transparent, so only the row background shows the selection.
        var cellStyle=new Style(typeof(DataGridCell));cellStyle.Setters.Add(new Setter(DataGridCell.BackgroundProperty,Brushes.Transparent));cellStyle.Setters.Add(new Setter(DataGridCell.ForegroundProperty,FindResource("Text")));cellStyle.Setters.Add(new Setter(DataGridCell.BorderThicknessProperty,new Thickness(0)));cellStyle.Setters.Add(new Setter(DataGridCell.PaddingProperty,new Thickness(4,0,4,0)));cellStyle.Setters.Add(new Setter(DataGridCell.VerticalContentAlignmentProperty,VerticalAlignment.Center));var selectedCellTrigger=new Trigger{Property=DataGridCell.IsSelectedProperty,Value=true};selectedCellTrigger.Setters.Add(new Setter(DataGridCell.BackgroundProperty,Brushes.Transparent));selectedCellTrigger.Setters.Add(new Setter(DataGridCell.ForegroundProperty,FindResource("Text")));cellStyle.Triggers.Add(selectedCellTrigger);table.CellStyle=cellStyle;
        var tableTextStyle=new Style(typeof(TextBlock));tableTextStyle.Setters.Add(new Setter(VerticalAlignmentProperty,VerticalAlignment.Center));tableTextStyle.Setters.Add(new Setter(MarginProperty,new Thickness(3,0,3,0)));
        var tableEditStyle=new Style(typeof(TextBox),(Style)FindResource(typeof(TextBox)));tableEditStyle.Setters.Add(new Setter(TextBox.PaddingProperty,new Thickness(3,0,3,0)));tableEditStyle.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty,VerticalAlignment.Center));tableEditStyle.Setters.Add(new Setter(TextBox.BorderThicknessProperty,new Thickness(0)));tableEditStyle.Setters.Add(new Setter(TextBox.BackgroundProperty,Brushes.Transparent));tableEditStyle.Setters.Add(new Setter(TextBox.ForegroundProperty,FindResource("Text")));tableEditStyle.Setters.Add(new Setter(TextBox.FocusVisualStyleProperty,(object?)null));tableEditStyle.Setters.Add(new Setter(TextBoxBase.SelectionBrushProperty,new SolidColorBrush(Color.FromArgb(65,140,140,140))));
        var headerStyle=new Style(typeof(DataGridColumnHeader));headerStyle.Setters.Add(new Setter(DataGridColumnHeader.BackgroundProperty,FindResource("Surface")));headerStyle.Setters.Add(new Setter(DataGridColumnHeader.ForegroundProperty,FindResource("Muted")));headerStyle.Setters.Add(new Setter(DataGridColumnHeader.PaddingProperty,new Thickness(6,2,6,2)));table.ColumnHeaderStyle=headerStyle;
        // The grip column shows a fixed glyph from a constant binding source and cannot be
        // resized.
        table.Columns.Add(new DataGridTextColumn{Header="",Binding=new Binding{Source="⠿"},Width=24,IsReadOnly=true,CanUserResize=false});
        table.Columns.Add(new DataGridTextColumn{Header="Name",Binding=Bind("Name"),ElementStyle=tableTextStyle,EditingElementStyle=tableEditStyle,Width=new(1,DataGridLengthUnitType.Star),MinWidth=70});
        var typeCell=new FrameworkElementFactory(typeof(ContentControl));
        // The editor is built when the cell host loads, because the row's VariableCell is only
        // reachable through the host's DataContext. Each load replaces Content with a new editor.
        typeCell.AddHandler(FrameworkElement.LoadedEvent,new RoutedEventHandler((sender,_)=>
        {
            if(sender is not ContentControl{DataContext:VariableCell item}host)return;
            host.Content=BuildVariableTypeEditor(item);
        }));
        // The column is read-only because the type editor's own TextBox does the editing, not the
        // grid's edit mode.
        table.Columns.Add(new DataGridTemplateColumn{Header="Type",CellTemplate=new DataTemplate{VisualTree=typeCell},Width=new(1,DataGridLengthUnitType.Star),MinWidth=70,IsReadOnly=true});
        table.Columns.Add(new DataGridTextColumn{Header="Value",Binding=Bind("Value"),ElementStyle=tableTextStyle,EditingElementStyle=tableEditStyle,Width=new(1,DataGridLengthUnitType.Star),MinWidth=70});
        // The grip column never enters edit mode.
        table.BeginningEdit+=(_,edit)=>{if(edit.Column.DisplayIndex==0)edit.Cancel=true;};
        // Saved widths are restored only when exactly three were captured, one each for Name, Type
        // and Value.
        if(savedWidths is{Length:3})for(var i=0;i<3;i++)table.Columns[i+1].Width=savedWidths[i];
        // A variable without an id gets a random GUID as its row Id, while the last argument stays
        // null. A missing type defaults to "string".
        table.ItemsSource=variables.OfType<JsonObject>().Select(v=>new VariableCell(v["id"]?.ToString()??Guid.NewGuid().ToString("D"),v["name"]?.ToString()??"",v["type"]?.ToString()??"string",RuntimeVariables.DisplayValue(v,TimeSpan.Zero),v["id"]?.ToString()){Owner=this,Node=v}).ToArray();
        // State shared by the mouse handlers below: the press point in window coordinates, the row
        // a drag would start from, and whether the press was a grip gesture.
        Point start=default;VariableCell? dragged=null;var gripSelection=false;
        // gripSelection is cleared once the button is up. A multi-row selection made outside a
        // grip gesture commits any pending cell edit.
        table.SelectionChanged+=(_,__)=>{if(gripSelection&&Mouse.LeftButton==MouseButtonState.Released)gripSelection=false;if(!gripSelection&&table.SelectedItems.Count>1)table.CommitEdit(DataGridEditingUnit.Cell,true);};
        table.PreviewMouseLeftButtonDown+=(_,e)=>{
            if(e.OriginalSource is not DependencyObject source)return;
            // Presses on column headers go to the grid unchanged.
            if(Ancestor(source,typeof(DataGridColumnHeader))is not null)return;
            // While recording or while the runtime is performing an action, presses are swallowed
            // so the selection cannot change.
            if(_recording||_runtime.IsPerformingAction){e.Handled=true;return;}
            if(Ancestor(source,typeof(DataGridRow))is DataGridRow row&&row.Item is VariableCell item)
            {
                // A press counts as a grip gesture if it lands in column 0 or on a row that is
                // already selected.
                gripSelection=Ancestor(source,typeof(DataGridCell))is DataGridCell{Column.DisplayIndex:0}||table.SelectedItems.Contains(item);
                // A plain press on an unselected row collapses a multi-row selection, unless the
                // grid holds mouse capture.
                if(!gripSelection&&table.SelectedItems.Count>1&&Mouse.Captured!=table)table.UnselectAll();
                table.CurrentCell=new(item,table.Columns[1]);
                // Handled stops the grid from collapsing a multi-row selection before the drag
                // begins.
                // A grip pressed on a row that is not selected selects that row alone first.
                if(gripSelection){if(!table.SelectedItems.Contains(item))table.SelectedItem=item;start=e.GetPosition(null);dragged=table.SelectedItems.OfType<VariableCell>().ToList().OrderBy(v=>variables.IndexOf(v.Node)).FirstOrDefault(v=>v.Id==item.Id);e.Handled=true;}
                return;
            }
            // The code below runs only for presses that were not on a VariableCell row, and it
            // continues only for a grip-column cell.
            if(Ancestor(source,typeof(DataGridCell))is not DataGridCell cell||cell.Column.DisplayIndex!=0)return;
            if(table.ItemsSource is not VariableCell[] rows||rows.Length==0)return;
            var origin=Mouse.GetPosition(table);
            // This blank cell is a sentinel meaning "below the last row".
            var last=new VariableCell(string.Empty,string.Empty,string.Empty,string.Empty,null);
            var cellBottom=cell.TranslatePoint(new Point(0,cell.ActualHeight),table).Y;
            // A press below the cell's bottom edge targets the sentinel. Otherwise the index works
            // out to rows[0], since only column 0 reaches this point.
            var target=origin.Y>cellBottom?last:rows[cell.Column.DisplayIndex==0?0:cell.Column.DisplayIndex-1];
            // Shift with a current row as anchor selects from that anchor through the last row.
            if(target==last&&rows[^1]is VariableCell end&&Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)&&table.CurrentCell.Item is VariableCell anchor)
            {
                table.SelectedCells.Clear();
                // For example, an anchor at index 2 among 5 rows gives Range(2, 4-2+1), which
                // selects rows 2, 3 and 4 in the Name column.
                foreach(var index in Enumerable.Range(Array.IndexOf(rows,anchor),Array.IndexOf(rows,end)-Array.IndexOf(rows,anchor)+1))table.SelectedCells.Add(new(rows[index],table.Columns[1]));
                table.UpdateLayout();
                e.Handled=true;
                return;
            }
            // Shift extends the selection up to the target, and a plain press toggles the target.
            if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))ExtendVariableSelection(table,rows,target);else ToggleVariableSelection(table,rows,target);
            e.Handled=true;
        };
        // A drag starts only after the pointer moves 6 units with the button held. The payload is
        // the selected ids in document order. The phantom window stays open for the whole
        // DoDragDrop call, and dragged is reset so the next move does not start another drag.
        table.MouseMove+=(_,e)=>{if(dragged is null||e.LeftButton!=MouseButtonState.Pressed||(start-e.GetPosition(null)).Length<6)return;var selected=table.SelectedItems.OfType<VariableCell>().OrderBy(v=>variables.IndexOf(v.Node)).ToArray();var phantom=PhantomWindow(selected);phantom.Show();DragDrop.DoDragDrop(table,new DataObject(SelectedVariablesFormat,selected.Select(v=>v.Id).ToArray()),DragDropEffects.Move);phantom.Close();dragged=null;};
        table.AllowDrop=true;table.Drop+=(_,e)=>
        {
            // Dropped ids are matched back to document rows, with a single VariableCell object as
            // a fallback. Within 30 units of the top or bottom edge, the view scrolls in steps of
            // 10, up to 20 times. The moved rows are removed and reinserted at the target index,
            // clamped to the remaining count: moving B and D of A–E to 3 gives A,C,E,B,D. The old
            // array is cleared before the nodes go into a new JsonArray, because a JsonNode cannot
            // have two parents.
            VariableCell[] selected=e.Data.GetDataPresent(SelectedVariablesFormat)&&e.Data.GetData(SelectedVariablesFormat) is string[] ids?variables.OfType<JsonObject>().Where(v=>ids.Contains(v["id"]?.ToString())).Select(v=>new VariableCell(v["id"]!.ToString(),v["name"]?.ToString()??"",v["type"]?.ToString()??"string",RuntimeVariables.DisplayValue(v,TimeSpan.Zero),v["id"]?.ToString())).ToArray():e.Data.GetData(typeof(VariableCell)) is VariableCell one?[one]:[];if(selected.Length==0)return;var scroll=Ancestors(e.OriginalSource as DependencyObject,typeof(ScrollViewer)).OfType<ScrollViewer>().FirstOrDefault();scroll??=table.Ancestors(typeof(ScrollViewer)).OfType<ScrollViewer>().FirstOrDefault()??table.FindDescendants<ScrollViewer>().FirstOrDefault();var edge=30;if(scroll is not null)for(var remaining=20;remaining-->0;){var position=e.GetPosition(table);if(position.Y<edge)scroll.ScrollToVerticalOffset(scroll.VerticalOffset-10);else if(position.Y>table.ActualHeight-edge)scroll.ScrollToVerticalOffset(scroll.VerticalOffset+10);else break;}var to=VariableRowIndex(table, e.OriginalSource as DependencyObject);if(to<0||_focusedGroupId is not null)return;var ordered=variables.OfType<JsonObject>().ToList();var moving=ordered.Where(v=>selected.Any(cell=>cell.Id==v["id"]?.ToString())).ToArray();ordered.RemoveAll(v=>moving.Contains(v));if(to>ordered.Count)to=ordered.Count;ordered.InsertRange(to,moving);ApplyOrder((JsonArray)_document["activities"]!,ordered.ToDictionary(v=>v["id"]?.ToString()??"",v=>v));variables.Clear();_document["variables"]=new JsonArray([.. ordered]);ChangeFocusedVariable(selected[0].Id,false);RecordHistory("Reordered variables");NotifyNameChanged(selected[0].Id);};
        var menu=new ContextMenu();
        // Each item's enabled state is fixed when the menu is built.
        foreach(var(header,operation)in new[]{("Copy","copy"),("Delete","delete"),("Disable","disable"),("Enable","enable")})
        {var item=new MenuItem{Header=header,IsEnabled=!_busy&&!_recording};item.Click+=(_,__)=>VariableOperation(table,variables,operation);menu.Items.Add(item);}
        table.ContextMenu=menu;
        // Delete runs the same delete operation as the menu, only when editing is allowed and
        // focus is inside a ListBoxItem.
        table.PreviewKeyDown+=(_,e)=>{if(_busy||_recording||e.Key!=Key.Delete||Keyboard.FocusedElement is not ListBoxItem{IsKeyboardFocusWithin:true})return;VariableOperation(table,variables,"delete");e.Handled=true;};
        return table;
    }

    /// <summary>
    /// Returns a panel with a free-text TextBox and a dropdown arrow. Both paths commit through
    /// SelectVariableType.
    /// </summary>
    private UIElement BuildVariableTypeEditor(VariableCell item)
    {
        var editor=new DockPanel{LastChildFill=true};
        // The arrow's action does nothing, because its Click handler is attached further down.
        // Docking it right lets the TextBox, added last, fill the remaining width.
        var arrow=Action("⌄",()=>{},false,false);arrow.Width=22;arrow.Height=22;arrow.Padding=new();arrow.Margin=new();arrow.BorderThickness=new();arrow.ToolTip="Choose variable type";arrow.IsEnabled=!_busy&&!_recording;DockPanel.SetDock(arrow,Dock.Right);
        var input=new TextBox{Text=item.Type};
        input.Padding=new(3,0,3,0);input.BorderThickness=new();input.Background=Brushes.Transparent;input.VerticalContentAlignment=VerticalAlignment.Center;input.IsReadOnly=_busy||_recording;
        AutomationProperties.SetName(input,"Variable type: "+item.Name);
        editor.Children.Add(arrow);editor.Children.Add(input);
        // The border flags text that is not a known type once trimmed, so " list " still counts as
        // valid.
        input.TextChanged+=(_,__)=>SetValidationBorder(input,!VariableTypes.Contains(input.Text.Trim()));
        // Enter commits and swallows the key. Escape ends editing without committing here.
        input.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;SelectVariableType(item,input.Text);}else if(e.Key==Key.Escape)FinishVariableTypeEditing(input);};
        // Moving focus to the arrow skips the commit, so half-typed text is not saved before a
        // menu choice.
        input.LostKeyboardFocus+=(_,e)=>{if(!arrow.IsKeyboardFocusWithin)SelectVariableType(item,input.Text);};
        arrow.Click+=(_,__)=>
        {
            EnhancedContextMenu popup=new();
            popup.PlacementTarget=arrow;popup.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;popup.SourceWindow=this;
            foreach(var type in VariableTypes)
            {
                // The current type is marked with a check mark and also flagged to AddItem.
                var header=type + (type==item.Type?"   ✓":"");
                popup.AddItem(header,()=>SelectVariableType(item,type),type==item.Type);
            }
            popup.Show();

        };

        return editor;
    }

    // Validates a variable value against its declared type. Returns a user-facing reason
    // when the value does not fit, or null when it does (or is empty).
    public static string? ValidateVariableValue(string type,string value)
    {
        if(value.Length==0)return null;
        switch(type)
        {
            // Invariant culture with Integer style means "1,000" and "1.5" fail, as do values
            // outside the long range.
            case "integer":return long.TryParse(value,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out _)?null:"Enter a whole number.";
            // double.TryParse accepts "NaN" and "Infinity", so IsFinite is needed to reject them.
            case "float":return double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var floatValue)&&double.IsFinite(floatValue)?null:"Enter a finite number.";
            // bool.TryParse ignores case, so "TRUE" passes, but "1" and "yes" fail.
            case "boolean":return bool.TryParse(value,out _)?null:"Enter true or false.";
            case "datetime":return DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)?null:"Enter a valid date and time.";
            // Lists and datatables must parse to a JSON array and dictionaries to an object. Any
            // parse exception produces the generic JSON message.
            case "list":case "dictionary":case "datatable":try
                {
                    var parsed=JsonNode.Parse(value);
                    return type=="dictionary"?parsed is JsonObject?null:"Enter a JSON object.":parsed is JsonArray?null:"Enter a JSON array.";
                }
                catch{return "Enter valid JSON.";}
            // Other types, such as string, credential and file_path, accept any value.
            default:return null;
        }
    }

    // Rewrites every {{oldName...}} / {{oldName}} reference inside a JSON node tree,
    // leaving unrelated strings untouched.
    private static void RenameVariableReferences(JsonArray activities,string previous,string replacement)
    {
        void Rewrite(JsonNode? node)
        {
            if(node is JsonObject jsonObject)
            {
                // Takes a snapshot because assigning jsonObject[key] while enumerating the object would
                // change the collection mid-loop.
                foreach(var pair in jsonObject.ToArray())
                {
                    if(pair.Value is JsonValue value&&value.TryGetValue<string>(out var text))
                    {
                        // Matches "{{", optional spaces, then the old name, but only when followed
                        // by whitespace, "}", "." or "[". With old name "order", "{{
                        // order.total}}" becomes "{{renamed.total}}", while "{{orders}}" is left
                        // alone. Spaces after the braces are dropped.
                        var updated=System.Text.RegularExpressions.Regex.Replace(text,@"\{\{\s*"+System.Text.RegularExpressions.Regex.Escape(previous)+@"(?=[\s}.\[])","{{"+replacement);
                        // A property whose key contains "variable" and whose whole value equals
                        // the old name is replaced outright, even without braces.
                        if(pair.Key.Contains("variable",StringComparison.OrdinalIgnoreCase)&&text==previous)updated=replacement;
                        if(updated!=text)jsonObject[pair.Key]=updated;
                    }
                    else Rewrite(pair.Value);
                }
            }
            else if(node is JsonArray array)foreach(var item in array)Rewrite(item);
        }
        // Non-string values are skipped, and objects and arrays are searched at every depth.
        Rewrite(activities);
    }

    private static readonly string[] TargetFields=["selector","selectorEngine","selectorParts","anchor","offsetX","offsetY","windowTitle","selectorPolicy","selectorPolicyEnforce","x","y","processName","screenshotPath","startX","startY","endX","endY","startScreenshotPath","endScreenshotPath"];
    private static readonly System.Windows.DependencyProperty HoverDescriptionProperty=System.Windows.DependencyProperty.RegisterAttached("StationHoverDescription",typeof(HoverDescription),typeof(NativeWindow));
    /// <summary>
    /// Twelve type names, offered in the type dropdown and used by the editor's validation border.
    /// </summary>
    private static readonly string[] VariableTypes=["string","integer","float","boolean","list","dictionary","datatable","datetime","credential","file_path","browser_element","window_handle"];

    private void OnDisplaySettingsChanged(object? sender,EventArgs e)=>WindowPlacement.Fit(this);
    /// <summary>
    /// The Fit call is queued on the dispatcher instead of running inside the DPI event.
    /// </summary>
    private void OnWindowDpiChanged(object? sender,DpiChangedEventArgs e)=>Dispatcher.BeginInvoke(()=>WindowPlacement.Fit(this));
    /// <summary>
    /// The timer is stopped before saving, so one tick triggers a single draft save.
    /// </summary>
    private async void OnSaveTimerTick(object? sender,EventArgs e){_save.Stop();await Guard(()=>_store.SaveDraftAsync(_document));}
    /// <summary>
    /// Each message is handled on the window's dispatcher.
    /// </summary>
    private void OnRuntimeMessage(object? sender,DesktopMessageEnvelope message)=>Dispatcher.BeginInvoke(()=>Receive(message));
    /// <summary>
    /// A disconnect clears every busy, recording and indicating flag. The active run id is cleared
    /// before its completion is saved as unsuccessful, so no later code sees that run as active.
    /// </summary>
    private void OnRuntimeDisconnected(object? _,string error)=>Dispatcher.BeginInvoke(()=>{_busy=false;_recording=false;_recordingTransition=false;_indicating=false;CloseRecordingToolbar();_pause=null;if(_activeRunId is {} activeRunId){_activeRunId=null;_=Guard(()=>SaveRunCompletionAsync(activeRunId,false));}FinishScheduledRun("Failed · Automation worker disconnected.");_status.Text=error;_runStatus.Text="Execution: Unavailable · "+error;RestoreRunWindow(false);RestoreRecordingWindow();Render();});
    /// <summary>
    /// Pending selector indication and highlight tasks fail with the fault message instead of
    /// waiting.
    /// </summary>
    private void OnRuntimeFault(object? sender,string error)=>Dispatcher.BeginInvoke(()=>{if(_selectorIndication is {} indication)indication.Result.TrySetException(new InvalidOperationException(error));if(_selectorHighlight is {} highlight)highlight.Result.TrySetException(new InvalidOperationException(error));});

    /// <summary>
    /// Start-up failures are reported only if the window is not closing. A cancellation during
    /// close is swallowed.
    /// </summary>
    private async void OnWindowLoaded(object? sender,RoutedEventArgs e)
    {try{await StartRuntimeAsync();}catch(Exception error) when(!_closing&&!_closed)
        {var report=StartupDiagnostics.Record("Station-Native","Worker connection",error);_status.Text="Automation worker unavailable";_runStatus.Text="Execution: Unavailable · "+error.Message;Log(_runStatus.Text,null);Log(StartupDiagnostics.ReportLocation(report),null);await Guard(()=>_runtime.DisposeAsync().AsTask());}
    catch(OperationCanceledException) when(_closing||_closed){}}

    /// <summary>
    /// The mouse back button leaves the focused group, when one is open.
    /// </summary>
    private void OnNavigationButton(object? sender,MouseButtonEventArgs e){if(e.ChangedButton==MouseButton.XButton1&&_focusedGroupId is not null){BackFromGroup();e.Handled=true;}}

    private sealed partial record LogEntry(string Text,string? ActivityId){public override string ToString()=>Text;}
}
