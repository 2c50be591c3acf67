using System.Collections.Generic;
using System.Linq;

namespace LormeTor.RhinoHost
{
    /// <summary>
    /// The recency queue behind the capture strip: which sources appear as tiles, and in what order.
    ///
    /// Deliberately pure - keys are plain strings and ordering is plain list logic, so this reasons
    /// without Eto or Rhino loaded.
    ///
    /// Capped at four tiles.
    /// </summary>
    internal sealed class ViewportStripModel
    {
        public const int MaxStripEntries = 4;

        // Recency order, newest first. An entry Rhino no longer offers is dropped on the next Sync.
        private readonly List<string> _recent = new List<string>();
        private List<string> _available = new List<string>();

        /// <summary>
        /// Replaces the available set with what Rhino offers right now, folds <paramref name="activeKey"/>
        /// to the front, and fills any free recent slots from the available entries in tab order.
        ///
        /// What the strip actually shows is then decided by <see cref="StripKeys"/>, not by this list.
        /// </summary>
        public void Sync(IReadOnlyList<string> availableInTabOrder, string? activeKey)
        {
            _available = availableInTabOrder.ToList();

            // Stale keys are dropped first so they cannot hold one of the four slots.
            _recent.RemoveAll((key) => !_available.Contains(key));

            if (!string.IsNullOrEmpty(activeKey) && _available.Contains(activeKey))
            {
                // Touched before the fill so the active key always takes the front slot.
                Touch(activeKey);
            }

            foreach (string key in _available)
            {
                // The fill stops at four. Touch never trims, so _recent can grow past four.
                if (_recent.Count >= MaxStripEntries)
                {
                    break;
                }

                if (!_recent.Contains(key))
                {
                    _recent.Add(key);
                }
            }
        }

        /// <summary>
        /// Records that <paramref name="key"/> was selected or captured: most recent, deduplicated.
        /// </summary>
        public void Touch(string key)
        {
            // Remove, then Insert keeps exactly one copy of the key, at the front.
            _recent.Remove(key);
            _recent.Insert(0, key);
        }

        /// <summary>
        /// The up-to-four most recent entries that still correspond to something Rhino offers,
        /// in the order Rhino offers them - the set the strip shows.
        /// </summary>
        public IReadOnlyList<string> StripKeys()
        {
            // Only the first four recent keys count, even when _recent is longer.
            var visible = new HashSet<string>(_recent.Take(MaxStripEntries), System.StringComparer.Ordinal);
            // Shown in tab order, not recency order. With available A..E and recent E, A, B, C,
            // the strip shows A, B, C, E.
            return _available.Where(visible.Contains).ToList();
        }

        /// <summary>
        /// How many entries Rhino offers that are not on the strip.
        /// </summary>
        public int HiddenCount
        {
            get
            {
                // For example, six available entries with four on the strip gives 2.
                return System.Math.Max(0, _available.Count - StripKeys().Count);
            }
        }
    }
}
