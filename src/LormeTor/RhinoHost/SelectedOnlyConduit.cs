using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;

namespace LormeTor.RhinoHost
{
    /// <summary>
    /// Draws a fixed set of object ids, and everything selected besides, while suppressing the rest.
    /// </summary>
    internal sealed class SelectedOnlyConduit : DisplayConduit
    {
        private readonly HashSet<Guid> _keep;

        public SelectedOnlyConduit(IEnumerable<Guid> keepObjectIds)
        {
            // A null list gives an empty keep set. Only currently selected objects are then drawn.
            _keep = new HashSet<Guid>(keepObjectIds ?? Array.Empty<Guid>());
        }

        public int Drawn { get; private set; }

        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            RhinoObject? rhinoObject = e.RhinoObject;
            if (rhinoObject == null)
            {
                return; // grips and other non-model draws
            }

            // IsSelected(true) also counts sub-object selection. Any non-zero result means
            // selected.
            if (_keep.Contains(rhinoObject.Id) || rhinoObject.IsSelected(true) != 0)
            {
                // Counts across every frame drawn while enabled. Zero means nothing passed the
                // filter at all.
                Drawn++;
            }
            else
            {
                e.DrawObject = false;
            }
        }
    }
}
