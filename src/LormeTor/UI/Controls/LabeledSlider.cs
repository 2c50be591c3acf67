/*
 * Turns an integer slider into an editor for a real-valued setting on a fixed grid: the slider
 * holds a tick count, and the value is min plus ticks times step. A label beside it shows the
 * value at the step's precision. Clicking the label swaps it for a text box where an exact number
 * can be typed; Enter or losing focus commits it, and Escape discards it. Writes to Value from
 * code do not raise ValueChanged, while slider moves and committed typing do.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Globalization;

namespace LormeTor.UI.Controls
{
    internal sealed class LabeledSlider : Panel
    {
        readonly Slider _slider;
        readonly Label _readout;
        readonly TextBox _editor;
        readonly StackLayout _readoutHost;
        readonly double _min;
        readonly double _step;
        readonly int _decimals;
        /// <summary>
        /// True only while the Value setter moves the slider, so that write is not reported as a
        /// change by the user.
        /// </summary>
        bool _suppress;

        public LabeledSlider(double min, double max, double step, double value, bool wholeNumbers)
        {
            // Bad arguments are repaired rather than rejected: a step of zero or less falls back
            // to 1 or 0.01, and an empty or inverted range becomes one step wide.
            if (step <= 0) step = wholeNumbers ? 1 : 0.01;
            if (max <= min) max = min + step;
            _min = min;
            _step = step;
            // For example, a step of 0.25 gives 2 decimals and a step of 0.5 gives 1.
            _decimals = wholeNumbers ? 0 : DecimalsFor(step);

            // The tick count is the range divided by the step, rounded and at least 1; for
            // example, 0 to 1 with step 0.1 gives 10 ticks.
            _slider = new Slider
            {
                MinValue = 0,
                MaxValue = Math.Max(1, (int)Math.Round((max - min) / step)),
                TickFrequency = 0
            };
            _readout = new Label { Width = 44, TextAlignment = TextAlignment.Right, ToolTip = "Click to type an exact value." };
            _editor = new TextBox { Width = 44, Visible = false };
            _readoutHost = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _readout, _editor }
            };

            _slider.ValueChanged += (_, _) =>
            {
                if (_suppress) return;
                RefreshReadout();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            };
            _readout.MouseDown += (_, _) => BeginEdit();
            _editor.LostFocus += (_, _) => CommitEdit();
            _editor.KeyDown += (_, e) =>
            {
                if (e.Key == Keys.Enter) { CommitEdit(); e.Handled = true; }
                else if (e.Key == Keys.Escape) { EndEdit(); e.Handled = true; }
            };

            Value = value;
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(_slider, expand: true), _readoutHost }
            };
        }

        public event EventHandler ValueChanged;

        public double Value
        {
            get => _min + _slider.Value * _step;
            set
            {
                // Snaps to the nearest tick and clamps it to the slider range; for example, min 0,
                // step 0.25 and value 0.6 give 2 ticks, so Value reads back 0.5.
                int ticks = (int)Math.Round((value - _min) / _step);
                ticks = Math.Max(_slider.MinValue, Math.Min(_slider.MaxValue, ticks));
                _suppress = true;
                _slider.Value = ticks;
                _suppress = false;
                RefreshReadout();
            }
        }

        /// <summary>The value rounded to the control's own precision, for writing into a job.</summary>
        public object WireValue => _decimals == 0
            ? (object)(long)Math.Round(Value)
            : Math.Round(Value, _decimals);

        void RefreshReadout() => _readout.Text = Value.ToString($"F{_decimals}", CultureInfo.InvariantCulture);

        void BeginEdit()
        {
            _editor.Text = _readout.Text;
            _readout.Visible = false;
            _editor.Visible = true;
            _editor.Focus();
            _editor.SelectAll();
        }

        void CommitEdit()
        {
            // Makes a commit that arrives after the editor is already hidden, such as LostFocus
            // following Enter, do nothing.
            if (!_editor.Visible) return;
            // Text that does not parse is dropped and the old value kept. A parsed number is
            // snapped and clamped by the Value setter, and the event is raised here because that
            // setter suppresses it.
            if (double.TryParse(_editor.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
            {
                Value = typed;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
            EndEdit();
        }

        void EndEdit()
        {
            _editor.Visible = false;
            _readout.Visible = true;
        }

        /// <summary>
        /// Returns the fewest decimals, from 0 to 4, at which the step becomes a whole number
        /// within 1e-4; for example, 0.05 gives 2. If none fits, it returns 2.
        /// </summary>
        static int DecimalsFor(double step)
        {
            for (var i = 0; i <= 4; i++)
            {
                var scaled = step * Math.Pow(10, i);
                if ((Math.Abs(scaled - Math.Round(scaled)) < 1e-4)) return i;
            }
            return 2;
        }
    }
}
