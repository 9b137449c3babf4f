using System;
using System.Drawing;

namespace ZalteVan
{
    /// <summary>A small utility button drawn above the selection (crop, cancel…).</summary>
    sealed class ToolButton
    {
        public Rectangle Bounds;
        public string Icon;
        public string Tip;
        public Color? Swatch;
        public Action Click;
        /// <summary>
        /// Active is a callback, so state is read when called, not stored.
        /// </summary>
        public Func<bool> Active;
    }
}
