/*
 * Nested visual groups of workflow activities are kept in a flat "visualGroups" array on the
 * document, where each definition has an id, name and colour and may have a parentId. An activity
 * joins a group through its "visualGroupId", and membership in outer groups is found by walking
 * parentId links upward. Create nests a new group over selected activities in one activity array.
 * Export writes one group's activities, the group definitions they use and the variables they
 * reference to a standalone object, and Import re-ids such an object and merges it into a
 * document.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace EvdeTix.Station.Native;
/// <summary>Maintains nested visual groups of workflow activities.</summary>
public static class VisualGroups{
 /// <summary>
 /// Palette for group colours; new groups and imported groups with a colour outside this list get
 /// the first entry.
 /// </summary>
 public static readonly string[]Colors=["#A855F7","#8B5CF6","#6366F1","#3B82F6","#0EA5E9","#06B6D4","#14B8A6","#10B981","#22C55E","#84CC16","#A3A34B","#EAB308","#F59E0B","#F97316","#EF4444","#F43F5E","#EC4899","#D946EF","#C084FC","#94A3B8","#64748B","#A8A29E","#D4B483","#CBD5E1"];
 /// <summary>
 /// Creates the array on first use, so callers never see null here.
 /// </summary>
 public static JsonArray Definitions(JsonObject document){if(document["visualGroups"] is not JsonArray)document["visualGroups"]=new JsonArray();return(JsonArray)document["visualGroups"]!;}
 /// <summary>
 /// Walks up from the activity's own group through parent links; e.g. an activity in B whose parent
 /// is A belongs to both B and A. A missing definition ends the walk, and the seen set stops a
 /// cycle.
 /// </summary>
 public static bool BelongsTo(JsonObject document,JsonObject activity,string groupId){var id=activity["visualGroupId"]?.ToString();var seen=new HashSet<string>();while(id is not null&&seen.Add(id)){if(id==groupId)return true;id=Definitions(document).OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==id)?["parentId"]?.ToString();}return false;}
 /// <summary>
 /// Counts the groups from groupId up to the root, so null gives 0 and a top-level group gives 1.
 /// Unlike BelongsTo, a cycle or a missing parent throws here.
 /// </summary>
 public static int Depth(JsonObject document,string? groupId){var depth=0;var seen=new HashSet<string>();while(groupId is not null){if(!seen.Add(groupId))throw new InvalidDataException("Group hierarchy contains a cycle.");var group=Definitions(document).OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==groupId)??throw new InvalidDataException("Group parent is missing.");depth++;groupId=group["parentId"]?.ToString();}return depth;}
 /// <summary>
 /// Only activities directly in scope are selected, not ones inside branch arrays; the new group
 /// sits one level below parentId.
 /// </summary>
 public static JsonObject Create(JsonObject document,JsonArray scope,ISet<string>ids,string? parentId=null,int maximumDepth=3){var members=scope.OfType<JsonObject>().Where(a=>ids.Contains(a["id"]!.ToString())).ToArray();if(members.Length==0)throw new InvalidDataException("Select activities to group first.");if(Depth(document,parentId)+1>maximumDepth)throw new InvalidDataException("Maximum group depth reached. Increase it in Settings.");
  var definitions=Definitions(document);
  // Sibling groups whose scope members are all selected, with at least one member, will be moved
  // under the new group whole instead of having their activities reassigned.
  var movingGroups=definitions.OfType<JsonObject>().Where(g=>g["parentId"]?.ToString()==parentId).Where(g=>{var branch=scope.OfType<JsonObject>().Where(a=>BelongsTo(document,a,g["id"]!.ToString())).ToArray();return branch.Length>0&&branch.All(a=>ids.Contains(a["id"]!.ToString()));}).ToArray();
  // If a sibling becomes nested under the new group, enforce depth before moving anything.
  foreach(var child in movingGroups){var childId=child["id"]!.ToString();foreach(var definition in definitions.OfType<JsonObject>())if(definition["id"]?.ToString()==childId||IsDescendant(document,definition["id"]!.ToString(),childId)){if(Depth(document,definition["id"]!.ToString())+1>maximumDepth)throw new InvalidDataException("Grouping would exceed the maximum depth. Increase it in Settings.");}}
  // Picks the lowest unused default name; with "Group 1" and "Group 3" present this gives "Group
  // 2".
  var number=1;while(definitions.OfType<JsonObject>().Any(g=>g["name"]?.ToString()==$"Group {number}"))number++;
  // parentId is written only for a nested group, so a top-level group has no such key.
  var group=new JsonObject{["id"]=Guid.NewGuid().ToString("N"),["name"]=$"Group {number}",["color"]=Colors[0]};if(parentId is not null)group["parentId"]=parentId;definitions.Add(group);
  // Activities inside a moved group keep their own visualGroupId and reach the new group through
  // their group's new parent.
  foreach(var member in members)if(!movingGroups.Any(moved=>BelongsTo(document,member,moved["id"]!.ToString())))member["visualGroupId"]=group["id"]!.ToString();
  // Re-parenting nests each moved group's whole subtree.
  foreach(var child in movingGroups)child["parentId"]=group["id"]!.ToString();
  return group;}
 /// <summary>
 /// The group directly under visualParent that holds the activity, or null when the activity is
 /// not inside such a group.
 /// </summary>
 public static string? RootId(JsonObject document,JsonObject activity,string? visualParent){var id=activity["visualGroupId"]?.ToString();var seen=new HashSet<string>();while(id is not null&&id!=visualParent&&seen.Add(id)){var parent=Definitions(document).OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==id)?["parentId"]?.ToString();if(parent==visualParent)return id;id=parent;}return null;}
 /// <summary>
 /// Reuses the upward walk through a throwaway activity; a group does not count as its own
 /// descendant.
 /// </summary>
 public static bool IsDescendant(JsonObject document,string candidate,string parent)=>BelongsTo(document,new JsonObject{["visualGroupId"]=candidate},parent)&&candidate!=parent;
 /// <summary>
 /// Depth-first search for the first array that directly holds a member of the group or its
 /// subgroups, checking this level before the branch arrays under WorkspaceStore.BranchKeys; null
 /// when none is found.
 /// </summary>
 public static JsonArray?Scope(JsonObject document,JsonArray items,string groupId){if(items.OfType<JsonObject>().Any(a=>BelongsTo(document,a,groupId)))return items;foreach(var activity in items.OfType<JsonObject>())foreach(var key in WorkspaceStore.BranchKeys)if(activity[key]is JsonArray branch){var found=Scope(document,branch,groupId);if(found is not null)return found;}return null;}
 /// <summary>
 /// The export is named after the group, and its format tag is the one Import requires; activities
 /// are deep copies, so the live document is not changed.
 /// </summary>
 public static JsonObject Export(JsonObject document,string groupId){var scope=Scope(document,(JsonArray)document["activities"]!,groupId)??throw new InvalidDataException("Group is empty.");var output=WorkspaceStore.Empty(Definitions(document).OfType<JsonObject>().First(g=>g["id"]?.ToString()==groupId)["name"]?.ToString()??"Group");output["format"]="evdetix-station-visual-group";output["activities"]=new JsonArray(scope.OfType<JsonObject>().Where(a=>BelongsTo(document,a,groupId)).Select(a=>a.DeepClone()).ToArray());
  // Variable names are compared without regard to case.
  var references=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // From "Hi {{ user.name }}" this collects "user", in strings inside arrays too. A string under a
  // key containing "variable" counts only when it is a whole identifier, and non-string values
  // add nothing.
  void Scan(JsonNode?node){if(node is JsonObject o){foreach(var p in o){if(p.Key.Contains("variable",StringComparison.OrdinalIgnoreCase)&&p.Value is JsonValue v&&v.TryGetValue<string>(out var name)&&Regex.IsMatch(name,@"^[A-Za-z_]\w*$"))references.Add(name);Scan(p.Value);}}else if(node is JsonArray array)foreach(var n in array)Scan(n);else if(node is JsonValue value&&value.TryGetValue<string>(out var text))foreach(Match m in Regex.Matches(text,@"\{\{\s*([A-Za-z_]\w*)"))references.Add(m.Groups[1].Value);}
  // Only each activity's "properties" subtree is searched for references.
  foreach(var a in output["activities"]!.AsArray().OfType<JsonObject>())Scan(a["properties"]);
  // Recurses into branch arrays so that activities nested at any depth are scanned.
  void ScanArray(JsonArray array){foreach(var activity in array.OfType<JsonObject>()){Scan(activity["properties"]);foreach(var key in WorkspaceStore.BranchKeys)if(activity[key]is JsonArray child)ScanArray(child);}}
  ScanArray(output["activities"]!.AsArray());
  // Copies only document variables named by a reference; references with no matching variable add
  // nothing.
  output["variables"]=new JsonArray(((JsonArray)document["variables"]!).OfType<JsonObject>().Where(v=>references.Contains(v["name"]?.ToString()??"")).Select(v=>v.DeepClone()).ToArray());
  // Gathers every group id used by an exported activity, at any branch depth.
  var used=new HashSet<string>();void Used(JsonArray array){foreach(var a in array.OfType<JsonObject>()){var group=a["visualGroupId"];if(group is not null)used.Add(group.ToString());foreach(var key in WorkspaceStore.BranchKeys)if(a[key]is JsonArray branch)Used(branch);}}Used((JsonArray)output["activities"]!);
  // Adds the ancestors of each used group up to the exported group; e.g. an activity in C where
  // C→B→A and A is exported adds B, then A. The walk stops at a group already in the set, and it
  // loops over a snapshot because the set grows.
  foreach(var id in used.ToArray()){if(id==groupId)continue;var parent=Definitions(document).OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==id)?["parentId"]?.ToString();while(parent is not null&&used.Add(parent)){if(parent==groupId)break;parent=Definitions(document).OfType<JsonObject>().FirstOrDefault(g=>g["id"]?.ToString()==parent)?["parentId"]?.ToString();}}
  // Definitions keep their document order.
  output["visualGroups"]=new JsonArray(Definitions(document).OfType<JsonObject>().Where(g=>used.Contains(g["id"]!.ToString())).Select(g=>g.DeepClone()).ToArray());
  // Dropping the root's parentId makes it top-level in the export, so Import does not have to
  // resolve a parent outside the file.
  foreach(var g in output["visualGroups"]!.AsArray().OfType<JsonObject>())if(g["id"]?.ToString()==groupId)g.Remove("parentId");
  return WorkspaceStore.PublicSnapshot(output);}
 public static IReadOnlyList<string>MissingVariables(JsonObject document,JsonObject imported)=>((JsonArray)imported["variables"]!).OfType<JsonObject>().Select(v=>v["name"]?.ToString()).Where(n=>!string.IsNullOrWhiteSpace(n)&&!((JsonArray)document["variables"]!).OfType<JsonObject>().Any(v=>string.Equals(v["name"]?.ToString(),n,StringComparison.OrdinalIgnoreCase))).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 /// <summary>
 /// The serialized file is passed through WorkspaceStore.Parse first, so any exception from it ends
 /// the import before the document is touched.
 /// </summary>
 public static void Import(JsonObject document,JsonArray scope,JsonObject imported,bool createMissing=true,int maximumDepth=3){if(imported["format"]?.ToString()!="evdetix-station-visual-group")throw new InvalidDataException("Choose an exported Station group file.");WorkspaceStore.Parse(imported.ToJsonString());
  // Apply to a clone so a conflict cannot leave the live scope partially changed.
  imported=(JsonObject)imported.DeepClone();var variables=(JsonArray)document["variables"]!;var additions=new List<JsonObject>();
  // A same-named variable (ignoring case) is reused only if its type, value text and isSecure
  // match, with missing values read as "string", "" and false; otherwise the import fails. New
  // variables get a fresh id and are only queued here.
  foreach(var variable in ((JsonArray)imported["variables"]!).OfType<JsonObject>()){var name=variable["name"]?.ToString();if(string.IsNullOrWhiteSpace(name))throw new InvalidDataException("Imported variable has no name.");var existing=variables.OfType<JsonObject>().FirstOrDefault(v=>string.Equals(v["name"]?.ToString(),name,StringComparison.OrdinalIgnoreCase));if(existing is not null){if((existing["type"]?.ToString()??"string")!=(variable["type"]?.ToString()??"string")||(existing["value"]?.ToString()??"")!=(variable["value"]?.ToString()??"")||(existing["isSecure"]?.GetValue<bool>()??false)!=(variable["isSecure"]?.GetValue<bool>()??false))throw new InvalidDataException($"Variable conflict: {name}. Rename it before importing this group.");continue;}variable["id"]=Guid.NewGuid().ToString("N");additions.Add((JsonObject)variable.DeepClone());}
  var groups=imported["visualGroups"]as JsonArray??throw new InvalidDataException("Group definitions are missing.");
  // Maps each group id in the file to its fresh id.
  var groupMap=new Dictionary<string,string>();
  // Gives every activity a new id at every branch depth and rewrites its group through the map, so
  // it must run after the map is filled; an unmapped group throws.
  void Remap(JsonArray items){foreach(var item in items.OfType<JsonObject>()){item["id"]=Guid.NewGuid().ToString("N");var old=item["visualGroupId"];if(old is not null){if(!groupMap.TryGetValue(old.ToString(),out var target))throw new InvalidDataException("Group definition is missing.");item["visualGroupId"]=target;}foreach(var key in WorkspaceStore.BranchKeys)if(item[key]is JsonArray child)Remap(child);}}
  // A missing colour also fails the palette check and is reset.
  foreach(var group in groups.OfType<JsonObject>()){var oldId=group["id"]?.ToString()??throw new InvalidDataException("Invalid group ID.");if(!groupMap.TryAdd(oldId,Guid.NewGuid().ToString("N")))throw new InvalidDataException("Duplicate group ID.");if(!Colors.Contains(group["color"]?.ToString()))group["color"]=Colors[0];group["id"]=groupMap[oldId];}
  // Parents are translated in a second pass because a parent may follow its child in the array.
  foreach(var group in groups.OfType<JsonObject>()){var parent=group["parentId"];if(parent is not null){if(!groupMap.TryGetValue(parent.ToString(),out var target))throw new InvalidDataException("Group parent is missing.");group["parentId"]=target;}}
  // Depth is measured inside the clone because the groups are not yet in the document.
  foreach(var group in groups.OfType<JsonObject>())if(Depth(imported,group["id"]!.ToString())>maximumDepth)throw new InvalidDataException("Imported group exceeds maximum depth. Increase it in Settings.");
  Remap((JsonArray)imported["activities"]!);
  // The document is first changed here, after every check has passed. With createMissing false,
  // new variables are not added, but existing ones were still checked for conflicts.
  if(createMissing)foreach(var variable in additions)variables.Add(variable);
  foreach(var group in groups.OfType<JsonObject>())Definitions(document).Add(group.DeepClone());
  // Imported activities are appended to the end of the given scope.
  foreach(var activity in((JsonArray)imported["activities"]!).OfType<JsonObject>())scope.Add(activity.DeepClone());}
}
