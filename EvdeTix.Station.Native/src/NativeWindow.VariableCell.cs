/*
 * Exposes one variable entry of the window's JSON document as editable properties whose setters
 * validate input, write into the wrapped node and call the owner's Changed; two records carry
 * hover text and a project's id and name.
 */
using EvdeTix.Desktop.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using EvdeTix.Station.Desktop;
using Media = System.Windows.Media;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private sealed partial class VariableCell
    {
        public required NativeWindow Owner;
        public required JsonObject Node;
        /// <summary>
        /// Activity references are renamed from the current name before the node changes, because
        /// the old name is lost afterwards; the uniqueness check skips this node, so recasing total
        /// to Total passes.
        /// </summary>
        public string Name { get => Node["name"]?.ToString() ?? ""; set { value = value.Trim(); if (!Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]*$") || Owner._document["variables"]!.AsArray().OfType<JsonObject>().Any(v => v != Node && string.Equals(v["name"]?.ToString(), value, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Use a unique variable name."); RenameVariableReferences(Owner._document["activities"]!.AsArray(), Name, value); Node["name"] = value; Owner.Changed(); } }
        /// <summary>
        /// Choosing credential also sets isSecure, and a later type change leaves that flag set.
        /// </summary>
        public string Type { get => Node["type"]?.ToString() ?? "string"; set { Node["type"] = value; if (value == "credential") Node["isSecure"] = true; Owner.Changed(); } }
        /// <summary>
        /// Writing back the mask shown for secure values is ignored, so an unedited masked field
        /// never overwrites the stored secret.
        /// </summary>
        public string Value { get => Secure ? RuntimeVariables.Mask : Node["value"]?.ToString() ?? ""; set { if (Secure && value == RuntimeVariables.Mask) return; var message = ValidateVariableValue(Type, value); if (message != null) throw new ArgumentException(message); Node["value"] = value; Owner.Changed(); } }
        public bool Secure => Node["isSecure"]?.GetValue<bool>() == true || Type == "credential";
        public bool Disabled => Node["isDisabled"]?.GetValue<bool>() == true;
    }

    private sealed record HoverDescription(string Title, string Body);
    private sealed record ScheduledProject(Guid Id, string Name) { public override string ToString() => Name; }
}
