using System;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.Views
{
    /// <summary>
    /// Tells whether a model's keyboard-dependent rows are stale. The first sight of a model
    /// records the keyboard version it was drawn at and needs no redraw; later sights redraw
    /// only when the keyboard version has changed since.
    /// </summary>
    public sealed class ScreenKeyboardTracker
    {
        /// <summary>
        /// Weak keys: an entry lives only as long as its model, so models dropped elsewhere are not
        /// kept alive by this table.
        /// </summary>
        private readonly ConditionalWeakTable<object, StrongBox<int>> drawnAt = new();

        public bool NeedsRefresh(object model, int keyboardVersion)
        {
            ArgumentNullException.ThrowIfNull(model);
            if (!drawnAt.TryGetValue(model, out var box))
            {
                // The first sight records the current version and reports no redraw, because the
                // rows were just drawn at this version.
                drawnAt.Add(model, new StrongBox<int>(keyboardVersion));
                return false;
            }
            if (box.Value == keyboardVersion)
            {
                return false;
            }
            // Stores the new version, so the next call with the same version returns false and
            // each keyboard change triggers one redraw.
            box.Value = keyboardVersion;
            return true;
        }
    }
}
