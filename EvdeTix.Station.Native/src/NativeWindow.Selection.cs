/*
 * Handles activity selection, editor keyboard shortcuts, navigation into visual groups, group
 * rendering and import, undo/redo and target backups for the main window. Selection is a set of
 * ids confined to one array (_selectionScope), with _selectionAnchor for Shift ranges and
 * _selected as the primary item shown in properties. Entering a group pushes the previous focus
 * onto _groupNavigation, and going back pops it. History holds whole-document JSON strings; while
 * RestoreHistory runs, _restoring makes any RecordHistory call return early, so re-rendering the
 * restored document does not record it again. Most edits call Changed() and then re-render.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media;
using EvdeTix.Desktop.Contracts;
namespace EvdeTix.Station.Native;
public sealed partial class NativeWindow : Window {

 /// <summary>
 /// Returns silently if the project file, the activity or its owning array cannot be found;
 /// otherwise opens the right project, expands every ancestor, clears group focus, selects and
 /// scrolls to the card.
 /// </summary>
 private async Task RevealLoggedActivityAsync(string id){
  if(_busy||_recording)return;
  // Only when the log belongs to a different project: its file is looked up in the library under
  // the GUID in "N" form, which is 32 hex digits with no hyphens.
  if(_logProjectId is{}projectId&&projectId!=_document["projectId"]?.ToString()){
   if(!Guid.TryParse(projectId,out var guid))return;
   var path=Path.Combine(_store.LibraryDirectory,guid.ToString("N")+".station.json");if(!File.Exists(path))return;
   var text=await File.ReadAllTextAsync(path);await OpenProjectAsync(WorkspaceStore.Parse(text),path,false,true);
  }
  if(_document["activities"] is not JsonArray activities||Find(activities,id)is not JsonObject activity||activity.Parent is not JsonArray owner)return;
  // Walks up the tree: an activity's parent is its array, and that array's parent is the
  // containing activity, hence Parent?.Parent. Marking each ancestor as expanded makes sure the
  // card is actually rendered.
  for(var parent=owner.Parent as JsonObject;parent!=null;parent=parent.Parent?.Parent as JsonObject)if(parent["id"]is{} parentId)_activityExpansion[parentId.ToString()]=true;
  // Group focus is dropped so the activity cannot be hidden by a group view it does not belong to.
  _mode="pro";_focusedGroupId=null;_groupNavigation.Clear();
  // Passing ModifierKeys.None forces a plain single selection whatever keys are held.
  SelectActivity(activity,owner,ModifierKeys.None,false);Render();
  var visual=FindActivityCard(_workflow,id);
  // Loaded priority defers the scroll until layout has run, so the freshly rendered card has a
  // size and position.
  await Dispatcher.InvokeAsync(()=>{Activate();visual?.BringIntoView();},System.Windows.Threading.DispatcherPriority.Loaded);
 }
 /// <summary>
 /// Depth-first search of the visual tree for the first Border whose Tag equals the id; returns
 /// null when there is none.
 /// </summary>
 static Border? FindActivityCard(DependencyObject? parent,string id){
  if(parent==null)return null;
  if(parent is Border border&&border.Tag is string borderId&&borderId==id)return border;
  for(int index=0;index<System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);index++){
   if(FindActivityCard(System.Windows.Media.VisualTreeHelper.GetChild(parent,index),id)is{}found)return found;
  }
  return null;
 }
 void OpenLogWindow(){
  // Each detached window gets its own list, registered in _detachedLogViews and removed again when
  // the window closes.
  var logs=new ListBox();ConfigureLogView(logs);_detachedLogViews.Add(logs);
  var window=new Window{Owner=this,Title="Execution & logs",Width=760,Height=440,MinWidth=320,MinHeight=180,Content=logs,FontFamily=new("Arial"),FontSize=12,Style=(Style)FindResource(typeof(Window))};
  // Resource references keep the window's colours in step with theme resource changes.
  window.SetResourceReference(Control.BackgroundProperty,"Background");window.SetResourceReference(Control.ForegroundProperty,"Text");
  window.Closed+=delegate{_detachedLogViews.Remove(logs);};window.Show();
 }
 /// <summary>
 /// Null for a null id, a missing visualGroups array or no matching id.
 /// </summary>
 JsonObject? Group(string? id)=>id==null?null:(_document["visualGroups"]as JsonArray)?.OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==id);
 /// <summary>
 /// A null modifiers value means the live keyboard state is read; refresh=false lets the caller do
 /// its own rendering.
 /// </summary>
 void SelectActivity(JsonObject activity,JsonArray scope,ModifierKeys? modifiers=null,bool refresh=true){
  var keys=modifiers??Keyboard.Modifiers;
  var id=activity["id"]!.ToString();
  // Selection never spans arrays: picking from a different array (by reference) clears the ids and
  // the anchor.
  if(!ReferenceEquals(scope,_selectionScope)){_selectedIds.Clear();_selectionAnchor=null;_selectionScope=scope;}
  // Shift selects the range from anchor to click, in scope order and limited to the focused group.
  // Example: ids [a,b,c,d], anchor b, click d gives start 1, end 3, so Skip(1).Take(3) selects
  // b,c,d. Ctrl+Shift adds the range, and the anchor is kept. Ctrl alone toggles one id and moves
  // the anchor; a plain click selects only that id.
  if(keys.HasFlag(ModifierKeys.Shift)&&_selectionAnchor is {} anchor){
   var ids=scope.OfType<JsonObject>().Where(a=>_focusedGroupId==null||VisualGroups.BelongsTo(_document,a,_focusedGroupId)).Select(a=>a["id"]!.ToString()).ToArray();
   var start=Array.IndexOf(ids,anchor);var end=Array.IndexOf(ids,id);
   if(!keys.HasFlag(ModifierKeys.Control))_selectedIds.Clear();
   if(start>=0&&end>=0)foreach(var candidate in ids.Skip(Math.Min(start,end)).Take(Math.Abs(end-start)+1))_selectedIds.Add(candidate);else _selectedIds.Add(id);
  }else if(keys.HasFlag(ModifierKeys.Control)){if(!_selectedIds.Add(id))_selectedIds.Remove(id);_selectionAnchor=id;}
  else {_selectedIds.Clear();_selectedIds.Add(id);_selectionAnchor=id;}
  // The primary item is the clicked activity if it is still selected; after a Ctrl-click deselects
  // it, it is the last selected item in scope order, or null.
  _selected=_selectedIds.Contains(id)?activity:scope.OfType<JsonObject>().LastOrDefault(a=>_selectedIds.Contains(a["id"]!.ToString()));
  _selectedParent=scope;
  if(refresh){RenderWorkflow();RenderProperties();}
 }
 /// <summary>
 /// Order matters: Escape closes an open popup first, the variable table and text inputs keep their
 /// own keys, and Alt+Left is allowed even while busy, but the edit shortcuts below are not.
 /// </summary>
 private void EditorKeys(object sender,KeyEventArgs e){
  if(e.Key==Key.Escape&&_activePopup?.IsOpen==true){_activePopup!.IsOpen=false;e.Handled=true;return;}
  if(_variableTable?.IsKeyboardFocusWithin==true)return;
  if(_mode is not("lite"or"pro")||Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox)return;
  if(e.Key==Key.Left&&Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)&&_focusedGroupId!=null){BackFromGroup();e.Handled=true;return;}
  if(_busy||_recording)return;
  // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes.
  if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control)&&(e.Key==Key.Z||e.Key==Key.Y)){RestoreHistory(e.Key==Key.Y||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));e.Handled=true;return;}
  // The 0 key toggles the disabled state, whatever modifiers are held.
  if((e.Key==Key.D0||e.Key==Key.NumPad0)){ToggleSelectedActivities();e.Handled=true;return;}
  if(e.Key==Key.A&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){
   // Inside a focused group, the scope comes from VisualGroups.Scope and is then filtered to that
   // group's members; the primary item becomes the first selected activity.
   var basis=_focusedGroupId is {} scoped?VisualGroups.Scope(_document,(JsonArray)_document["activities"]!,scoped):(JsonArray)_document["activities"]!;
   if(basis!=null){_selectionScope=basis;_selectedIds.Clear();foreach(var activity in basis.OfType<JsonObject>().Where(a=>_focusedGroupId==null||VisualGroups.BelongsTo(_document,a,_focusedGroupId)))_selectedIds.Add(activity["id"]!.ToString());_selected=basis.OfType<JsonObject>().FirstOrDefault(a=>_selectedIds.Contains(a["id"]!.ToString()));_selectedParent=basis;RenderWorkflow();RenderProperties();}
   e.Handled=true;return;
  }
  if(e.Key==Key.G&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){GroupSelection();e.Handled=true;return;}
  if(e.Key==Key.Delete&&_selectedIds.Count>0){DeleteSelection();e.Handled=true;}
 }

 private void GroupSelection(){
  // An InvalidDataException from Create is shown to the user, and no Changed or render follows.
  if(_busy||_recording||_selectionScope==null||_selectedIds.Count==0)return;
  try{VisualGroups.Create(_document,_selectionScope,_selectedIds,_focusedGroupId,_maxGroupDepth);Changed();RenderWorkflow();}
  catch(InvalidDataException error){MessageBox.Show(this,error.Message,"Visual groups");}
 }
 private void DeleteSelection(){
  if(_busy||_recording||_selectionScope==null)return;
  // ToArray takes the matches before any removal, so the array is not modified while it is being
  // enumerated. Only direct items of the scope are removed.
  foreach(var activity in _selectionScope.OfType<JsonObject>().Where(a=>_selectedIds.Contains(a["id"]!.ToString())).ToArray())_selectionScope.Remove(activity);
  _selectedIds.Clear();_selected=null;Changed();RenderWorkflow();RenderProperties();
 }
 /// <summary>
 /// The previous focus (null means the root) is pushed so that BackFromGroup returns one level at a
 /// time; entering the current group does nothing.
 /// </summary>
 private void EnterGroup(string id){if(_focusedGroupId==id)return;_groupNavigation.Push(_focusedGroupId);_focusedGroupId=id;_selectedIds.Clear();_selected=null;Render();}
 /// <summary>
 /// With an empty stack, focus falls back to the root.
 /// </summary>
 private void BackFromGroup(){if(_focusedGroupId==null)return;_focusedGroupId=_groupNavigation.Count>0?_groupNavigation.Pop():null;_selectedIds.Clear();_selected=null;Render();}

 /// <summary>
 /// Splits the ordered activities into consecutive runs sharing the same root group relative to
 /// visualParent. Example: roots [null,G,G,null] for [a,b,c,d] render a plainly, b and c inside a
 /// frame for G, then d plainly. Grouped runs recurse with that group as the new parent, so nested
 /// groups get nested frames.
 /// </summary>
 private void RenderGroupedActivities(JsonArray scope,StackPanel target,int depth,IReadOnlyList<JsonObject> ordered,string? visualParent=null){
  visualParent??=_focusedGroupId;
  int index=0;var rendered=new HashSet<string>();
  while(index<ordered.Count){
   var group=VisualGroups.RootId(_document,ordered[index],visualParent);var definition=Group(group);int end=index+1;
   while(end<ordered.Count&&VisualGroups.RootId(_document,ordered[end],visualParent)==group)end++;
   var children=ordered.Skip(index).Take(end-index).ToArray();
   if(definition==null){RenderActivities(scope,target,depth,children,false);}
   else{
    // A group whose members are split by other activities gets a second frame, marked as continued
    // through the rendered set.
    var frame=GroupFrame(definition,rendered.Contains(group!));
    RenderGroupedActivities(scope,frame.content,depth,children,group);target.Children.Add(frame.shell);rendered.Add(group!);
   }
   index=end;
  }
 }
 private (Border shell,StackPanel content) GroupFrame(JsonObject group,bool continued){
  var id=group["id"]!.ToString();
  // Only palette colours are accepted; anything else falls back to the first palette entry.
  var color=(Color)ColorConverter.ConvertFromString(VisualGroups.Colors.Contains(group["color"]?.ToString())?group["color"]!.ToString():VisualGroups.Colors[0]);
  var fade=Color.FromArgb(80,color.R,color.G,color.B);
  // A horizontal gradient from the full colour to an alpha-80 copy of it; the header is tinted at
  // alpha 25.
  var brush=new LinearGradientBrush(color,fade,0);
  var outer=new StackPanel();
  var shell=new Border{BorderBrush=brush,BorderThickness=new(1),CornerRadius=new(10),Margin=new(0,4,0,8),Child=outer};
  var header=new Grid{Background=new SolidColorBrush(Color.FromArgb(25,color.R,color.G,color.B)),Margin=new(1,1,1,0)};
  header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
  var titleHost=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Left,Margin=new(10,5,8,5),VerticalAlignment=VerticalAlignment.Center};
  var title=new TextBlock{Text=(group["name"]?.ToString()??"Group")+(continued?" · continued":""),FontSize=13,HorizontalAlignment=HorizontalAlignment.Left,FontWeight=FontWeights.Medium,TextTrimming=TextTrimming.CharacterEllipsis,ToolTip="Double click to rename. Double click the group body to open."};
  titleHost.Content=title;
  header.Children.Add(titleHost);
  title.MouseLeftButtonDown+=(_,e)=>{
   // After waiting the system double-click time, it checks again that the editor is not busy and
   // that no text box is already shown, then swaps in an editor. Names that are empty or longer
   // than 120 characters are dropped by re-rendering. Enter commits, Escape re-renders, and Tab
   // commits and then, on a later dispatcher pass, focuses the display-name box of the last
   // workflow card when the selection has a name property.
   if(e.ClickCount==1&&!_busy&&!_recording)_=Dispatcher.BeginInvoke(async()=>{await Task.Delay(System.Windows.Forms.SystemInformation.DoubleClickTime);if(_busy||_recording||titleHost.Content is TextBox)return;SelectActivity(group,group.Parent as JsonArray);var text=new TextBox{Text=title.Text,FontSize=13,Margin=new(10,7,8,7),VerticalAlignment=VerticalAlignment.Top,VerticalContentAlignment=VerticalAlignment.Center};titleHost.Content=text;text.Focus();text.SelectAll();void commit(){if(_busy||_recording){Render();return;}var name=text.Text.Trim();if(name.Length==0||name.Length>120){Render();return;}group["name"]=name;Changed();RenderWorkflow();}text.KeyDown+=(_,key)=>{if(key.Key==Key.Enter)commit();else if(key.Key==Key.Escape)Render();else if(key.Key==Key.Tab){commit();_=Dispatcher.BeginInvoke(()=>{var properties=Find(_document["activities"]as JsonArray??new(),(_selected?["id"])?.ToString()??"")?["properties"]as JsonObject;if(properties?["name"]is JsonValue&&_workflow.Children[^1]is Border{Tag:JsonObject} card){var name=(card.Child as Grid)?.Children.OfType<TextBox>().FirstOrDefault(box=>box.ToolTip?.ToString()?.StartsWith("Activity display name",StringComparison.Ordinal)==true);name?.Focus();name?.SelectAll();}});key.Handled=true;}};
   });
  };
  // A local helper that wraps each action in a LambdaCommand menu item.
  var menu=new ContextMenu();void add(string text,Action run)=>menu.Items.Add(new MenuItem{Header=text,Command=new LambdaCommand(run)});
  // Rename selects the group, then raises a synthetic left-button-down on the title through the
  // dispatcher, so it reuses the title's editing handler.
  add("Open group",()=>EnterGroup(id)); add("Rename",()=>{if(!_busy&&!_recording){SelectActivity(group,group.Parent as JsonArray);_=Dispatcher.BeginInvoke(()=>title.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=UIElement.MouseLeftButtonDownEvent}));}});
  menu.Items.Add(ColorMenu(group,_busy||_recording));add("Export group",()=>_=ExportGroupAsync(group,group.Parent as JsonArray));add("Ungroup",()=>UngroupSelection(id));
  // Declared before assignment so the click lambda can use the button itself as the menu's
  // placement target.
  Control more=null!;
  more=IconAction("MoreVertical",null,()=>{menu.PlacementTarget=more;menu.IsOpen=true;},false,false);
  more.Width=24;more.Height=26;more.Padding=new(3);more.BorderThickness=new(0);Grid.SetColumn(more,1);header.Children.Add(more);
  header.ContextMenu=menu;shell.ContextMenu=menu;
  outer.Children.Add(header); var content=new StackPanel{Margin=new(7,6,7,4)}; outer.Children.Add(content);
  // A plain double-click on the frame body opens the group; Ctrl or Shift double-clicks, text
  // boxes and interactive controls are left alone. The Preview event sees the click before child
  // cards handle it.
  shell.PreviewMouseLeftButtonDown+=(sender,e)=>{if(!_busy&&!_recording&&e.ClickCount==2&&!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)&&!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)&&e.OriginalSource is not TextBox&&!IsInteractive(e.OriginalSource as DependencyObject)){EnterGroup(id);e.Handled=true;}};
  return (shell,content);
 }
 private async Task ImportGroupAsync(){
  if(_busy||_recording)return;var open=new Microsoft.Win32.OpenFileDialog{Filter="Station group|*.stationgroup.json"};
  // The size limit is 5 × 1024 × 1024 = 5,242,880 bytes and is checked before the file is read; a
  // larger file throws.
  if(open.ShowDialog(this)!=true)return;if(new FileInfo(open.FileName).Length>5u*1024*1024)throw new InvalidDataException("Group file exceeds 5 MiB.");var package=WorkspaceStore.Parse(await File.ReadAllTextAsync(open.FileName));
  var missing=VisualGroups.MissingVariables(_document,package);
  // Stays true when nothing is missing.
  bool createMissing=true;
  if(missing.Count>0){
   // Stays null until Ignore or Create all is pressed; Cancel or closing the dialog returns
   // without importing.
   bool? choice=null;
   var body=new StackPanel{Margin=new(20)};body.Children.Add(Label("Missing variables",18));
   body.Children.Add(Label("These variables are required by the imported group:",12,true));
   body.Children.Add(new ScrollViewer{MaxHeight=220,Content=new TextBlock{Text=string.Join("\n",missing),TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)}});
   body.Children.Add(Label("Create all uses definitions from the group file. Ignore keeps references without creating variables.",12,true));
   var dialog=new Window{Owner=this,Title="Import group · Missing variables",Width=460,SizeToContent=SizeToContent.Height,MaxHeight=SystemParameters.WorkArea.Height,Content=body,WindowStartupLocation=WindowStartupLocation.CenterOwner};
   body.Children.Add(Row(Action("Ignore",()=>{choice=false;dialog.DialogResult=true;},false,false),Action("Create all",()=>{choice=true;dialog.DialogResult=true;},true,false),Action("Cancel",()=>dialog.DialogResult=false,false,false)));
   if(dialog.ShowDialog()!=true||choice==null)return;createMissing=choice.Value;
  }
  // The group is always imported into the root activities array, even while a group is focused.
  VisualGroups.Import(_document,(JsonArray)_document["activities"]!,package,createMissing,_maxGroupDepth);Changed();RenderWorkflow();
 }

 /// <summary>
 /// _historyCurrent holds the latest snapshot. A changed snapshot pushes the previous one to undo,
 /// keeping at most 100 by dropping the oldest, and any new change clears redo; an identical
 /// snapshot is ignored.
 /// </summary>
 void RecordHistory()
 {
  if(_restoring)return;
  var snapshot=_document.ToJsonString();
  if(snapshot==_historyCurrent)return;
  if(_historyCurrent!=null){_undo.Add(_historyCurrent);if(_undo.Count>100)_undo.RemoveAt(0);}
  _historyCurrent=snapshot;
  _redo.Clear();
  if(_undoButton!=null)_undoButton.IsEnabled=!_busy&&!_recording&&_undo.Count>0;
  if(_redoButton!=null)_redoButton.IsEnabled=false;
 }
 void RestoreHistory(bool redo)
 {
  if(_busy||_recording)return;
  // Undo moves the current document onto redo and takes the newest undo entry; redo does the
  // reverse.
  var source=redo?_redo:_undo;var target=redo?_undo:_redo;if(source.Count==0)return;
  target.Add(_document.ToJsonString());
  var snapshot=source[^1];source.RemoveAt(source.Count-1);
  _restoring=true;
  try
  {
   // Selection, group focus, navigation and pending variable edits all refer to the old document,
   // so they are reset along with it.
   _document=WorkspaceStore.Parse(snapshot);_historyCurrent=snapshot;_selected=null;_selectedIds.Clear();_selectionScope=null;
     _focusedGroupId=null;_groupNavigation.Clear();_invalidVariableEdits.Clear();
   // Stop followed by Start restarts the _save timer for the restored document.
   _save.Stop();_save.Start();Render();
  }
  finally{_restoring=false;}
 }
 void ToggleSelectedActivities(){
  if(_busy||_recording||_selectionScope==null)return;
  var selected=_selectionScope.OfType<JsonObject>().Where(a=>_selectedIds.Contains(a["id"]!.ToString())).ToArray();
  // If any selected activity is enabled, all are disabled; only when all are already disabled are
  // they enabled. Example: one disabled and one enabled both end up disabled.
  bool disable=selected.Any(a=>a["isDisabled"]?.GetValue<bool>()!=true);
  foreach(var activity in selected)activity["isDisabled"]=disable;
  Changed();RenderWorkflow();
 }

 /// <summary>
 /// Save copies the target fields that are present into selectorBackup as deep clones, so later
 /// edits do not change the backup, and it asks before replacing an existing backup.
 /// </summary>
 void AddSelectorBackup(JsonObject activity,Panel panel)
 {
  var props=(JsonObject)activity["properties"]!;
  var save=Action("Save target backup",()=>{
   if(props["selectorBackup"]!=null&&MessageBox.Show(this,"Replace the saved target backup?","Target backup",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   var backup=new JsonObject();foreach(var name in TargetFields)if(props.ContainsKey(name))backup[name]=props[name]?.DeepClone();props["selectorBackup"]=backup;Changed();RenderProperties();
  },false,true);
  // Restore removes every target field first, so fields that were absent when the backup was taken
  // end up cleared.
  var restore=Action("Restore target",()=>{if(props["selectorBackup"]is not JsonObject backup)return;foreach(var name in TargetFields){props.Remove(name);if(backup.ContainsKey(name))props[name]=backup[name]?.DeepClone();}Changed();RenderWorkflow();RenderProperties();},false,true);
  restore.IsEnabled=props["selectorBackup"]is JsonObject&&!_busy&&!_recording;
  save.FontSize=12;restore.FontSize=12;
  panel.Children.Add(Row(save,restore));
 }

 /// <summary>
 /// Attaches a hover description; inputs with no accessible name also take the title as their
 /// automation name.
 /// </summary>
 static T MarkHelp<T>(T element,string title,string body)where T:FrameworkElement
 {
  element.SetValue(HoverDescriptionProperty,new HoverDescription(title,body));
  if(element is TextBox or PasswordBox or ComboBox && string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetName(element)))
   System.Windows.Automation.AutomationProperties.SetName(element,title);
  return element;
 }
 /// <summary>
 /// A null definition leaves the element untouched; a missing description or help field adds
 /// nothing to the text.
 /// </summary>
 static void MarkActivityHelp(FrameworkElement element,JsonObject? definition)
 {
  if(definition==null)return;
  MarkHelp(element,definition["name"]?.ToString()??"Activity",definition["description"]?.ToString()+
   "\nInput: "+definition["helpInput"]+"\nOutput: "+definition["helpOutput"]);
 }
}
