// Stand-in for Eto.Forms controls (headless): nothing reaches a screen, but every control keeps its state,
// knows its Parent, and raises its events the way Eto does when that state changes.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public abstract class Widget : IDisposable
{
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Does nothing here, whereas Eto's Widget disposes its platform handler at this point.
    /// </summary>
    protected virtual void Dispose(bool disposing) { }
}

public class Control : Widget
{
    /// <summary>
    /// One focus is shared by every control. Unlike Eto, there is no GotFocus event or HasFocus
    /// property.
    /// </summary>
    static Control focused;
    Size size = new(-1, -1);

    /// <summary>The container holding this control, or null.</summary>
    public Container Parent { get; internal set; }

    /// <summary>-1 in either dimension means unset, as in Eto; nothing lays controls out here.</summary>
    public Size Size
    {
        get => size;
        set
        {
            if (value.Width == size.Width && value.Height == size.Height) return;
            size = value;
            OnSizeChanged(EventArgs.Empty);
        }
    }

    public int Width { get => size.Width; set => Size = new Size(value, size.Height); }
    public int Height { get => size.Height; set => Size = new Size(size.Width, value); }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public string ToolTip { get; set; }
    public Color BackgroundColor { get; set; }
    public Cursor Cursor { get; set; }
    public bool AllowDrop { get; set; }
    public object Tag { get; set; }

    public event EventHandler<EventArgs> SizeChanged;
    public event EventHandler<EventArgs> Shown;
    public event EventHandler<EventArgs> LostFocus;
    public event EventHandler<KeyEventArgs> KeyDown;
    public event EventHandler<MouseEventArgs> MouseDown;
    public event EventHandler<MouseEventArgs> MouseUp;
    public event EventHandler<MouseEventArgs> MouseMove;
    public event EventHandler<MouseEventArgs> MouseDoubleClick;
    public event EventHandler<MouseEventArgs> MouseLeave;
    public event EventHandler<DragEventArgs> DragEnter;
    public event EventHandler<DragEventArgs> DragOver;
    public event EventHandler<DragEventArgs> DragLeave;
    public event EventHandler<DragEventArgs> DragDrop;

    /// <summary>Takes the keyboard focus; the control that had it raises LostFocus.</summary>
    public void Focus()
    {
        if (focused == this) return;
        var previous = focused;
        focused = this;
        previous?.OnLostFocus(EventArgs.Empty);
    }

    /// <summary>Asks for a repaint of this control (not its children, as in Eto); only a Drawable paints here.</summary>
    public virtual void Invalidate() { }

    protected virtual void OnSizeChanged(EventArgs e) => SizeChanged?.Invoke(this, e);
    protected virtual void OnShown(EventArgs e) => Shown?.Invoke(this, e);
    protected virtual void OnLostFocus(EventArgs e) => LostFocus?.Invoke(this, e);
    protected virtual void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
    protected virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
    protected virtual void OnMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);
    protected virtual void OnMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
    protected virtual void OnMouseDoubleClick(MouseEventArgs e) => MouseDoubleClick?.Invoke(this, e);
    protected virtual void OnMouseLeave(MouseEventArgs e) => MouseLeave?.Invoke(this, e);
    protected virtual void OnDragEnter(DragEventArgs e) => DragEnter?.Invoke(this, e);
    protected virtual void OnDragOver(DragEventArgs e) => DragOver?.Invoke(this, e);
    protected virtual void OnDragLeave(DragEventArgs e) => DragLeave?.Invoke(this, e);
    protected virtual void OnDragDrop(DragEventArgs e) => DragDrop?.Invoke(this, e);

    // Stand-in test hooks: the pointer events a person's mouse raises on this control, at a point in
    // the control's own coordinates (as Eto reports MouseEventArgs.Location).
    public void PerformMouseDown(PointF location) => OnMouseDown(new MouseEventArgs(location));
    public void PerformMouseMove(PointF location) => OnMouseMove(new MouseEventArgs(location));
    public void PerformMouseUp(PointF location) => OnMouseUp(new MouseEventArgs(location));
    public void PerformMouseDoubleClick(PointF location) => OnMouseDoubleClick(new MouseEventArgs(location));
}

public class CommonControl : Control
{
    public Font Font { get; set; }
}

public class TextControl : CommonControl
{
    string text = string.Empty;

    /// <summary>Setting a different text raises TextChanged.</summary>
    public virtual string Text
    {
        get => text;
        set
        {
            value ??= string.Empty;
            if (value == text) return;
            text = value;
            OnTextChanged(EventArgs.Empty);
        }
    }

    public Color TextColor { get; set; }

    public event EventHandler<EventArgs> TextChanged;

    protected virtual void OnTextChanged(EventArgs e) => TextChanged?.Invoke(this, e);
}

public class Label : TextControl
{
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextAlignment TextAlignment { get; set; }
}

public class Button : TextControl
{
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }

    public event EventHandler<EventArgs> Click;

    /// <summary>Raises Click, as Eto's does (it does not look at Enabled or Visible).</summary>
    public void PerformClick() => OnClick(EventArgs.Empty);

    protected virtual void OnClick(EventArgs e) => Click?.Invoke(this, e);
}

public class CheckBox : TextControl
{
    bool? isChecked = false;

    /// <summary>Setting a different value raises CheckedChanged.</summary>
    public bool? Checked
    {
        get => isChecked;
        set
        {
            if (value == isChecked) return;
            isChecked = value;
            OnCheckedChanged(EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs> CheckedChanged;

    protected virtual void OnCheckedChanged(EventArgs e) => CheckedChanged?.Invoke(this, e);
}

public class TextBox : TextControl
{
    public string PlaceholderText { get; set; }

    /// <summary>The selected range of Text; SelectAll selects all of it.</summary>
    internal (int Start, int Length) Selection { get; private set; }

    public void SelectAll() => Selection = (0, Text.Length);
}

public class TextArea : TextControl
{
    public bool Wrap { get; set; } = true;
}

public class ListItem
{
    string key;
    public string Text { get; set; }

    /// <summary>The item's key, which is its Text when none was given.</summary>
    public string Key { get => key ?? Text; set => key = value; }

    public override string ToString() => Text;
}

public sealed class ListItemCollection : Collection<ListItem>
{
    readonly ListControl owner;
    internal ListItemCollection(ListControl owner) => this.owner = owner;

    public void Add(string text) => Add(new ListItem { Text = text });
    public void Add(string text, string key) => Add(new ListItem { Text = text, Key = key });

    protected override void ClearItems()
    {
        base.ClearItems();
        owner.ItemsRemoved();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        owner.ItemsRemoved();
    }
}

/// <summary>The selection shared by DropDown and RadioButtonList: setting SelectedIndex or SelectedKey
/// raises SelectedIndexChanged, and so does losing the selected item when the list is cleared.</summary>
public abstract class ListControl : CommonControl
{
    int selectedIndex = -1;

    protected ListControl() => Items = new ListItemCollection(this);

    public ListItemCollection Items { get; }

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException(nameof(value));
            if (value == selectedIndex) return;
            selectedIndex = value;
            OnSelectedIndexChanged(EventArgs.Empty);
        }
    }

    public string SelectedKey
    {
        get => selectedIndex >= 0 ? Items[selectedIndex].Key : null;
        set => SelectedIndex = Items.ToList().FindIndex(item => item.Key == value);
    }

    public object SelectedValue => selectedIndex >= 0 ? Items[selectedIndex] : null;

    public event EventHandler<EventArgs> SelectedIndexChanged;

    protected virtual void OnSelectedIndexChanged(EventArgs e) => SelectedIndexChanged?.Invoke(this, e);

    internal void ItemsRemoved()
    {
        if (selectedIndex >= Items.Count) SelectedIndex = -1;
    }
}

public class DropDown : ListControl { }

public class RadioButtonList : ListControl
{
    public Orientation Orientation { get; set; }
    public Size Spacing { get; set; }
}

public class NumericStepper : CommonControl
{
    double value;

    public double MinValue { get; set; } = double.MinValue;
    public double MaxValue { get; set; } = double.MaxValue;
    public double Increment { get; set; } = 1;
    public int DecimalPlaces { get; set; }

    /// <summary>Kept within MinValue..MaxValue; a change raises ValueChanged.</summary>
    public double Value
    {
        get => value;
        set
        {
            var clamped = Math.Max(MinValue, Math.Min(MaxValue, value));
            if (clamped == this.value) return;
            this.value = clamped;
            OnValueChanged(EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs> ValueChanged;

    protected virtual void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);
}

public class Slider : Control
{
    int value;

    public int MinValue { get; set; }
    public int MaxValue { get; set; } = 100;
    public int TickFrequency { get; set; } = 1;

    /// <summary>Kept within MinValue..MaxValue; a change raises ValueChanged.</summary>
    public int Value
    {
        get => value;
        set
        {
            var clamped = Math.Max(MinValue, Math.Min(MaxValue, value));
            if (clamped == this.value) return;
            this.value = clamped;
            OnValueChanged(EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs> ValueChanged;

    protected virtual void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);
}

public class ProgressBar : Control
{
    public bool Indeterminate { get; set; }
}

/// <summary>A busy indicator; it spins while Enabled.</summary>
public class Spinner : Control { }

public enum WrapMode { None, Word, Character }

public enum TextAlignment { Left, Center, Right }

public enum Orientation { Horizontal, Vertical }

public enum HorizontalAlignment { Left, Center, Right, Stretch }

public enum VerticalAlignment { Top, Center, Bottom, Stretch }

public enum BorderType { Bezel, Line, None }

public enum ButtonImagePosition { Left, Right, Above, Below, Overlay }

/// <summary>
/// Only two keys exist here. Eto's Keys covers every key and is a flags enum that also holds the
/// modifier keys, so numeric values do not match Eto's.
/// </summary>
public enum Keys { Enter, Escape }

public class KeyEventArgs : EventArgs
{
    public KeyEventArgs(Keys key) => Key = key;
    public Keys Key { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// Carries only Location. Eto's MouseEventArgs also reports Buttons, Modifiers, Delta and a
/// settable Handled.
/// </summary>
public class MouseEventArgs : EventArgs
{
    public MouseEventArgs(PointF location) => Location = location;
    public PointF Location { get; }
}

/// <summary>
/// Only None and Copy exist here; Eto also has Move, Link and All.
/// </summary>
[Flags]
public enum DragEffects { None = 0, Copy = 1 }

/// <summary>
/// Holds only Uris, whereas Eto's DataObject also carries text, HTML, images and other formats.
/// </summary>
public class DataObject
{
    public Uri[] Uris { get; set; }
}

public class DragEventArgs : EventArgs
{
    public DragEventArgs(DataObject data) => Data = data;
    public DataObject Data { get; }
    public DragEffects Effects { get; set; }
}

public class Cursor
{
    internal Cursor(string name) => Name = name;
    internal string Name { get; }
}

/// <summary>
/// Only two cursors exist here, where Eto also offers others such as IBeam, Crosshair and Move.
/// </summary>
public static class Cursors
{
    public static Cursor Default { get; } = new("Default");
    public static Cursor Pointer { get; } = new("Pointer");
}

/// <summary>The system clipboard, kept in memory.</summary>
public class Clipboard
{
    public static Clipboard Instance { get; } = new();

    public string Text { get; set; }
}
