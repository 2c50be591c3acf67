/*
 * Hosts the Create tab of the panel: it chooses one of four bodies from session state (account
 * resolving, signed out, access blocked, or the create form), and for the create form loads a
 * tool's schema into a ToolForm, connects its image fields to viewport capture, disk files and
 * asset pickers, and submits runs to the session's job queue. SelectToolAsync sets _tool,
 * _toolFieldsHash and _form together, and RefreshCostAsync and Generate both return early until
 * all three exist. Every form change calls OnFormChanged, which re-checks required fields and asks
 * for a fresh cost preview. The preview's verdict is kept in _cannotRun, which RefreshValidation
 * reads before it enables Generate. Job events rebuild a strip of job rows, with buttons chosen by
 * each job's state.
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
using MelvoVo.PluginCore.Auth;
using MelvoVo.PluginCore.TokenWall;
using LormeTor.Jobs;
using LormeTor.RhinoHost;
using LormeTor.UI.Controls;
using Rhino;

namespace LormeTor.UI
{
    /// <summary>The Create tab: a native form generated from the tool's field schema.</summary>
    internal sealed class CreateTabView : Panel
    {
        /// <summary>
        /// Shared session state. The tool list, recent tools, the job queue, the API client, the
        /// billing account and the session results are all read through it.
        /// </summary>
        private readonly PanelSession _session;
        /// <summary>
        /// Vertical column of job rows. It is cleared and rebuilt in full on every job change.
        /// </summary>
        private readonly StackLayout _jobStrip;
        private readonly DropDown _toolPicker;
        private readonly Button _browseButton;
        private readonly Panel _formHost;
        private readonly Label _validationSummary;
        private readonly Panel _validationPanel;
        private readonly Label _costLabel;
        private readonly AccentButton _generateButton;
        private readonly Label _status;
        /// <summary>
        /// Holds whichever body RefreshState chose. It is swapped, never stacked.
        /// </summary>
        private readonly Panel _bodyHost;
        /// <summary>
        /// Validation, token wall, cost and Generate live here, so the footer is shown only with
        /// the create body.
        /// </summary>
        private readonly Panel _footer;
        /// <summary>
        /// Holds the viewport capture expander. It is hidden when the open tool has no primary
        /// image field.
        /// </summary>
        private readonly Panel _captureHost;
        private readonly TokenWallCtaView _tokenWall;
        /// <summary>
        /// Built on first use and then reused, so the picker, the job strip and the form keep their
        /// state when RefreshState swaps bodies.
        /// </summary>
        private Control _createBody;
        private Control _signedOutBody;
        /// <summary>
        /// Form for the open tool. A successful SelectToolAsync replaces it, and a failed load
        /// leaves the previous one in place.
        /// </summary>
        private ToolForm _form;
        /// <summary>
        /// Null whenever the open form has no primary image field, so every use goes through a null
        /// check.
        /// </summary>
        private ViewportStripView _viewportStrip;
        /// <summary>
        /// Schema hash sent with cost previews and generation requests. While it is null, neither
        /// can go out.
        /// </summary>
        private string _toolFieldsHash;
        private ToolDetail _tool;
        /// <summary>
        /// Field values applied to the next form that is built. They come either from the form
        /// being replaced or from a reused job.
        /// </summary>
        private FormSnapshot _carryOver;
        /// <summary>
        /// Source for the newest cost preview. Each new preview cancels the one before it, so an
        /// older answer that arrives late is dropped rather than shown.
        /// </summary>
        private CancellationTokenSource _costRequest;
        /// <summary>
        /// Raised while code sets the picker's SelectedKey itself, so OnToolPicked does not treat
        /// that change as the user choosing a tool.
        /// </summary>
        private bool _suppressToolChange;
        /// <summary>
        /// True when the last cost preview answered that this run cannot go. It keeps Generate
        /// disabled even when every required field is filled.
        /// </summary>
        private bool _cannotRun;

        /// <summary>
        /// Builds every control once and wires session events, then draws the first state. Later
        /// state changes only swap content or toggle visibility.
        /// </summary>
        public CreateTabView(PanelSession session)
        {
            _session = session;
            _jobStrip = Column(4);

            // Stays disabled until RefreshToolPicker finds at least one tool to list.
            _toolPicker = new DropDown { Enabled = false };
            _toolPicker.SelectedIndexChanged += OnToolPicked;
            _browseButton = new Button { Text = "Browse..." };
            _browseButton.Click += (_, _) => OpenToolBrowser();
            _formHost = new Panel();
            _captureHost = new Panel { Visible = false };
            _validationSummary = new Label { TextColor = Theme.Warning, Wrap = WrapMode.Word };
            _validationPanel = new Panel { Visible = false, Padding = new Eto.Drawing.Padding(7), Content = _validationSummary };
            _tokenWall = new TokenWallCtaView();
            _costLabel = new Label { TextColor = Theme.Muted, Font = SystemFonts.Bold(8f) };
            _generateButton = new AccentButton { Text = "Generate", Enabled = false, Height = 34 };
            _generateButton.Click += (_, _) => Generate();
            _status = new Label { TextColor = Theme.Muted, Wrap = WrapMode.Word, Font = SystemFonts.Default(7.5f) };
            _bodyHost = new Panel();
            // Footer order from top to bottom: a divider rule, the validation message, the token
            // wall, the cost estimate, Generate, then the status line.
            _footer = new Panel
            {
                Visible = false,
                Content = new StackLayout
                {
                    Spacing = 0,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new Panel { Height = 1, BackgroundColor = Theme.Rule },
                        new Panel
                        {
                            Padding = new Eto.Drawing.Padding(9, 8, 9, 9),
                            Content = new StackLayout
                            {
                                Spacing = 6,
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                Items =
                                {
                                    _validationPanel,
                                    _tokenWall,
                                    new StackLayout
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        VerticalContentAlignment = VerticalAlignment.Center,
                                        Items = { new StackLayoutItem(_costLabel, expand: true) }
                                    },
                                    _generateButton,
                                    _status
                                }
                            }
                        }
                    }
                }
            };
            // The body scrolls and the footer does not, so Generate stays in view on a long form.
            Content = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(new Scrollable { Content = _bodyHost, ExpandContentWidth = true, Border = BorderType.None }, expand: true),
                    new StackLayoutItem(_footer, expand: false)
                }
            };

            // Job events arrive on whatever thread raised them, and OnJobChanged moves its work
            // onto the UI thread.
            _session.Jobs.JobChanged += OnJobChanged;
            // Lets the job queue ask for a fresh schema hash for a tool. The callback also updates
            // the cached hash when that tool is the one open.
            _session.Jobs.ToolFieldsHashRefresher = RefreshToolFieldsHashAsync;
            // The cost preview and the token wall answer for the billed account, so they are asked again.
            _session.AccountChanged += (_, _) => Application.Instance.AsyncInvoke(() => { RefreshState(); _ = RefreshCostAsync(); });
            // Requests from other views to use an image are moved onto the UI thread before they
            // touch the form.
            _session.UseAsInputRequested += (_, image) => Application.Instance.AsyncInvoke(() => UseAsInput(image));
            RefreshState();
        }

        /// <summary>Redraws everything from current session state. Cheap, so call it freely.</summary>
        public void RefreshState()
        {
            // The footer starts hidden and only the create branch shows it, so the resolving,
            // signed-out and blocked bodies never show Generate.
            _footer.Visible = false;

            // Checks run in priority order: a sign-in still being restored comes first, then being
            // signed out, then the team blocking access.
            if (_session.IsResolvingAccount)
            {
                _bodyHost.Content = BuildResolvingBody();
            }
            else if (!_session.IsSignedIn)
            {
                _bodyHost.Content = BuildSignedOutBody();
            }
            else if (_session.IsBlocked)
            {
                _bodyHost.Content = BuildBlockedBody();
            }
            else
            {
                _footer.Visible = true;
                // Only the create branch refreshes the picker and validation, because the other
                // bodies have no form to check.
                _createBody ??= BuildCreateBody();
                _bodyHost.Content = _createBody;
                RefreshToolPicker();
                RefreshValidation();
            }
        }

        /// <summary>
        /// Built fresh on each call. It only shows a spinner and text, so there is no state to keep
        /// between calls.
        /// </summary>
        private static Control BuildResolvingBody()
        {
            return new StackLayout
            {
                Padding = new Eto.Drawing.Padding(14),
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items =
                        {
                            new Spinner { Enabled = true, Size = new Eto.Drawing.Size(16, 16) },
                            new Label { Text = "Checking your MelvoVo sign-in..." }
                        }
                    },
                    new Label
                    {
                        Text = "This restores the session saved on this machine. It happens once per Rhino session.",
                        TextColor = Theme.Muted,
                        Font = SystemFonts.Default(7.5f),
                        Wrap = WrapMode.Word
                    }
                }
            };
        }

        /// <summary>
        /// Cached so the sign-in view is not rebuilt, and its SignedIn handler not wired again, on
        /// every refresh.
        /// </summary>
        private Control BuildSignedOutBody()
        {
            if (_signedOutBody is not null)
            {
                return _signedOutBody;
            }
            var view = new SignedOutView(
                _session,
                "Turn any Rhino viewport into a rendered image. Frame the view, say what you want, and generate without leaving Rhino.");
            // The returned task is not awaited. AfterSignInAsync reports its own failures in the
            // status line.
            view.SignedIn += (_, _) => AfterSignInAsync();
            _signedOutBody = view;
            return view;
        }

        /// <summary>
        /// Rebuilt on each call, so the two buttons below get fresh handlers each time the blocked
        /// state is shown.
        /// </summary>
        private Control BuildBlockedBody()
        {
            var retry = new Button { Text = "Retry" };
            retry.Click += async (_, _) =>
            {
                try
                {
                    // Reloads the account list, then raises AccountChanged. The constructor's
                    // handler then redraws this tab and asks for the cost again.
                    await RdSession.Instance.RefreshAccountsAsync(CancellationToken.None).ConfigureAwait(true);
                    _session.RaiseAccountChanged();
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine("MelvoVo: checking the team's access again failed. " + e.Message);
                }
            };
            var billPersonal = new Button { Text = "Bill to my account" };
            billPersonal.Click += async (_, _) =>
            {
                // Picks the first billing target marked personal. If there is none, the button
                // does nothing.
                var personal = _session.BillingTargets().FirstOrDefault(t => t.IsPersonal);
                if (personal is not null)
                {
                    await _session.SelectAccountAsync(personal.Id, CancellationToken.None).ConfigureAwait(true);
                }
            };

            return new StackLayout
            {
                Padding = new Eto.Drawing.Padding(14),
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label { Text = "Plugin access not granted", Font = SystemFonts.Bold(10f) },
                    new Label { Text = "Your team has not granted usage of this plugin. Reach out to your team admin to get permission.", Wrap = WrapMode.Word },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items = { new StackLayoutItem(retry, expand: true), new StackLayoutItem(billPersonal, expand: true) }
                    },
                    new Label
                    {
                        Text = "Library and Uploads stay open. Only Create is blocked, and only for this team.",
                        TextColor = Theme.Muted,
                        Font = SystemFonts.Default(7.5f),
                        Wrap = WrapMode.Word
                    }
                }
            };
        }

        /// <summary>
        /// Job rows sit above the tool picker, and the capture section sits between the picker and
        /// the generated form.
        /// </summary>
        private Control BuildCreateBody()
        {
            return new StackLayout
            {
                Padding = new Eto.Drawing.Padding(9),
                Spacing = 7,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _jobStrip,
                    new Label { Text = "Tool" },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Items = { new StackLayoutItem(_toolPicker, expand: true), _browseButton }
                    },
                    _captureHost,
                    _formHost
                }
            };
        }

        /// <summary>
        /// Runs the account refresh and the tool load inside the session's account-resolving step.
        /// A failure in either is shown in the status line instead of being thrown.
        /// </summary>
        public Task AfterSignInAsync()
        {
            return _session.ResolveAccountAsync(async () =>
            {
                try
                {
                    await RdSession.Instance.RefreshAccountsAsync(CancellationToken.None).ConfigureAwait(true);
                    await _session.LoadToolsAsync(CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception e)
                {
                    SetStatus("Could not load your account: " + e.Message);
                }
            });
        }

        /// <summary>Re-syncs the picker with the open tool when the tab is reopened.</summary>
        public void OnActivated()
        {
            // Nothing to re-sync until a tool has loaded.
            if (_tool is null)
            {
                return;
            }
            // If the picker already shows the open tool, setting it again would only raise another
            // selection event.
            if (string.Equals(_toolPicker.SelectedKey, _tool.Id, StringComparison.Ordinal))
            {
                return;
            }
            // The flag stops OnToolPicked from loading the same tool a second time. The finally
            // block clears it even if setting the key throws.
            _suppressToolChange = true;
            try
            {
                _toolPicker.SelectedKey = _tool.Id;
            }
            finally
            {
                _suppressToolChange = false;
            }
        }

        /// <summary>
        /// Lists recent tools first, in recent order, then the rest in session order, skipping ids
        /// already listed. For example, tools A, B, C with recent ids [C, X], where X is unknown,
        /// give C, A, B. The current selection is kept if that tool still exists; otherwise the
        /// first entry is selected and loaded.
        /// </summary>
        private void RefreshToolPicker()
        {
            var loadFirst = false;
            _suppressToolChange = true;
            try
            {
                var current = _toolPicker.SelectedKey;
                _toolPicker.Items.Clear();
                var recent = _session.RecentToolIds
                    .Select(id => _session.Tools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal)))
                    .Where(t => t is not null)
                    .Select(t => t!)
                    .ToList();
                // Filters on id, so a recent tool is never listed twice.
                var rest = _session.Tools.Where(t => recent.All(r => !string.Equals(r.Id, t.Id, StringComparison.Ordinal)));
                foreach (var tool in recent.Concat(rest))
                {
                    _toolPicker.Items.Add(tool.Name, tool.Id);
                }
                _toolPicker.Enabled = _toolPicker.Items.Count > 0;
                // With no tools the picker stays empty and disabled, and no load is started.
                if (_toolPicker.Items.Count == 0)
                {
                    return;
                }

                var currentStillPresent = current is not null
                    && _session.Tools.Any(t => string.Equals(t.Id, current, StringComparison.Ordinal));
                loadFirst = !currentStillPresent;
                _toolPicker.SelectedKey = currentStillPresent ? current : _toolPicker.Items[0].Key;
            }
            finally
            {
                _suppressToolChange = false;
            }
            // Loads when no tool is open yet or when the previous selection vanished from the
            // list. If the current pick is still present, nothing reloads.
            if (_toolPicker.SelectedKey is not null && (_tool is null || loadFirst))
            {
                _ = SelectToolAsync(_toolPicker.SelectedKey);
            }
        }

        /// <summary>
        /// Ignores picker changes made by code, empty keys, and a reselection of the tool that is
        /// already open.
        /// </summary>
        private void OnToolPicked(object? sender, EventArgs e)
        {
            if (_suppressToolChange)
            {
                return;
            }
            var id = _toolPicker.SelectedKey;
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }
            if (string.Equals(id, _tool?.Id, StringComparison.Ordinal))
            {
                return;
            }
            _ = SelectToolAsync(id);
        }

        /// <summary>
        /// Does nothing when no tools are loaded, or when the dialog returns no pick.
        /// </summary>
        private void OpenToolBrowser()
        {
            if (_session.Tools.Count == 0)
            {
                return;
            }
            var picked = new ToolBrowserDialog(_session).ShowModal(this);
            if (picked is null)
            {
                return;
            }
            _suppressToolChange = true;
            _toolPicker.SelectedKey = picked.Id;
            _suppressToolChange = false;
            _ = SelectToolAsync(picked.Id);
        }

        /// <summary>
        /// Loads a tool's schema and builds its form. Values come from restore when it is given,
        /// otherwise from the form being replaced. Generate stays disabled until OnFormChanged
        /// re-checks the new form at the end.
        /// </summary>
        private async Task SelectToolAsync(string toolId, FormSnapshot? restore = null)
        {
            try
            {
                SetStatus("Loading the tool...");
                _generateButton.Enabled = false;
                // A snapshot passed in, for example from ReuseInputs, wins over the current form's
                // values.
                _carryOver = restore ?? _form?.Snapshot();
                var tool = await _session.Client.GetToolAsync(toolId, CancellationToken.None).ConfigureAwait(true);
                _tool = tool;
                _toolFieldsHash = tool.ToolFieldsHash;

                var form = new ToolForm(tool);
                form.Changed += (_, _) => OnFormChanged();
                form.ThumbnailNeeded += OnFormThumbnailNeeded;
                form.OutputSizeChanged += (_, _) => _viewportStrip?.RequestCapture();
                var built = form.Build();
                // _form must be set before AttachViewportStrip, which reads it to find the image
                // fields and the primary field.
                _form = form;
                _formHost.Content = built;
                AttachViewportStrip();
                // Values are applied after the strip is attached, so image fields are already
                // wired when restored images land in them.
                if (_carryOver is not null)
                {
                    form.Apply(_carryOver);
                }
                var primary = form.PrimaryImageField;
                // A required primary image field that is still empty gets the current viewport
                // frame automatically. That frame is not mirrored to Uploads.
                if (primary is not null && primary.Field.Required && primary.IsEmpty)
                {
                    CaptureInto(primary, mirrorToUploads: false);
                }
                _session.NoteToolUsed(toolId);
                // NoteToolUsed changes the recent order, so the picker is rebuilt. Because _tool
                // is already set and the id is present, this does not load the tool again.
                RefreshToolPicker();
                SetStatus(string.Empty);
                _viewportStrip?.RequestCapture();
                OnFormChanged();
            }
            catch (Exception e)
            {
                _tool = null;
                _toolFieldsHash = null;
                SetStatus("Could not load the tool: " + e.Message);
                RhinoApp.WriteLine($"MelvoVo: loading tool {toolId} failed. {e}");
            }
        }

        /// <summary>
        /// Returns the tool's current schema hash, or null on any failure including cancellation.
        /// The cached hash changes only when that tool is still the open one.
        /// </summary>
        private async Task<string?> RefreshToolFieldsHashAsync(string toolId, CancellationToken ct)
        {
            try
            {
                var tool = await _session.Client.GetToolAsync(toolId, ct).ConfigureAwait(false);
                if (string.Equals(toolId, _tool?.Id, StringComparison.Ordinal))
                {
                    _toolFieldsHash = tool.ToolFieldsHash;
                }
                return tool.ToolFieldsHash;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Event handler for the form's image thumbnails. Items with no URL, and fetches that
        /// return no image, are skipped. On success the image is set and the form host is redrawn.
        /// </summary>
        private async void OnFormThumbnailNeeded(object? sender, ThumbnailItem item)
        {
            if (string.IsNullOrWhiteSpace(item.ImageUrl))
            {
                return;
            }
            var image = await _session.Thumbnails.GetAsync(item.Key, item.ImageUrl!, CancellationToken.None).ConfigureAwait(true);
            if (image is null)
            {
                return;
            }
            item.Image = image;
            _formHost.Invalidate();
        }

        /// <summary>
        /// Clears the old strip, then wires view, capture and source requests on every image field
        /// of the new form. The capture section is built only when there is a primary image field.
        /// </summary>
        private void AttachViewportStrip()
        {
            _viewportStrip = null;
            if (_form is null)
            {
                return;
            }
            foreach (var imageField in _form.ImageFields)
            {
                imageField.SourceRequested += (s, request) => AddImageFrom((ImageFieldView)s!, request);
                imageField.ViewRequested += (_, image) => new ImagePreviewWindow(_session, image).Show();
                imageField.CaptureRequested += (s, _) => CaptureInto((ImageFieldView)s!);
            }
            var primary = _form.PrimaryImageField;
            if (primary is null)
            {
                _captureHost.Visible = false;
                _captureHost.Content = null;
                return;
            }
            var strip = new ViewportStripView
            {
                ResolveTargetSize = (width, height) => _form?.ResolveOutputSize(width, height),
                // A second Capture button under a second field would say the same thing twice.
                ShowCaptureButton = _form.ImageFields.Count == 1,
            };
            // Records the capture size on the form, then re-checks the form and asks for a new
            // cost estimate.
            strip.Captured += (_, capture) =>
            {
                _form?.SetCaptureSize(capture.Width, capture.Height);
                OnFormChanged();
            };
            // Pinning always targets the primary field and, by default, mirrors the image to
            // Uploads.
            strip.Pinned += (_, _) => CaptureInto(primary);
            strip.PreviewViewRequested += (_, capture) =>
            {
                // Carry the same name the panel would give it, so its window title
                // already reads as the file that will reach Uploads.
                var image = InputImage.FromCapture(
                    capture,
                    ViewportCapture.BuildCaptureFileName(RhinoDoc.ActiveDoc, DateTime.UtcNow));
                new ImagePreviewWindow(_session, image).Show();
            };
            strip.CaptureFailed += (_, message) => SetStatus(message);
            // Drops the preview and the form's recorded capture size, reports the message, then
            // re-checks the form.
            strip.CaptureCleared += (_, message) =>
            {
                strip.ClearPreview();
                _form?.ClearCaptureSize();
                SetStatus(message);
                OnFormChanged();
            };
            // Expanded by default only because the setting survived restarts;
            // either way it is the user's toggle.
            var section = new Expander { Header = new Label { Text = "Viewport capture" }, Expanded = PluginSettings.ShowCapturePreview, Content = strip };
            // Saves the toggle to settings. The strip captures live only while expanded and takes
            // a fresh frame when it opens.
            section.ExpandedChanged += (_, _) =>
            {
                PluginSettings.ShowCapturePreview = section.Expanded;
                strip.Live = section.Expanded;
                if (section.Expanded)
                {
                    strip.RequestCapture();
                }
            };
            // Live capture starts matched to the saved expanded state.
            strip.Live = section.Expanded;
            _captureHost.Content = section;
            _captureHost.Visible = true;
            _viewportStrip = strip;
        }

        /// <summary>Pins the strip's most recent view into the chosen field as a new image.</summary>
        private void CaptureInto(ImageFieldView field, bool mirrorToUploads = true)
        {
            // Does nothing when there is no strip or when the strip has no frame to give.
            var capture = _viewportStrip?.FrameToPin();
            if (capture is null)
            {
                return;
            }
            PinCapture(field, capture, mirrorToUploads);
            OnFormChanged();
        }

        /// <summary>
        /// Names the image from the active Rhino document and the current UTC time, adds it to the
        /// field, and reports the source and size. Mirroring is started but not awaited.
        /// </summary>
        private void PinCapture(ImageFieldView field, ViewportCapture.CapturedView capture, bool mirrorToUploads)
        {
            var image = InputImage.FromCapture(
                capture,
                ViewportCapture.BuildCaptureFileName(Rhino.RhinoDoc.ActiveDoc, DateTime.UtcNow));
            field.Add(image);
            SetStatus($"Captured {capture.SourceLabel} at {capture.Width} x {capture.Height}.");
            if (mirrorToUploads)
            {
                _ = _session.MirrorCaptureToUploadsAsync(image);
            }
        }

        /// <summary>
        /// Capture and disk requests are handled here. Any other request opens the asset picker:
        /// the Uploads request browses Uploads, and every other value browses the Library.
        /// </summary>
        private void AddImageFrom(ImageFieldView field, ImageSourceRequest request)
        {
            switch (request)
            {
                case ImageSourceRequest.Capture:
                    CaptureInto(field);
                    break;
                case ImageSourceRequest.Disk:
                    // Multiple files can be chosen only when the field holds a list.
                    var dialog = new OpenFileDialog { Title = "Add an image", MultiSelect = field.IsList };
                    dialog.Filters.Add(new FileFilter("Images", new[] { ".png", ".jpg", ".jpeg", ".webp" }));
                    if (dialog.ShowDialog(this) == DialogResult.Ok)
                    {
                        foreach (var file in dialog.Filenames)
                        {
                            // Each file is read on its own, so one unreadable file does not stop
                            // the others. The status line ends up showing the last failure.
                            try
                            {
                                field.Add(InputImage.FromFile(file));
                            }
                            catch (Exception e)
                            {
                                SetStatus("Could not read " + Path.GetFileName(file) + ": " + e.Message);
                            }
                        }
                    }
                    break;
                default:
                    var pickerSource = request == ImageSourceRequest.Uploads ? AssetSource.Uploads : AssetSource.Library;
                    var picked = new AssetPickerDialog(_session, pickerSource).ShowModal(this);
                    if (picked is not null)
                    {
                        field.Add(picked);
                    }
                    break;
            }
        }

        /// <summary>Loads a run's exact inputs back into the form, switching tools if that is what it takes.</summary>
        public void ReuseInputs(GenerationJob job)
        {
            // A job without a recorded form snapshot cannot be replayed.
            if (job.FormState is not FormSnapshot snapshot)
            {
                SetStatus("This run's inputs were not recorded, so they cannot be reused.");
                return;
            }
            // Same tool with a form already built: values are applied in place. Otherwise the
            // picker is switched quietly and the tool is loaded with the snapshot as its restore
            // values.
            if (string.Equals(job.ToolId, _tool?.Id, StringComparison.Ordinal) && _form is not null)
            {
                _form.Apply(snapshot);
                OnFormChanged();
                SetStatus("Filled in from " + job.ToolName + ".");
            }
            else
            {
                _suppressToolChange = true;
                _toolPicker.SelectedKey = job.ToolId;
                _suppressToolChange = false;
                _ = SelectToolAsync(job.ToolId, snapshot);
            }
        }

        /// <summary>Puts an image into an empty matching field, falling back to the primary one.</summary>
        public void UseAsInput(InputImage image)
        {
            // The first empty image field wins. If every field is full, the image goes to the
            // primary field. A form with no image fields, or no form at all, gets a status message
            // instead.
            var target = _form?.ImageFields.FirstOrDefault(f => f.IsEmpty) ?? _form?.PrimaryImageField;
            if (target is null)
            {
                SetStatus("This tool takes no image input.");
                return;
            }
            target.Add(image);
            OnFormChanged();
        }

        /// <summary>
        /// Runs after any change to form values or images. The validation step is synchronous,
        /// while the cost request runs without being awaited.
        /// </summary>
        private void OnFormChanged()
        {
            RefreshValidation();
            _ = RefreshCostAsync();
        }

        /// <summary>
        /// Generate is enabled only when no required field is empty, a tool is loaded, the job
        /// queue is not at capacity and the token wall is hidden. For example, missing [Prompt,
        /// Image] shows "2 required fields are empty: Prompt, Image."
        /// </summary>
        private void RefreshValidation()
        {
            if (_form is null)
            {
                _generateButton.Enabled = false;
                return;
            }
            _form.ApplyValidationStyling();
            var missing = _form.MissingRequiredLabels();
            // When fields are missing, the missing-field message replaces any message from the
            // cost preview.
            if (missing.Count == 0 && _cannotRun)
            {
                // The cost preview said this run cannot go; its message or wall stays as shown.
                _generateButton.Enabled = false;
                return;
            }
            _validationPanel.Visible = missing.Count > 0;
            if (missing.Count > 0)
            {
                var list = string.Join(", ", missing);
                _validationSummary.Text = missing.Count == 1
                    ? "1 required field is empty: " + list + "."
                    : $"{missing.Count} required fields are empty: {list}.";
            }
            _generateButton.Enabled = missing.Count == 0 && _tool is not null && !_session.Jobs.AtCapacity && !_tokenWall.Visible;
        }

        /// <summary>
        /// Requests a price for one run from the current values, with file entries removed. Only
        /// the newest request may update the label, the wall and Generate.
        /// </summary>
        private async Task RefreshCostAsync()
        {
            if (_form is null || _tool is null || _toolFieldsHash is null)
            {
                return;
            }
            _costRequest?.Cancel();
            var cts = new CancellationTokenSource();
            _costRequest = cts;
            var ct = cts.Token;
            try
            {
                var files = new List<GenerateFile>();
                var inputs = StripFileReferences(_form.CollectValues(files));
                var preview = await _session.Client.PreviewCostAsync(_tool.Id, _toolFieldsHash, inputs, 1, ct).ConfigureAwait(true);
                // An older request can finish after a newer one has started. Its cancelled token
                // shows it is stale, so its answer is ignored.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                _cannotRun = !preview.CanRun;
                // Formatted with group separators for the user's culture; for example, 12500 shows
                // as "12,500" in English (US).
                _costLabel.Text = "Estimated cost: " + preview.TotalTokens.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " tokens";
                if (preview.CanRun)
                {
                    // Hides the wall, then re-checks validation now that _cannotRun is false.
                    _tokenWall.Show(null);
                    RefreshValidation();
                }
                else
                {
                    _generateButton.Enabled = false;
                    ShowTokenWall(preview.BlockingReason?.Code, preview.BlockingReason?.Message);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                _costLabel.Text = string.Empty;
            }
        }

        /// <summary>
        /// Builds the wall input from the signed-in user and the selected account. With no user,
        /// the email counts as verified. The account kind is TEAM only when the account says so.
        /// Top-up tokens are passed only when a top-up is available. If no call to action resolves,
        /// the wall is hidden and the plain message, when present, goes in the validation panel.
        /// </summary>
        private void ShowTokenWall(string? blockCode, string? message)
        {
            var user = RdSession.Instance.CurrentUser;
            var account = RdSession.Instance.SelectedAccount;
            var input = new TokenWallInput
            {
                EmailVerified = user?.EmailVerified ?? true,
                AccountKind = account?.IsTeam == true ? "TEAM" : "PERSONAL",
                BlockCode = blockCode,
                TopUpTokens = user?.TopUp?.Available == true ? user.TopUp.Tokens : null,
                Surface = RdSession.Host.SurfaceTag,
            };
            var cta = TokenWallCtaResolver.Resolve(input);
            _tokenWall.Show(cta);
            // A call to action replaces the validation message, so the two are never shown
            // together.
            if (cta is not null)
            {
                _generateButton.Enabled = false;
                _validationPanel.Visible = false;
                return;
            }
            _validationPanel.Visible = !string.IsNullOrWhiteSpace(message);
            _validationSummary.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Previews cannot ship file handles, so entries holding them are dropped.
        /// </summary>
        private static IDictionary<string, object?> StripFileReferences(IDictionary<string, object?> inputs)
        {
            // Drops every entry that is a multipart value, or a list holding at least one. For
            // example, {prompt: "a", image: {kind: MULTIPART}} becomes {prompt: "a"}.
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var pair in inputs)
            {
                if (IsMultipart(pair.Value))
                {
                    continue;
                }
                if (pair.Value is IEnumerable<object?> list && list.Any(IsMultipart))
                {
                    continue;
                }
                result[pair.Key] = pair.Value;
            }
            return result;
        }

        /// <summary>
        /// Matches only a dictionary whose "kind" value is the string MULTIPART, compared with
        /// exact case.
        /// </summary>
        private static bool IsMultipart(object? value)
        {
            return value is IDictionary<string, object?> dictionary
                && dictionary.TryGetValue("kind", out var kind)
                && string.Equals(kind as string, "MULTIPART", StringComparison.Ordinal);
        }

        /// <summary>
        /// Collects values and their file list, submits one run, then attaches the settings summary
        /// and the form snapshot to the job. Any failure goes to the status line and the Rhino
        /// command line.
        /// </summary>
        private void Generate()
        {
            if (_form is null || _tool is null || _toolFieldsHash is null)
            {
                return;
            }
            if (_session.Jobs.AtCapacity)
            {
                SetStatus("Ten runs are already in flight. Wait for one to finish.");
                return;
            }
            try
            {
                var files = new List<GenerateFile>();
                // CollectValues fills files as it walks the form. That list goes with the request,
                // unlike in the cost preview.
                var inputs = _form.CollectValues(files);
                var request = new GenerationRequest(_tool.Id, _tool.Name, _toolFieldsHash, inputs, files, 1) { InputPreview = _form.PrimaryImageField?.PrimaryImage?.Preview, FromPanel = true };
                var job = _session.Jobs.Submit(request);
                job.Settings = _form.DescribeSettings();
                MirrorSubmittedCaptures();
                // The snapshot stored here is what ReuseInputs applies later.
                job.FormState = _form.Snapshot();
                SetStatus("Running in the background. Keep modelling: the result appears in Library under This session.");
            }
            catch (Exception e)
            {
                SetStatus("Could not start the run: " + e.Message);
                RhinoApp.WriteLine($"MelvoVo: submit failed. {e}");
            }
        }

        /// <summary>
        /// Passes every image in every image field to the session's mirror call without awaiting.
        /// Which images actually reach Uploads is decided there.
        /// </summary>
        private void MirrorSubmittedCaptures()
        {
            if (_form is null)
            {
                return;
            }
            foreach (var field in _form.ImageFields)
            {
                foreach (var image in field.Images)
                {
                    _ = _session.MirrorCaptureToUploadsAsync(image);
                }
            }
        }

        /// <summary>
        /// Moves to the UI thread, rebuilds every job row and re-checks Generate, since a change in
        /// job count can free or fill capacity. A failure that carries a block code also brings up
        /// the token wall.
        /// </summary>
        private void OnJobChanged(object? sender, GenerationJob job)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                RebuildJobStrip();
                RefreshValidation();
                if (job.State == JobState.Failed && !string.IsNullOrWhiteSpace(job.BlockCode))
                {
                    ShowTokenWall(job.BlockCode, job.Message);
                }
            });
        }

        /// <summary>
        /// Rows are rebuilt from scratch, so each row's buttons always match its job's current
        /// state.
        /// </summary>
        private void RebuildJobStrip()
        {
            _jobStrip.Items.Clear();
            foreach (var job in _session.Jobs.Jobs)
            {
                _jobStrip.Items.Add(BuildJobRow(job));
            }
        }

        /// <summary>
        /// Progress spins while a job is submitting or running and is hidden in every other state.
        /// Any state without its own case falls through to the stopped-watching row, which has only
        /// Dismiss.
        /// </summary>
        private Control BuildJobRow(GenerationJob job)
        {
            var message = new Label { Font = SystemFonts.Default(7.5f), Wrap = WrapMode.Word };
            var progress = new ProgressBar { Indeterminate = true };
            var actions = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4 };

            switch (job.State)
            {
                case JobState.Submitting:
                    message.Text = job.ToolName + ": submitting";
                    actions.Items.Add(StopWatchingButton(job));
                    break;
                case JobState.Running:
                    message.Text = job.ToolName + ": running " + Clock(job.Elapsed) + TypicalSuffix(job);
                    actions.Items.Add(StopWatchingButton(job));
                    break;
                case JobState.Succeeded:
                    progress.Indeterminate = false;
                    progress.Visible = false;
                    message.Text = job.TokensCharged is { } charged
                        ? job.ToolName + ": done, " + charged.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " tokens"
                        : job.ToolName + ": done";
                    var view = new Button { Text = "View" };
                    view.ToolTip = "Open the result with its settings and actions.";
                    view.Click += (_, _) => OpenResult(job);
                    actions.Items.Add(view);
                    // Insert appears only when the finished run has a result that can be inserted.
                    if (InsertableResult(job) is not null)
                    {
                        var insert = new Button { Text = "Insert" };
                        insert.ToolTip = "Place this model in the open Rhino document.";
                        insert.Click += (_, _) => _ = InsertResultAsync(job);
                        actions.Items.Add(insert);
                    }
                    actions.Items.Add(DismissButton(job));
                    break;
                case JobState.Failed:
                    progress.Indeterminate = false;
                    progress.Visible = false;
                    message.Text = job.ToolName + ": " + job.Message;
                    message.TextColor = Theme.Warning;
                    // Retry needs the original request. A job that no longer holds it offers only
                    // Copy details and Dismiss.
                    if (job.Request is not null)
                    {
                        var retry = new Button { Text = "Retry" };
                        retry.ToolTip = "Submit the same run again.";
                        retry.Click += (_, _) => _session.Jobs.Retry(job);
                        actions.Items.Add(retry);
                    }
                    var copy = new Button { Text = "Copy details" };
                    copy.ToolTip = "Copy the error and request id.";
                    copy.Click += (_, _) =>
                    {
                        // Copies ids, the code and message, the start time in round-trip format,
                        // and the shape of each input, but not the full values.
                        Clipboard.Instance.Text = string.Join(Environment.NewLine, new[]
                        {
                            "MelvoVo Rhino generation failure",
                            "tool: " + job.ToolName + " (" + job.ToolId + ")",
                            "request_id: " + (job.RequestId ?? "(none)"),
                            "code: " + (job.BlockCode ?? "(none)"),
                            "message: " + job.Message,
                            "started: " + job.StartedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                            "inputs sent:",
                            DescribeSubmittedInputs(job)
                        });
                        SetStatus("Failure details copied to the clipboard.");
                    };
                    actions.Items.Add(copy);
                    actions.Items.Add(DismissButton(job));
                    break;
                default:
                    progress.Indeterminate = false;
                    progress.Visible = false;
                    message.Text = job.ToolName + ": stopped watching. The run continues, but this panel will not collect it.";
                    actions.Items.Add(DismissButton(job));
                    break;
            }

            var thumb = new ImageSlot { Width = 46, Height = 36, Image = job.InputPreview, ShowRemove = false, ShowView = false, EmptyText = string.Empty };
            return new Panel
            {
                Padding = new Eto.Drawing.Padding(6),
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        thumb,
                        new StackLayoutItem(new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            Spacing = 3,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Items = { message, progress }
                        }, expand: true),
                        actions
                    }
                }
            };
        }

        /// <summary>
        /// Stops following the run and removes its row. The run keeps going elsewhere.
        /// </summary>
        private Button StopWatchingButton(GenerationJob job)
        {
            var button = new Button { Text = "Stop watching" };
            button.ToolTip = "The run keeps going and is still billed. It cannot be cancelled, and this panel will lose track of the result.";
            button.Click += (_, _) =>
            {
                job.StopWatching();
                _session.Jobs.Remove(job);
            };
            return button;
        }

        private Button DismissButton(GenerationJob job)
        {
            var button = new Button { Text = "Dismiss" };
            button.Click += (_, _) => _session.Jobs.Remove(job);
            return button;
        }

        /// <summary>
        /// Under an hour the hours are left out; for example, 75 seconds shows as 1:15 and 3725
        /// seconds as 1:02:05.
        /// </summary>
        private static string Clock(TimeSpan elapsed)
        {
            return elapsed.TotalHours >= 1
                ? elapsed.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
                : elapsed.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds a hint only when the estimate is above zero; for example, 45 gives " (usually about
        /// 45s)".
        /// </summary>
        private static string TypicalSuffix(GenerationJob job)
        {
            return job.EstimatedSeconds is > 0
                ? " (usually about " + job.EstimatedSeconds + "s)"
                : string.Empty;
        }

        /// <summary>
        /// Lists each input key with the shape of its value, plus the file count. When the job no
        /// longer holds its request, it says so instead.
        /// </summary>
        private static string DescribeSubmittedInputs(GenerationJob job)
        {
            if (job.Request is not GenerationRequest request)
            {
                return "  (no longer held)";
            }
            var lines = new List<string>();
            foreach (var pair in request.Inputs)
            {
                lines.Add("  " + pair.Key + " = " + DescribeShape(pair.Value));
            }
            lines.Add("  files: " + request.Files.Count);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Describes a value without dumping it. Strings show their length and at most 40
        /// characters. Dictionaries are described key by key. Lists show their count and the shape
        /// of their first item only. Strings are matched before lists, so a string is never treated
        /// as a sequence.
        /// </summary>
        private static string DescribeShape(object? value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "string(" + text.Length + ") \"" + (text.Length > 40 ? text[..40] + "..." : text) + "\"";
                case bool flag:
                    return "bool " + flag;
                case IDictionary<string, object?> dictionary:
                    return "{ " + string.Join(", ", dictionary.Select(kv => kv.Key + ": " + DescribeShape(kv.Value))) + " }";
                case IEnumerable<object?> items:
                    var list = items.ToList();
                    return "[" + list.Count + "] " + (list.Count > 0 ? DescribeShape(list[0]) : string.Empty);
                default:
                    return value.GetType().Name + " " + value;
            }
        }

        /// <summary>
        /// Does nothing for a run with no outputs, or with no matching session result.
        /// </summary>
        private void OpenResult(GenerationJob job)
        {
            if (job.OutputCount == 0)
            {
                return;
            }
            var result = _session.SessionResults.FirstOrDefault(r => r.Job == job);
            if (result is not null)
            {
                _session.RequestViewResult(result);
            }
        }

        /// <summary>Null when the result has no document-safe copy, so the button never has to lie.</summary>
        private SessionResult? InsertableResult(GenerationJob job)
        {
            // A run with no outputs never looks up a session result.
            if (job.OutputCount == 0)
            {
                return null;
            }
            var result = _session.SessionResults.FirstOrDefault(r => r.Job == job);
            return result is { IsInsertable: true } ? result : null;
        }

        /// <summary>
        /// Checks insertability again at click time rather than trusting the button. Progress and
        /// errors from the insert come back through SetStatus.
        /// </summary>
        private Task InsertResultAsync(GenerationJob job)
        {
            var result = InsertableResult(job);
            return result is null
                ? Task.CompletedTask
                : _session.InsertIntoDocumentAsync(result, SetStatus);
        }

        /// <summary>
        /// Vertical stack whose children stretch to the full width.
        /// </summary>
        private static StackLayout Column(int spacing)
        {
            return new StackLayout { Orientation = Orientation.Vertical, Spacing = spacing, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        }

        /// <summary>
        /// Posts the text change to the UI thread, so continuations that are not on the UI thread
        /// can still report status.
        /// </summary>
        private void SetStatus(string message)
        {
            Application.Instance.AsyncInvoke(() => _status.Text = message);
        }
    }
}
