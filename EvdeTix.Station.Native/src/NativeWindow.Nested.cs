using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Station.Native;

// Members the older dialog classes need to compile. Nothing creates these classes; the live code is
// RenderRunDialog, EditSelector and the AutomationDialog field editor.
public sealed partial class NativeWindow : Window
{
    private sealed partial class InputSubmission
    {
        public Func<string?> read;
        public InputDialogState state;
        public TextBlock validation;

        internal sealed class InputDialogState
        {
            public NativeWindow window;
            public ExecutionDialogPayload dialog;
            /// <summary>
            /// Sends the typed text as the answer to the prompt the paused run waits on.
            /// </summary>
            internal Task SubmitAsync(string text) => window.SubmitDialogAsync(text);
        }
    }

    private sealed partial class SelectorDialog
    {
        /// <summary>
        /// Shows the wait cursor while the action runs and routes its failure through Guard.
        /// </summary>
        internal Task RunPendingAsync(Func<Task> action) => window.WithDialogBusy(action);
        /// <summary>
        /// The field's label comes from the definition, falling back to the key when it has none.
        /// </summary>
        internal void AddFieldEditor(StackPanel panel, string key, JsonObject? definition) => editors.Add(window.SelectorField(panel, draft, key, definition?["label"]?.ToString()));
    }

    private sealed partial class AutomationDialog
    {
        public NativeWindow window;
        public JsonObject draft;
        public List<Action<JsonObject>> editors;
        public JsonObject activity;
        public bool targetReselected;
        public TextBlock feedback;
        public bool pending;
        public UIElement content;
        public Window dialog;

        internal void Render(JsonObject source) => draft = source;
    }
}
