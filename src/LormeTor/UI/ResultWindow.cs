/*
 * Shows one output of a generation run in its own window and acts on the file. The constructor
 * clamps the start index, shows the job's thumbnail at once, and builds the viewer, view toggles,
 * action buttons, settings list and status row. When the window is shown, image outputs are
 * fetched at full size. _index names the output on display: paging changes it, clears the cached
 * bytes and fetches again, and each async fetch compares its saved index with _index so a late
 * reply for another output is dropped. RefreshActions sets the buttons from the busy flag, the
 * output kind and whether bytes have been loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Api;
using LormeTor.UI.Controls;

namespace LormeTor.UI;

/// <summary>
/// Shows one result of a run: a preview, its settings, and what can be done with the file.
/// </summary>
internal sealed class ResultWindow : Form
{
    private readonly PanelSession _session;
    private readonly Jobs.GenerationJob _job;
    private readonly ResultViewer _viewer;
    private readonly Label _status;
    private readonly Spinner _spinner;
    private readonly List<Button> _actionButtons = new();
    private Button? _saveAs;
    private Button? _insert;
    /// <summary>
    /// The full file for the output at _index only. Use as input and Send need it, and paging
    /// clears it.
    /// </summary>
    private byte[]? _bytes;
    /// <summary>
    /// The bitmap made from _bytes, kept so it can be disposed when the next one replaces it.
    /// </summary>
    private Bitmap? _full;
    private int _index;

    public event EventHandler<InputImage>? UseAsInputRequested;
    public event EventHandler<Jobs.GenerationJob>? ReuseInputsRequested;

    /// <summary>
    /// Both properties are read against the current _index each time, so they follow paging.
    /// </summary>
    private bool IsImage => _job.OutputKind(_index) == MediaKind.Image;

    private bool IsInsertable => Result().IsInsertable;

    public ResultWindow(PanelSession session, Jobs.GenerationJob job, Bitmap? inputPreview, int startIndex = 0)
    {
        _session = session;
        _job = job;
        // Clamps into range: with 3 outputs, startIndex 5 gives min(2, 5) = 2, and -1 gives 0.
        // With no outputs the upper bound is Max(0, -1) = 0, so the index is 0.
        _index = Math.Max(0, Math.Min(Math.Max(0, job.OutputCount - 1), startIndex));
        Title = $"{job.ToolName} result";
        ClientSize = new Size(720, 620);
        MinimumSize = new Size(520, 420);

        // Built before Content, because BuildViewControls reads _viewer.CanWipe. The thumbnail
        // shows only when one exists for this index.
        _viewer = new ResultViewer
        {
            CompareImage = inputPreview,
            Image = _index < job.Thumbnails.Count ? job.Thumbnails[_index] : null,
        };
        _spinner = new Spinner { Visible = false, Size = new Size(14, 14) };
        _status = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(7.5f), Wrap = WrapMode.Word };

        Content = new StackLayout
        {
            Padding = new Padding(10),
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayoutItem(_viewer, expand: true),
                BuildViewControls(),
                BuildActions(),
                new StackLayoutItem(BuildSettings(), expand: false),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { _spinner, new StackLayoutItem(_status, expand: true) },
                },
            },
        };

        // Not awaited. Errors are caught inside LoadAsync and shown in the status line.
        Shown += (_, _) => LoadAsync();
    }

    /// <summary>The viewer's 100% and wipe compare toggles, plus paging when a run has several outputs.</summary>
    private Control BuildViewControls()
    {
        var actualSize = new CheckBox { Text = "100%" };
        actualSize.CheckedChanged += (_, _) => _viewer.ActualSize = actualSize.Checked == true;

        // CanWipe is read once, when the window is built.
        var wipe = new CheckBox { Text = "Compare with the capture", Enabled = _viewer.CanWipe };
        wipe.ToolTip = _viewer.CanWipe ? "Drag across the image to wipe between input and result."
            : "This run had no image input to compare against.";
        wipe.CheckedChanged += (_, _) => _viewer.Wipe = wipe.Checked == true;

        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { actualSize, wipe },
        };

        // Paging controls appear only when the run produced more than one output.
        if (_job.OutputCount > 1)
        {
            var previous = new Button { Text = "Previous" };
            var next = new Button { Text = "Next" };
            var counter = new Label { TextColor = Theme.Muted };
            void Show(int index)
            {
                // Clamped, so Previous at the first output stays at index 0 but still clears and
                // fetches again.
                _index = Math.Max(0, Math.Min(_job.OutputCount - 1, index));
                counter.Text = $"{_index + 1} of {_job.OutputCount}";
                _viewer.Image = _index < _job.Thumbnails.Count ? _job.Thumbnails[_index] : null;
                // Cleared so the previous output's bytes can never be used or sent for the new
                // one.
                _bytes = null;
                LoadAsync();
            }
            previous.Click += (_, _) => Show(_index - 1);
            next.Click += (_, _) => Show(_index + 1);
            counter.Text = $"{_index + 1} of {_job.OutputCount}";
            row.Items.Add(previous);
            row.Items.Add(next);
            row.Items.Add(counter);
        }

        return row;
    }

    private Control BuildActions()
    {
        var useAsInput = new Button { Text = "Use as input", Enabled = false };
        useAsInput.Click += (_, _) => UseAsInput();

        // Enabled only when the job kept its form state. The window closes once the request is
        // raised.
        var reuse = new Button { Text = "Reuse inputs", Enabled = _job.FormState is not null };
        reuse.ToolTip = "Put this run's tool and settings back into the Create form.";
        reuse.Click += (_, _) =>
        {
            ReuseInputsRequested?.Invoke(this, _job);
            Close();
        };

        // Save as, Send and Use as input start disabled; RefreshActions enables them once the
        // first load settles.
        var saveAs = new Button { Text = "Save as...", Enabled = false };
        saveAs.Click += (_, _) => SaveAsAsync();
        _saveAs = saveAs;

        var send = new Button { Text = "Send to MelvoVo", Enabled = false };
        send.ToolTip = "Save this result to your uploads, which keeps it past the 14 day expiry.";
        send.Click += (_, _) => SendAsync();

        // Visibility is set here from the starting output and set again in RefreshActions after
        // paging.
        var insert = new Button { Text = "Insert into model", Visible = IsInsertable, Enabled = false };
        insert.ToolTip = "Place this model in the open Rhino document. Rhino asks where it goes and how big it is.";
        insert.Click += (_, _) => InsertAsync();
        _insert = insert;

        // Only these four follow RefreshActions and the failure path; Reuse keeps the state it was
        // given above.
        _actionButtons.AddRange(new[] { useAsInput, saveAs, send, insert });

        return new StackLayout
        {
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items = { new StackLayoutItem(useAsInput, expand: true), new StackLayoutItem(saveAs, expand: true), new StackLayoutItem(send, expand: true) },
                },
                insert,
                reuse,
            },
        };
    }

    /// <summary>Places a model result into the active Rhino document.</summary>
    private async Task InsertAsync() => await _session.InsertIntoDocumentAsync(Result(), message =>
    {
        _status.Text = message;
    });

    /// <summary>The settings the run was made with, beneath the preview.</summary>
    private Control BuildSettings()
    {
        var panel = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var settings = new List<KeyValuePair<string, string>>
        {
            new("Tool", _job.ToolName),
        };
        // Added only when the job has a charge. "N0" groups digits in the current culture, for
        // example 12345 as "12,345" in English.
        if (_job.TokensCharged is { } tokens)
            settings.Add(new("Tokens charged", tokens.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
        // Worked out locally as the run's start plus 14 days, the same span the Send tooltip
        // gives.
        settings.Add(new("Kept until", _job.StartedUtc.ToLocalTime().AddDays(14)
            .ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)));
        // Tool, charge and expiry come first, then the job's own settings, each value shortened.
        foreach (var setting in settings.Concat(_job.Settings))
        {
            panel.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    new StackLayoutItem(new Label { Text = setting.Key, TextColor = Theme.Muted, Font = SystemFonts.Default(7.5f) }, expand: false),
                    new StackLayoutItem(new Label { Text = Shorten(setting.Value), Font = SystemFonts.Default(7.5f), Wrap = WrapMode.Word }, expand: true),
                },
            });
        }
        return new GroupBox
        {
            Text = "Settings",
            Content = new Scrollable
            {
                Height = 130,
                ExpandContentWidth = true,
                Border = BorderType.None,
                Content = new Panel { Padding = new Padding(6), Content = panel },
            },
        };
    }

    /// <summary>Settings text can be a long prompt, so it is cut at 220 characters.</summary>
    private static string Shorten(string value) => value.Length <= 220 ? value : value[..220] + "...";

    /// <summary>Puts this result back into Create as an input image.</summary>
    private void UseAsInput()
    {
        // Does nothing until the image bytes have loaded; the button stays disabled until then.
        if (_bytes is null) return;
        try
        {
            // If the bytes cannot become an input image, the error goes to the status line and the
            // window stays open.
            UseAsInputRequested?.Invoke(this, InputImage.FromBytes(_bytes, FileName(), _job.ToolName));
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = "Could not reuse the result: " + ex.Message;
        }
    }

    private async Task SaveAsAsync()
    {
        var suggestedName = FileName();
        var dialog = new SaveFileDialog { FileName = suggestedName };
        var extension = Path.GetExtension(suggestedName);
        // The result decides its own type, so the dialog only offers that type.
        dialog.Filters.Add(new FileFilter(DescribeExtension(extension), extension));
        // The folder is shared with the asset grids through their static field, so a save here is
        // remembered there too.
        if (!string.IsNullOrWhiteSpace(AssetGridView.LastSaveDirectory))
            dialog.Directory = new Uri(AssetGridView.LastSaveDirectory);
        if (dialog.ShowDialog(this) != DialogResult.Ok) return;
        try
        {
            // Taken before any await, so paging during a fetch cannot change which output gets
            // written.
            var (index, bytes) = (_index, _bytes);
            if (bytes is null)
            {
                SetBusy(true, "Fetching the file...");
                bytes = await _session.FetchResultAsync(Result(), CancellationToken.None);
                // Kept only for the output still shown.
                if (index == _index) _bytes = bytes;
            }
            File.WriteAllBytes(dialog.FileName, bytes);
            // Remembered for the next save dialog.
            AssetGridView.LastSaveDirectory = Path.GetDirectoryName(dialog.FileName);
            SetBusy(false, "Saved to " + dialog.FileName);
        }
        catch (Exception ex) { SetBusy(false, "Could not save: " + ex.Message); }
    }

    private static string DescribeExtension(string extension)
    {
        // An empty extension counts as ".png". ".png" and "png" both give "PNG file".
        var value = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
        var label = value.StartsWith(".", StringComparison.Ordinal) ? value[1..] : value;
        return label.ToUpperInvariant() + " file";
    }

    private async Task SendAsync()
    {
        // Works only once the image bytes are loaded, so non-image outputs cannot be sent this
        // way.
        if (_bytes is null) return;
        SetBusy(true, "Sending to your uploads...");
        try
        {
            // Falls back to "image/png" when the result has no output record.
            await _session.Client.CreateUploadAsync(_bytes, FileName(), Result().Output?.MimeType ?? "image/png");
            SetBusy(false, "Saved to your uploads on melvovo.com. It will not expire there.");
        }
        catch (Exception ex) { SetBusy(false, "Could not send the result: " + ex.Message); }
    }

    private string FileName()
    {
        // Named after the open document, then the tool and when it ran, so a result
        // still identifies itself once it has left the panel.
        var subject = Path.GetFileNameWithoutExtension(Rhino.RhinoDoc.ActiveDoc?.Name ?? "untitled");
        var timestamp = _job.StartedUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var extension = Result().Output?.Extension ?? ".png";
        // The output number is 1-based, so the first output ends in "-1" before its extension.
        return $"{subject}-{_job.ToolName}-{timestamp}-{_index + 1}{extension}";
    }

    /// <summary>Fetches the full-resolution image while the thumbnail stays on screen.</summary>
    private async Task LoadAsync()
    {
        // Non-image outputs are not fetched. The status explains why, and with no bytes loaded
        // only Save as and, when insertable, Insert are enabled.
        if (!IsImage)
        {
            SetBusy(false, MediaKinds.DisplayName(_job.OutputKind(_index))
                + " results cannot be previewed here. Save as downloads the file.");
            RefreshActions();
            return;
        }

        SetBusy(true, "Fetching the full-resolution image...");
        // Saved so a reply that arrives after paging is dropped instead of shown.
        var index = _index;
        try
        {
            var bytes = await _session.FetchResultAsync(Result(), CancellationToken.None);
            // Paged on meanwhile: the output now shown has its own fetch.
            if (index != _index) return;
            _bytes = bytes;
            // The old bitmap is disposed only after the viewer holds the new one.
            var previous = _full;
            _viewer.Image = _full = new Bitmap(_bytes);
            previous?.Dispose();
            SetBusy(false, string.Empty);
        }
        catch (Exception ex)
        {
            // A stale failure is ignored. A current one disables all four action buttons, Save as
            // included, until the user pages to another output.
            if (index != _index) return;
            SetBusy(false, ex.Message);
            foreach (var button in _actionButtons) button.Enabled = false;
        }
    }

    private SessionResult Result() => _session.SessionResults.FirstOrDefault(r => r.Job == _job && r.Index == _index)
        ?? new SessionResult(_job, _index, null);

    private void SetBusy(bool busy, string message)
    {
        // The spinner is shown and animates only while busy.
        _spinner.Visible = _spinner.Enabled = busy;
        _status.Text = message;
        RefreshActions(busy);
    }

    private void RefreshActions(bool busy = false)
    {
        foreach (var button in _actionButtons)
        {
            // Save as fetches the file itself when needed, so it depends only on not being busy.
            if (button == _saveAs)
            {
                // Every kind downloads as-is; a model or audio result has no preview to need.
                button.Enabled = !busy;
            }
            else if (button == _insert)
            {
                // Insert only shows for results that can go into the document.
                button.Visible = IsInsertable;
                // Hidden and disabled together when the current output cannot go into the
                // document.
                button.Enabled = !busy && IsInsertable;
            }
            else
            {
                // Use as input and Send need loaded image bytes.
                button.Enabled = !busy && IsImage && _bytes is not null;
            }
        }
    }
}
