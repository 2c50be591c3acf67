// Stand-in for Eto.Forms windows, modal dialogs, file dialogs and context menus (headless). Nobody sits at
// a screen, so each kind has one stand-in test hook (a static `Answer`, or `Window.Opened`) through which a
// test answers as a person would; left unanswered, a dialog returns its default and a file dialog Cancel.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public enum DialogResult { None, Ok, Cancel }

public abstract class Window : Panel
{
    bool open;

    protected Window() => Visible = false;

    public string Title { get; set; }
    public Size ClientSize { get; set; }
    public Size MinimumSize { get; set; }
    public bool Resizable { get; set; } = true;
    public Window Owner { get; set; }

    public event EventHandler<EventArgs> Closed;

    /// <summary>Stand-in test hook: raised (on the UI thread) after a window opened with Show has raised Shown.</summary>
    public static event EventHandler<EventArgs> Opened;

    /// <summary>Nothing to raise on a headless desktop.</summary>
    public void BringToFront() { }

    /// <summary>Hides the window and raises Closed (once per opening).</summary>
    public void Close()
    {
        if (!open) return;
        open = false;
        Visible = false;
        OnClosed(EventArgs.Empty);
    }

    protected virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);

    internal bool IsOpen => open;

    internal void Open()
    {
        open = true;
        Visible = true;
        OnShown(EventArgs.Empty);
    }

    internal void RaiseOpened() => Opened?.Invoke(this, EventArgs.Empty);
}

public class Form : Window
{
    /// <summary>Opens the window without blocking: it becomes visible and raises Shown.</summary>
    public void Show()
    {
        if (IsOpen) return;
        Open();
        RaiseOpened();
    }
}

public abstract class Dialog : Window
{
    public Button DefaultButton { get; set; }
    public Button AbortButton { get; set; }

    /// <summary>
    /// Stand-in test hook: called on the UI thread when a modal dialog opens (after Shown). The handler
    /// answers as a person would, e.g. sets text and clicks a button that calls Close(result). While the
    /// Task it returns is running, the UI thread keeps processing posted work (a nested loop, as in Eto),
    /// so the handler may await the dialog's own loading. When the Task ends with the dialog still open,
    /// or when no handler is set, the dialog closes with its default result.
    /// </summary>
    public static Func<Dialog, Task> Answer { get; set; }

    internal void RunModal()
    {
        var app = Application.Instance;
        if (!app.IsOnUiThread)
        {
            app.Invoke(RunModal);
            return;
        }

        Open();
        var answer = Answer?.Invoke(this);
        if (answer is not null)
        {
            app.RunUntil(() => !IsOpen || answer.IsCompleted);
            if (answer.IsFaulted) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(answer.Exception.InnerException).Throw();
        }
        Close();
    }
}

public class Dialog<T> : Dialog
{
    public T Result { get; set; }

    /// <summary>Shows the dialog modally and returns what it was closed with, else the default.</summary>
    public T ShowModal(Control owner)
    {
        Result = default;
        RunModal();
        return Result;
    }

    public void Close(T result)
    {
        Result = result;
        Close();
    }
}

public class FileFilter
{
    public FileFilter(string name, params string[] extensions)
    {
        Name = name;
        Extensions = extensions;
    }

    public string Name { get; }
    public string[] Extensions { get; }
}

public abstract class FileDialog : Widget
{
    public string Title { get; set; }
    public string FileName { get; set; }
    public Uri Directory { get; set; }
    public Collection<FileFilter> Filters { get; } = new();

    /// <summary>
    /// Stand-in test hook: picks the file as a person would (the dialog is passed in, so its Title,
    /// Filters and suggested FileName can be read). The path returned becomes FileName and the dialog
    /// answers Ok; null, or no handler, answers Cancel.
    /// </summary>
    public static Func<FileDialog, string> Answer { get; set; }

    public DialogResult ShowDialog(Control parent)
    {
        var path = Answer?.Invoke(this);
        if (path is null) return DialogResult.Cancel;
        FileName = path;
        return DialogResult.Ok;
    }
}

public class OpenFileDialog : FileDialog
{
    public bool MultiSelect { get; set; }

    /// <summary>The files chosen (the one the answer named).</summary>
    public IEnumerable<string> Filenames => FileName is null ? Array.Empty<string>() : new[] { FileName };
}

public class SaveFileDialog : FileDialog { }

public abstract class MenuItem : Widget
{
    public string Text { get; set; }

    public event EventHandler<EventArgs> Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ButtonMenuItem : MenuItem { }

public class ContextMenu : Widget
{
    public Collection<MenuItem> Items { get; } = new();

    /// <summary>
    /// Stand-in test hook: called when the menu pops up; returns the item a person clicks (its Click is
    /// raised), or null to dismiss the menu. No handler dismisses it.
    /// </summary>
    public static Func<ContextMenu, MenuItem> Answer { get; set; }

    public void Show(Control relativeTo) => Answer?.Invoke(this)?.PerformClick();
}
