// Stand-in for Eto.Forms containers and layouts (headless): they hold their children (Content, Items,
// Pages, Header) and set each child's Parent; Children walks everything nested, depth-first, as Eto's does.
// A Drawable really paints: Invalidate renders it into an offscreen bitmap through Eto.Drawing.Graphics.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public abstract class Container : Control
{
    /// <summary>The direct children.</summary>
    public abstract IEnumerable<Control> Controls { get; }

    /// <summary>Every control nested inside this one, depth-first.</summary>
    public IEnumerable<Control> Children
    {
        get
        {
            foreach (var control in Controls)
            {
                yield return control;
                if (control is Container container)
                    foreach (var child in container.Children) yield return child;
            }
        }
    }

    internal abstract void Remove(Control child);

    /// <summary>Adopts a child, taking it away from any other container first, as Eto does.</summary>
    internal void SetParent(Control child)
    {
        if (child is null) return;
        if (child.Parent is not null && child.Parent != this) child.Parent.Remove(child);
        child.Parent = this;
    }

    internal void RemoveParent(Control child)
    {
        if (child is not null && child.Parent == this) child.Parent = null;
    }
}

public class Panel : Container
{
    Control content;

    public Control Content
    {
        get => content;
        set
        {
            if (value == content) return;
            var old = content;
            content = null;
            RemoveParent(old);
            SetParent(value);
            content = value;
        }
    }

    public Padding Padding { get; set; }

    public override IEnumerable<Control> Controls => content is null ? Array.Empty<Control>() : new[] { content };

    internal override void Remove(Control child)
    {
        if (child == content) Content = null;
    }
}

public class GroupBox : Panel
{
    public string Text { get; set; }
}

public class Scrollable : Panel
{
    Point scrollPosition;

    public bool ExpandContentWidth { get; set; } = true;
    public BorderType Border { get; set; } = BorderType.Bezel;

    /// <summary>Moving the scroll position raises Scroll, as a person scrolling would.</summary>
    public Point ScrollPosition
    {
        get => scrollPosition;
        set
        {
            if (value.X == scrollPosition.X && value.Y == scrollPosition.Y) return;
            scrollPosition = value;
            OnScroll(new ScrollEventArgs(value));
        }
    }

    public event EventHandler<ScrollEventArgs> Scroll;

    protected virtual void OnScroll(ScrollEventArgs e) => Scroll?.Invoke(this, e);
}

public class ScrollEventArgs : EventArgs
{
    public ScrollEventArgs(Point scrollPosition) => ScrollPosition = scrollPosition;
    public Point ScrollPosition { get; }
}

public class Expander : Panel
{
    Control header;
    bool expanded;

    public Control Header
    {
        get => header;
        set
        {
            var old = header;
            header = null;
            RemoveParent(old);
            SetParent(value);
            header = value;
        }
    }

    /// <summary>Setting a different value raises ExpandedChanged.</summary>
    public bool Expanded
    {
        get => expanded;
        set
        {
            if (value == expanded) return;
            expanded = value;
            OnExpandedChanged(EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs> ExpandedChanged;

    protected virtual void OnExpandedChanged(EventArgs e) => ExpandedChanged?.Invoke(this, e);

    public override IEnumerable<Control> Controls => header is null ? base.Controls : new[] { header }.Concat(base.Controls);

    internal override void Remove(Control child)
    {
        if (child == header) Header = null;
        else base.Remove(child);
    }
}

public class TabPage : Panel
{
    public string Text { get; set; }
}

public class TabControl : Container
{
    int selectedIndex = -1;

    public TabControl() => Pages = new ChildCollection<TabPage>(this, page => page, added: () =>
    {
        if (selectedIndex < 0) SelectedIndex = 0;
    });

    public Collection<TabPage> Pages { get; }

    /// <summary>Setting a different index raises SelectedIndexChanged.</summary>
    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            if (value < -1 || value >= Pages.Count) throw new ArgumentOutOfRangeException(nameof(value));
            if (value == selectedIndex) return;
            selectedIndex = value;
            OnSelectedIndexChanged(EventArgs.Empty);
        }
    }

    public TabPage SelectedPage
    {
        get => selectedIndex >= 0 ? Pages[selectedIndex] : null;
        set => SelectedIndex = Pages.IndexOf(value);
    }

    public event EventHandler<EventArgs> SelectedIndexChanged;

    protected virtual void OnSelectedIndexChanged(EventArgs e) => SelectedIndexChanged?.Invoke(this, e);

    public override IEnumerable<Control> Controls => Pages;

    internal override void Remove(Control child)
    {
        if (child is TabPage page) Pages.Remove(page);
        if (selectedIndex >= Pages.Count) SelectedIndex = Pages.Count - 1;
    }
}

public class StackLayoutItem
{
    public StackLayoutItem(Control control, bool expand = false)
    {
        Control = control;
        Expand = expand;
    }

    public Control Control { get; }
    public bool Expand { get; }

    public static implicit operator StackLayoutItem(Control control) => new(control);
}

public class StackLayout : Container
{
    public StackLayout() => Items = new ChildCollection<StackLayoutItem>(this, item => item?.Control);

    public Collection<StackLayoutItem> Items { get; }
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public int Spacing { get; set; }
    public Padding Padding { get; set; }
    public HorizontalAlignment HorizontalContentAlignment { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }

    public override IEnumerable<Control> Controls => Items.Select(item => item?.Control).Where(control => control is not null);

    internal override void Remove(Control child)
    {
        var item = Items.FirstOrDefault(i => i?.Control == child);
        if (item is not null) Items.Remove(item);
    }
}

/// <summary>Items that carry child controls: adding one adopts its control, removing one releases it.</summary>
sealed class ChildCollection<T> : Collection<T>
{
    readonly Container owner;
    readonly Func<T, Control> controlOf;
    readonly Action added;

    public ChildCollection(Container owner, Func<T, Control> controlOf, Action added = null)
    {
        this.owner = owner;
        this.controlOf = controlOf;
        this.added = added;
    }

    protected override void InsertItem(int index, T item)
    {
        owner.SetParent(controlOf(item));
        base.InsertItem(index, item);
        added?.Invoke();
    }

    protected override void SetItem(int index, T item)
    {
        owner.RemoveParent(controlOf(this[index]));
        owner.SetParent(controlOf(item));
        base.SetItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        var control = controlOf(this[index]);
        base.RemoveItem(index);
        owner.RemoveParent(control);
    }

    protected override void ClearItems()
    {
        var controls = this.Select(controlOf).ToList();
        base.ClearItems();
        foreach (var control in controls) owner.RemoveParent(control);
    }
}

public class PaintEventArgs : EventArgs
{
    public PaintEventArgs(Graphics graphics, RectangleF clipRectangle)
    {
        Graphics = graphics;
        ClipRectangle = clipRectangle;
    }

    public Graphics Graphics { get; }
    public RectangleF ClipRectangle { get; }
}

/// <summary>
/// A control that paints itself. Invalidate queues one paint pass on the UI thread, which renders the
/// control at its current size into an offscreen bitmap (nothing reaches a screen); a control with no
/// size yet is not painted.
/// </summary>
public class Drawable : Panel
{
    bool paintQueued;

    public bool CanFocus { get; set; }

    public event EventHandler<PaintEventArgs> Paint;

    /// <summary>Stand-in test hook: what the last paint pass drew, as a screen would show it (null before one).</summary>
    public Bitmap Painted { get; private set; }

    protected virtual void OnPaint(PaintEventArgs e) => Paint?.Invoke(this, e);

    public override void Invalidate()
    {
        if (paintQueued) return;
        paintQueued = true;
        Application.Instance.AsyncInvoke(PaintNow);
    }

    void PaintNow()
    {
        try
        {
            if (Width <= 0 || Height <= 0) return;
            var frame = new Bitmap(Width, Height, PixelFormat.Format32bppRgba);
            using (var graphics = new Graphics(frame))
                OnPaint(new PaintEventArgs(graphics, new RectangleF(0, 0, Width, Height)));
            Painted?.Dispose();
            Painted = frame;
        }
        finally
        {
            // Invalidations made while painting are part of this pass, so a paint never queues itself again.
            paintQueued = false;
        }
    }
}
