using Eto.Drawing;

namespace LormeTor.UI.Controls
{
    /// <summary>
    /// One cell in a thumbnail picker. The image is fetched separately from its URL.
    /// </summary>
    internal sealed class ThumbnailItem
    {
        /// <summary>
        /// Only these four values are fixed. The image fields and Requested stay mutable so they
        /// can be filled in later.
        /// </summary>
        public ThumbnailItem(string key, string section, string caption, object tag)
        {
            Key = key;
            Section = section;
            Caption = caption;
            Tag = tag;
        }

        public string Key { get; }
        public string Section { get; }
        public string Caption { get; }

        /// <summary>What the picker hands back when this cell is chosen.</summary>
        public object Tag { get; }

        /// <summary>
        /// ImageUrl and Image are independent here; setting one neither loads nor clears the other.
        /// </summary>
        public string ImageUrl { get; set; }
        public Bitmap Image { get; set; }

        /// <summary>Set once the image fetch has been issued for this item.</summary>
        public bool Requested { get; set; }
    }

    /// <summary>What the picker gives back: which item, and what to do with it.</summary>
    internal sealed class ThumbnailAction
    {
        /// <summary>
        /// Action is stored as given, and nothing here limits it to known values.
        /// </summary>
        public ThumbnailAction(ThumbnailItem item, string action)
        {
            Item = item;
            Action = action;
        }

        public ThumbnailItem Item { get; }
        public string Action { get; }
    }
}
