// Stand-in for RhinoCommon's Rhino.Input and Rhino.Input.Custom (Rhino is a CAD host and is not rebuilt):
// command-line getters. Get() shows the prompt as Rhino does ("Prompt <default> ( Option=Value ... ): "),
// then reads the typed answer from the command line: an option name (a unique prefix will do; a toggle
// flips, "Name=Value" sets it), the value asked for, or a blank line for the default / Nothing.
using System.Globalization;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Option, Number, Point, String }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public abstract class GetBaseClass
    {
        private readonly List<(string Name, OptionToggle Toggle)> _options = new();
        private string _prompt = string.Empty;
        private bool _acceptNothing;
        private int _optionIndex;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <returns>The option's index, counted from 1 as Rhino does.</returns>
        public int AddOption(string englishOption)
        {
            _options.Add((englishOption, null));
            return _options.Count;
        }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            _options.Add((englishName, toggleValue));
            return _options.Count;
        }

        public int OptionIndex() => _optionIndex;

        /// <summary>Text shown between the prompt and the options, e.g. "&lt;10&gt;"; null for none.</summary>
        private protected virtual string DefaultText => null;

        /// <summary>Reads one answer. <paramref name="accept"/> takes typed text ("" for a blank line
        /// that has a default) and says whether it was the value asked for.</summary>
        private protected GetResult Read(GetResult valueResult, Func<string, bool> accept)
        {
            while (true)
            {
                var line = CommandLine.ReadAnswer(PromptText());
                if (line == null) return GetResult.Cancel;
                var text = line.Trim();
                if (text.Length == 0)
                {
                    if (DefaultText != null && accept(string.Empty)) return valueResult;
                    if (_acceptNothing) return GetResult.Nothing;
                    continue;
                }
                if (TryOption(text)) return GetResult.Option;
                if (accept(text)) return valueResult;
            }
        }

        private bool TryOption(string text)
        {
            var eq = text.IndexOf('=');
            var name = eq < 0 ? text : text.Substring(0, eq).Trim();
            var index = _options.FindIndex(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                var prefixed = _options.Select((o, i) => (o, i))
                    .Where(p => p.o.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (prefixed.Count != 1 || name.Length == 0) return false;
                index = prefixed[0].i;
            }
            var toggle = _options[index].Toggle;
            if (toggle != null)
            {
                var value = eq < 0 ? null : text.Substring(eq + 1).Trim();
                if (value == null) toggle.CurrentValue = !toggle.CurrentValue;
                else if (string.Equals(value, toggle.OnValue, StringComparison.OrdinalIgnoreCase)) toggle.CurrentValue = true;
                else if (string.Equals(value, toggle.OffValue, StringComparison.OrdinalIgnoreCase)) toggle.CurrentValue = false;
                else return false;
            }
            else if (eq >= 0) return false;
            _optionIndex = index + 1;
            return true;
        }

        private string PromptText()
        {
            var text = _prompt;
            if (DefaultText != null) text += " <" + DefaultText + ">";
            if (_options.Count > 0)
            {
                var options = _options.Select(o => o.Toggle == null
                    ? o.Name
                    : o.Name + "=" + (o.Toggle.CurrentValue ? o.Toggle.OnValue : o.Toggle.OffValue));
                text += " ( " + string.Join(" ", options) + " )";
            }
            return text;
        }

        private protected static bool Unknown(string text)
        {
            RhinoApp.WriteLine("Unknown command: " + text);
            return false;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Read(GetResult.Option, Unknown);
    }

    public class GetString : GetBaseClass
    {
        private string _default;
        private string _result = string.Empty;

        public void SetDefaultString(string defaultValue) => _default = defaultValue;

        private protected override string DefaultText => _default;

        /// <summary>Reads the typed line. (Rhino ends a plain string at a space; a typed line here is one answer.)</summary>
        public GetResult Get() => Read(GetResult.String, text =>
        {
            _result = text.Length == 0 ? _default : text;
            return true;
        });

        /// <summary>Reads the whole line, spaces included.</summary>
        public GetResult GetLiteralString() => Get();

        public string StringResult() => _result;
    }

    public class GetNumber : GetBaseClass
    {
        private double? _default;
        private double? _lower;
        private bool _strictlyGreater;
        private double _number;

        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            _lower = lowerLimit;
            _strictlyGreater = strictlyGreaterThan;
        }

        private protected override string DefaultText => _default?.ToString("0.###", CultureInfo.InvariantCulture);

        public GetResult Get() => Read(GetResult.Number, text =>
        {
            double value;
            if (text.Length == 0) value = _default.Value;
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return Unknown(text);
            if (_lower is double low && (_strictlyGreater ? value <= low : value < low))
            {
                var limit = low.ToString("0.###", CultureInfo.InvariantCulture);
                RhinoApp.WriteLine(_strictlyGreater ? $"Number must be greater than {limit}." : $"Number must be at least {limit}.");
                return false;
            }
            _number = value;
            return true;
        });

        public double Number() => _number;
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point;

        /// <summary>Typed as "x,y,z" (or "x,y" on the construction plane, z = 0).</summary>
        public GetResult Get() => Read(GetResult.Point, text =>
        {
            var parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return Unknown(text);
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return Unknown(text);
            _point = new Point3d(values[0], values[1], values[2]);
            return true;
        });

        public Point3d Point() => _point;
    }
}
