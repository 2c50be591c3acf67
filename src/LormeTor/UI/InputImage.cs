using System;
using System.Collections.Generic;
using System.IO;
using Eto.Drawing;
using MelvoVo.PluginCore.Api;
using static LormeTor.RhinoHost.ViewportCapture;

namespace LormeTor.UI;

/// <summary>
/// One image headed for an image tool's `image_file` input, whether it came from a viewport
/// capture, a file, a Library item, or an Upload. The four sources are not equivalent on the
/// wire, and the difference matters enough that this type keeps them apart:
///
/// A capture, a file, and a clipboard paste carry raw bytes, ship as a multipart part and are
/// referenced by index. A Library image or an Upload is referenced by its id alone.
/// </summary>
internal sealed class InputImage
{
    /// <summary>
    /// Only the factories below construct instances, and each sets exactly one of bytes, Library id
    /// or upload id.
    /// </summary>
    private InputImage(string label)
    {
        Label = label;
    }

    /// <summary>What the tile shows underneath the preview.</summary>
    public string Label { get; private set; }

    /// <summary>Present for captures, files, and pastes. Null for Library and Upload images, which are referenced by id instead.</summary>
    public byte[]? Bytes { get; private set; }

    public string? FileName { get; private set; }
    public string? ContentType { get; private set; }

    public string? LibraryItemId { get; private set; }
    public string? UploadId { get; private set; }

    /// <summary>The full-size URL the Library or Upload grid item came from. Clicking the thumbnail loads this full size.</summary>
    public string? SourceUrl { get; private set; }

    /// <summary>The bitmap the tile and the picker actually show, thumbnail sized.</summary>
    public Bitmap? Preview { get; set; }

    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>True when this came from a viewport capture, which is the only source backed up by default.</summary>
    public bool IsViewportCapture { get; private set; }

    /// <summary>
    /// Set once this capture has been saved to the account's Uploads, so filling several slots from
    /// one capture does not save it once per slot.
    /// </summary>
    public bool MirroredToUploads { get; set; }

    public static InputImage FromCapture(CapturedView capture, string fileName)
    {
        // A blank or whitespace source label falls back to "Viewport".
        return new InputImage(string.IsNullOrWhiteSpace(capture.SourceLabel) ? "Viewport" : capture.SourceLabel)
        {
            Bytes = capture.Png,
            FileName = fileName,
            ContentType = "image/png",
            Width = capture.Width,
            Height = capture.Height,
            Preview = Decode(capture.Png),
            IsViewportCapture = true
        };
    }

    public static InputImage FromBytes(byte[] bytes, string fileName, string label)
    {
        var preview = Decode(bytes);
        return new InputImage(label)
        {
            Bytes = bytes,
            FileName = fileName,
            ContentType = "image/png",
            Preview = preview,
            Width = preview?.Width ?? 0,
            Height = preview?.Height ?? 0
        };
    }

    /// <summary>A file the user picked. The content type follows the extension.</summary>
    public static InputImage FromFile(string path)
    {
        // A missing or unreadable path throws here, and the exception reaches the caller.
        var bytes = File.ReadAllBytes(path);
        var preview = Decode(bytes);
        return new InputImage(Path.GetFileName(path))
        {
            Bytes = bytes,
            FileName = Path.GetFileName(path),
            ContentType = GuessContentType(path),
            Preview = preview,
            Width = preview?.Width ?? 0,
            Height = preview?.Height ?? 0
        };
    }

    /// <summary>
    /// Built from a Library grid item. The item already carries its dimensions, so the
    /// grid thumbnail is the preview and no separate fetch is needed.
    /// </summary>
    public static InputImage FromLibrary(LibraryItem item, Bitmap? preview)
    {
        // The tile label is the tool id, or "Library image" when the item has none.
        return new InputImage(item.ToolId ?? "Library image")
        {
            LibraryItemId = item.Id,
            SourceUrl = item.Url,
            Width = item.Width ?? 0,
            Height = item.Height ?? 0,
            Preview = preview
        };
    }

    /// <summary>
    /// Built from an Uploads grid item. Only the ready ones are offered, so the upload id does not
    /// need a second check before it ships.
    /// </summary>
    public static InputImage FromUpload(UploadItem item, Bitmap? preview)
    {
        return new InputImage(item.Name ?? "Upload")
        {
            SourceUrl = item.Url,
            UploadId = item.Id,
            Width = item.Width ?? 0,
            Height = item.Height ?? 0,
            Preview = preview
        };
    }

    /// <summary>
    /// The wire form for this image. Bytes are added to <paramref name="files"/> and referenced by
    /// index; ids are passed through untouched.
    /// </summary>
    public object BuildDescriptor(List<GenerateFile> files)
    {
        // A Library id wins over an upload id, and either wins over bytes, because a descriptor
        // carries exactly one reference.
        if (LibraryItemId != null)
        {
            return InputRef.Library(LibraryItemId);
        }

        if (UploadId != null)
        {
            return InputRef.Upload(UploadId);
        }

        // The index is this part's position in the shared list, so descriptors built into one list
        // are numbered in call order. With two parts already added, this one is index 2.
        files.Add(new GenerateFile(Bytes ?? Array.Empty<byte>(), ContentType ?? "image/png", FileName ?? "input.png"));
        return InputRef.Multipart(files.Count - 1);
    }

    private static Bitmap? Decode(byte[] bytes)
    {
        try
        {
            // Any decode failure gives a null preview, which the factories turn into 0 by 0.
            return new Bitmap(bytes);
        }
        catch (Exception)
        {
            // A file that is not really an image is still usable if a tool knows how to take it.
            return null;
        }
    }

    private static string GuessContentType(string fileName)
    {
        // The match ignores case, so ".JPG" is image/jpeg. An unknown or missing extension falls
        // back to image/png.
        return Path.GetExtension(fileName)?.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            _ => "image/png"
        };
    }
}
