/*
 * Builds a scrolling column with the header, the offer text, a hidden user code, a hidden waiting
 * row and two buttons that run the same device sign-in flow with different intents. While sign-in
 * runs, the buttons are disabled and the waiting row is shown. A progress callback, posted to the
 * UI thread, reveals the user code and replaces the message. Success hides the code and raises
 * SignedIn; failure puts the error in the message in a warning colour and writes it to the Rhino
 * command line. Word-wrapped labels are tracked so their width can follow the control's width.
 */
using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Auth;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LormeTor.UI.Controls
{
    /// <summary>
    /// Shown until there is a session: explains the offer and starts device sign-in or registration in the browser.
    /// </summary>
    internal sealed class SignedOutView : Panel
    {
        readonly PanelSession _session;
        /// <summary>
        /// Every label made through Wrapping, so ResizeText can resize them together.
        /// </summary>
        readonly List<Label> _wrapping = new();
        readonly Label _code;
        readonly Label _message;
        readonly Button _signIn;
        readonly Button _createAccount;
        readonly Spinner _waiting;
        readonly StackLayout _waitingRow;

        // Wrapping labels get an explicit width, never narrower than this, so the text column stays readable.
        const int MinimumTextWidth = 200;

        public SignedOutView(PanelSession session, string valueProp)
        {
            _session = session;
            _message = Wrapping(valueProp, TextAlignment.Center);
            _code = new Label { Visible = false, Font = SystemFonts.Bold(20), TextAlignment = TextAlignment.Center };
            _waiting = new Spinner { Size = new Size(14, 14) };
            _waitingRow = new StackLayout
            {
                Visible = false,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _waiting, new Label { Text = "Waiting for approval...", TextColor = Theme.Muted } }
            };
            _signIn = new Button { Text = "Sign in" };
            // The handler does not await the task; StartAsync catches sign-in exceptions itself
            // and shows them in the message.
            _signIn.Click += (_, _) => StartAsync(SignInIntent.SignIn);
            _createAccount = new Button { Text = "Create a free account" };
            _createAccount.Click += (_, _) => StartAsync(SignInIntent.SignUp);

            // Word-wrapped labels need an explicit width to wrap to, so it is recomputed each time
            // the control resizes.
            SizeChanged += (_, _) => ResizeText();

            Content = new Scrollable
            {
                ExpandContentWidth = true,
                Border = BorderType.None,
                Content = new StackLayout
                {
                    Padding = new Padding(10),
                    Spacing = 9,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new BrandHeader { Height = 78 },
                        _message,
                        Wrapping("A free account comes with daily tokens, so you can try it before you pay for anything.",
                            TextAlignment.Center, muted: true),
                        _code,
                        _waitingRow,
                        _signIn,
                        _createAccount,
                        Wrapping("Both open app.studio.example in your browser to approve this device.",
                            TextAlignment.Center, muted: true)
                    }
                }
            };
        }

        public event EventHandler SignedIn;

        Label Wrapping(string text, TextAlignment alignment, bool muted = false)
        {
            var label = new Label { Text = text, Wrap = WrapMode.Word, TextAlignment = alignment };
            // Starts at the minimum until the first resize sets the real width.
            label.Width = MinimumTextWidth;
            if (muted)
            {
                label.TextColor = Theme.Muted;
                label.Font = SystemFonts.Default(7.5f);
            }
            _wrapping.Add(label);
            return label;
        }

        void ResizeText()
        {
            // The 26 covers the 10-pixel padding on each side and 6 more; for example, a 300-wide
            // control gives 274, while a 150-wide one stays at 200.
            var width = Math.Max(MinimumTextWidth, Width - 26);
            foreach (var label in _wrapping) label.Width = width;
        }

        async Task StartAsync(SignInIntent intent)
        {
            SetBusy(true);
            try
            {
                // The report handler posts its work to the UI thread with AsyncInvoke before it
                // touches the labels.
                var progress = new Progress<DeviceSignInPrompt>(p =>
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _code.Text = p.UserCode;
                        _code.Visible = true;
                        _message.Text = "Check this code matches the one in your browser, then approve it there.";
                    }));

                // ConfigureAwait(true) resumes on the captured context, so the code after the
                // await, including catch and finally, updates controls from the thread that
                // started it.
                await RdSession.Instance.SignInAsync(progress, intent).ConfigureAwait(true);
                _code.Visible = false;
                SignedIn?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _code.Visible = false;
                // A failure replaces the message text and colour; the full exception, not only its
                // message, goes to the Rhino command line.
                _message.Text = $"Sign in failed: {ex.Message}";
                _message.TextColor = Theme.Warning;
                Rhino.RhinoApp.WriteLine($"MelvoVo: sign-in failed. {ex}");
            }
            finally
            {
                // Runs after success and failure alike, so the buttons come back on either way.
                SetBusy(false);
            }
        }

        void SetBusy(bool busy)
        {
            _signIn.Enabled = !busy;
            _createAccount.Enabled = !busy;
            // The spinner is enabled only while busy, and its row is shown only then.
            _waiting.Enabled = busy;
            _waitingRow.Visible = busy;
        }
    }
}
