/*
 * Keeps undo history and button wiring for the workspace window. Each snapshot serializes nodes
 * and edges to JSON, and undo restores the newest one, then refreshes lists, clears the selection
 * and redraws. Named controls are looked up in the window content to attach click handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelveBex {
    public partial class Workspace : Window {
        /// <summary>
        /// The history holds five snapshots: a sixth push drops the oldest.
        /// </summary>
        public void PushUndo() { undo.Add(Data.Json.Serialize(Data.Obj("nodes", Nodes, "edges", Edges))); if (undo.Count > 5) undo.RemoveAt(0); }
        /// <summary>
        /// The restored snapshot is removed and the current state is not saved, so an undo cannot
        /// be redone.
        /// </summary>
        public void Undo() { if (undo.Count == 0) return; Surface.ResetSelectionMotion(); var s = Data.D(Data.Json.DeserializeObject(undo[undo.Count - 1])); undo.RemoveAt(undo.Count - 1); Nodes = Data.Items(Data.Get(s, "nodes")); Edges = Data.Items(Data.Get(s, "edges")); RefreshLists(); Select(null); MarkDirty(); Surface.InvalidateVisual(); }
        public T Find<T>(string id) where T : FrameworkElement { return (T) ((FrameworkElement) Content).FindName(id); }
        void On(string id, Action action) { Find<Button>(id).Click += (_, __) => action(); }
        void Async(string id, Func<System.Threading.Tasks.Task> action) { Find<Button>(id).Click += async (_, __) => await action(); }
    }
}
