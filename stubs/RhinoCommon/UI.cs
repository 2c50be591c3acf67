// Stand-in for RhinoCommon's Rhino.UI (Rhino is a CAD host and is not rebuilt): the dockable panel
// registry and Rhino's main Eto window. Opening a registered panel creates it through its constructor,
// as Rhino does, and docks it in the main window; closing hides it and keeps it for the next opening.
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<Guid, Type> Registered = new();
        private static readonly Dictionary<Guid, Panel> Created = new();
        private static readonly HashSet<Guid> Visible = new();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon)
        {
            lock (Gate) Registered[panelType.GUID] = panelType;
        }

        public static bool IsPanelVisible(Guid panelId) { lock (Gate) return Visible.Contains(panelId); }

        public static void OpenPanel(Guid panelId) => Application.Instance.Invoke(() =>
        {
            lock (Gate)
            {
                if (!Registered.TryGetValue(panelId, out var type) || Visible.Contains(panelId)) return;
                if (!Created.TryGetValue(panelId, out var panel)) Created[panelId] = panel = (Panel)Activator.CreateInstance(type);
                panel.Visible = true;
                if (RhinoEtoApp.MainWindow != null) RhinoEtoApp.MainWindow.Content = panel;
                Visible.Add(panelId);
            }
        });

        public static void ClosePanel(Guid panelId) => Application.Instance.Invoke(() =>
        {
            lock (Gate)
                if (Visible.Remove(panelId)) Created[panelId].Visible = false;
        });

        /// <summary>The panel of type <typeparamref name="T"/> once it has been opened, else null.</summary>
        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class
        {
            lock (Gate) return Created.Values.OfType<T>().FirstOrDefault();
        }

        /// <summary>A new session's model opens with every panel closed. Panels already made are kept
        /// for their next opening, as the plug-in (and its shared state) is loaded once per process.</summary>
        internal static void CloseAll()
        {
            lock (Gate)
            {
                foreach (var id in Visible) Created[id].Visible = false;
                Visible.Clear();
            }
        }
    }

    public static class RhinoEtoApp
    {
        public static Window MainWindow { get; internal set; }
    }
}
