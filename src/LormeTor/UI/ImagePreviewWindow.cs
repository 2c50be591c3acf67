using System;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Api;
using LormeTor.UI.Controls;

namespace LormeTor.UI;

/// <summary>
/// A window showing one image at its full size. The tile and the picker only ever hold a
/// thumbnail, which looked tiny for images meant to stand on their own, so clicking a thumbnail
/// opens the file itself. Closing returns you where you were.
/// </summary>
internal sealed class ImagePreviewWindow : Form
{
    private readonly PanelSession _session;
    private readonly InputImage _image;
    private readonly ResultViewer _viewer;
    private readonly Label _status;

    public ImagePreviewWindow(PanelSession session, InputImage image)
    {
        _session = session;
        _image = image;
        // A blank or whitespace-only label falls back to a generic title.
        Title = string.IsNullOrWhiteSpace(image.Label) ? "Input image" : image.Label;
        ClientSize = new Size(720, 600);
        MinimumSize = new Size(360, 320);

        OwnByRhino();

        // The thumbnail is showing right away; the full file replaces it when it arrives.
        _viewer = new ResultViewer { Image = image.Preview };
        _status = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(7.5f), Wrap = WrapMode.Word };

        var close = new Button { Text = "Close" };
        close.Click += (_, _) => Close();

        Content = new StackLayout
        {
            Padding = new Padding(10),
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayoutItem(_viewer, expand: true),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_status, expand: true),
                        close
                    }
                }
            }
        };

        // The full-size load starts only once the window is on screen, so the thumbnail is visible
        // first. The returned task is dropped, which is why LoadFullSizeAsync catches every
        // exception itself.
        Shown += (_, _) => LoadFullSizeAsync();
    }

    /// <summary>
    /// Library and Upload images come down as their big preview rendition. Anything that ships its
    /// own bytes already has them in hand.
    /// </summary>
    private async Task LoadFullSizeAsync()
    {
        try
        {
            // Bytes the image already carries win over SourceUrl, with no download and no status
            // message.
            if (_image.Bytes != null)
            {
                _viewer.Image = new Bitmap(_image.Bytes);
                return;
            }

            if (string.IsNullOrWhiteSpace(_image.SourceUrl))
            {
                _status.Text = "Showing the thumbnail. The full-size file is not available here.";
                return;
            }

            _status.Text = "Loading the full-size image...";
            // ConfigureAwait(true) resumes on the UI thread, which the viewer and status label
            // updates below need.
            var bytes = await _session.Client.DownloadAsync(_image.SourceUrl, System.Threading.CancellationToken.None).ConfigureAwait(true);
            _viewer.Image = new Bitmap(bytes);
            // This clears the loading message once the full image replaces the thumbnail.
            _status.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // The thumbnail stays up, which is better than a blank window.
            _status.Text = "Showing the thumbnail. " + ex.Message;
        }
    }

    /// <summary>Parent the window to Rhino, so it stays above it and closes with it.</summary>
    private void OwnByRhino()
    {
        try
        {
            // RhinoEtoApp.MainWindow is the Rhino window. The API has moved this property between
            // versions, so it is read by reflection rather than compiled against one of them.
            var mainWindow = typeof(Rhino.UI.RhinoEtoApp)
                .GetProperty("MainWindow", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
                .GetValue(null);
            if (mainWindow != null)
            {
                // Owner is also set by reflection, and nothing happens if the property is missing.
                typeof(Window).GetProperty("Owner")?.SetValue(this, mainWindow);
            }
        }
        catch (Exception)
        {
            // A window without an owner still works, it just can drop behind Rhino.
        }
    }
}
