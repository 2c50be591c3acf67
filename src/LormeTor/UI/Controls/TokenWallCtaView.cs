using Eto.Drawing;
using Eto.Forms;
using MelvoVo.PluginCore.Auth;
using MelvoVo.PluginCore.TokenWall;

namespace LormeTor.UI.Controls
{
    /// <summary>
    /// What to do when a run is refused for tokens or an unverified email: the resolved headline and
    /// its primary and secondary actions, each opening its page in the browser. Hidden when there is none.
    /// </summary>
    internal sealed class TokenWallCtaView : Panel
    {
        private readonly Label _headline;
        private readonly AccentButton _primary;
        private readonly Button _secondary;
        private TokenWallCta? _cta;

        public TokenWallCtaView()
        {
            Visible = false;
            Padding = new Padding(7);

            _headline = new Label { Font = SystemFonts.Bold(8.5f), Wrap = WrapMode.Word };
            _primary = new AccentButton();
            // The action is read at click time, so the buttons always follow the latest Show.
            _primary.Click += (_, _) => Open(_cta?.Primary);
            _secondary = new Button();
            _secondary.Click += (_, _) => Open(_cta?.Secondary);

            Content = new StackLayout
            {
                Spacing = 5,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { _headline, _primary, _secondary },
            };
        }

        /// <summary>Shows this call to action, or hides the view when it is null.</summary>
        public void Show(TokenWallCta? cta)
        {
            _cta = cta;
            // Visibility is set before the early return, so Show(null) hides the view and leaves
            // the old texts in place unseen.
            Visible = cta is not null;
            if (cta is null)
            {
                return;
            }

            _headline.Text = cta.Headline;
            _primary.Text = cta.Primary?.Label ?? string.Empty;
            _primary.Visible = cta.Primary is not null;
            _secondary.Text = cta.Secondary?.Label ?? string.Empty;
            _secondary.Visible = cta.Secondary is not null;
        }

        private static void Open(TokenWallCtaAction? action)
        {
            // A missing action or a blank URL does nothing. A non-blank URL implies the action is
            // non-null, which the ! relies on.
            if (!string.IsNullOrWhiteSpace(action?.Url))
            {
                RdSession.OpenUrl(action!.Url);
            }
        }
    }
}
