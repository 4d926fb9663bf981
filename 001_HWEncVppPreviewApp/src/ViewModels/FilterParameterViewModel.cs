/*
 * Edits one parameter of a filter option. The constructor picks an editor Kind from the schema's
 * type list, its flags, its choices and its range, and derives the choices, step and range text.
 * Typed setters such as NumberValue, BoolValue, ChoiceValue, FromValue, ToValue and NumberText all
 * funnel into ValueText, which validates the text and calls the write callback without storing it.
 * The stored value changes only when the owner calls Update with what it re-read from the line. A
 * null value means unset, and getters then fall back to the schema default.
 */
using System.Globalization;
using System.Windows.Input;
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.ViewModels;

public sealed partial class FilterParameterViewModel : ViewModelBase
{
    private readonly HelpValueSchema _schema;
    private readonly Action<string?> _write;
    private string? _valueText;
    private string? _validationMessage;
    /// <summary>
    /// Set when the user has picked number entry in a NumberOrChoice editor before any number has
    /// been written.
    /// </summary>
    private bool _numberRequested;
    /// <summary>
    /// Holds a half-chosen from/to pair until both halves are known.
    /// </summary>
    private bool _hasPendingFromTo;
    private string? _pendingFrom, _pendingTo;
    private bool _isInactive;
    private bool _conditionSatisfied = true;

    internal FilterParameterViewModel(HelpValueSchema schema, Action<string?> write)
    {
        _schema = schema;
        _write = write;
        Minimum = ParseNumber(schema.Range?.Minimum);
        Maximum = ParseNumber(schema.Range?.Maximum);
        string[] valueKinds = schema.Type?.Split('|') ?? [];
        bool numberType = valueKinds.Any(type => type is "int" or "float");
        // The first matching rule wins. If bool is the only kind, the editor is Bool; bool or a
        // number kind mixed with any other kind gives NumberOrChoice. A number with both bounds
        // parsed gives Slider, for example int with range 0..100.
        Kind = !schema.IsNameOnly && schema.IsFromTo && schema.Values.Count > 0 ? FilterParameterKind.FromTo
            : schema.IsNameOnly || schema.IsStructured || schema.IsDerivedDefault ? FilterParameterKind.Text
            : valueKinds.Contains("bool") ? valueKinds.Length == 1 ? FilterParameterKind.Bool : FilterParameterKind.NumberOrChoice
            : numberType && valueKinds.Any(type => type is not "int" and not "float") ? FilterParameterKind.NumberOrChoice
            : numberType && Minimum is not null && Maximum is not null ? FilterParameterKind.Slider
            : numberType ? FilterParameterKind.Number
            : schema.Values.Count > 0 ? FilterParameterKind.Choice
            : valueKinds.Contains("path") ? FilterParameterKind.Path
            : FilterParameterKind.Text;
        // Bool types also offer "true" and "false" after the schema's values, with duplicates
        // removed.
        Choices = valueKinds.Contains("bool")
            ? schema.Values.Concat(["true", "false"]).Distinct(StringComparer.Ordinal).ToArray()
            : schema.Values;

        string stepText = FilterLineEditor.FormatNumber(0, schema);
        int point = stepText.IndexOf('.');
        // The step follows the decimals used to format zero: "0.00" has its point at index 1 of 4
        // characters, giving 10^-2 = 0.01; "0" gives 1.
        Step = numberType ? Math.Pow(10, point < 0 ? 0 : -(stepText.Length - point - 1)) : 1;
        // Reset drops number mode and any pending pair, then writes null.
        ResetCommand = new RelayCommand(() =>
        {
            _numberRequested = false;
            _hasPendingFromTo = false; _pendingFrom = _pendingTo = null;
            ValueText = null;
            RaiseChoiceState();
            RaiseFromToState();
        });
        // Only NumberOrChoice editors get words; picking one leaves number mode and writes the
        // word.
        Words = Kind == FilterParameterKind.NumberOrChoice
            ? schema.Values.Select(word => new ChoiceOptionViewModel(word, word == schema.DefaultValue, () =>
                {
                    _numberRequested = false;
                    ChoiceValue = word;
                    RaiseChoiceState();
                })).ToArray()
            : [];
        SelectNumberCommand = new RelayCommand(() =>
        {
            _numberRequested = true;
            RaiseChoiceState();
        });
        // The range text uses the raw bound strings, so a bound that failed to parse still appears
        // as written.
        RangeText = Minimum is not null || Maximum is not null
            ? schema.Range!.Minimum + ".." + schema.Range.Maximum
            : "";
        RaiseChoiceState();
    }

    public bool IsInactive
    {
        get => _isInactive;
        private set => SetProperty(ref _isInactive, value);
    }

    internal bool IsConditionSatisfied => _conditionSatisfied;
    internal HelpCondition? Condition => _schema.Condition;

    internal void UpdateCondition(bool satisfied)
    {
        _conditionSatisfied = satisfied;
        // Only a set parameter can be inactive, since an unset one with a failed condition is
        // hidden by the owner.
        IsInactive = !satisfied && IsSet;
    }

    public IReadOnlyList<string> FromChoices => Kind == FilterParameterKind.FromTo ? _schema.Values : [];
    public IReadOnlyList<string> ToChoices => FromChoices;
    public string? FromValue
    {
        get => _hasPendingFromTo ? _pendingFrom : ReadFromTo().from;
        set => SetFromTo(true, value);
    }
    public string? ToValue
    {
        get => _hasPendingFromTo ? _pendingTo : ReadFromTo().to;
        set => SetFromTo(false, value);
    }
    private (string? from, string? to) ReadFromTo()
    {
        // The value must split into exactly two parts: "a:b" gives (a, b), while "a" or "a:b:c"
        // gives (null, null).
        var parts = (_valueText ?? _schema.DefaultValue)?.Split(':') ?? [];
        return parts.Length == 2 ? (parts[0], parts[1]) : (null, null);
    }
    private void SetFromTo(bool from, string? value)
    {
        // Only values from the schema's choices are accepted.
        if (Kind != FilterParameterKind.FromTo || value is null || !FromChoices.Contains(value)) return;
        if (value == (from ? FromValue : ToValue)) return;
        // Both halves are captured before one is replaced, so the pending pair starts from what is
        // shown.
        _pendingFrom = FromValue; _pendingTo = ToValue;
        if (from) _pendingFrom = value; else _pendingTo = value;
        _hasPendingFromTo = true;
        RaiseFromToState();
        // While either half is unknown, nothing is written.
        if (_pendingFrom is null || _pendingTo is null) return;
        string text = _pendingFrom + ":" + _pendingTo;
        ValueText = text;
        // If the write did not come back through Update, the pending pair is dropped so the
        // display reverts to the stored value.
        if (_valueText != text)
        {
            _hasPendingFromTo = false; _pendingFrom = _pendingTo = null;
            RaiseFromToState();
        }
    }
    private void RaiseFromToState()
    {
        if (Kind != FilterParameterKind.FromTo) return;
        OnPropertyChanged(nameof(FromValue));
        OnPropertyChanged(nameof(ToValue));
    }
    public IReadOnlyList<ChoiceOptionViewModel> Words { get; }
    /// <summary>
    /// Number mode holds while requested or while the effective value, set or default, is numeric.
    /// </summary>
    public bool IsNumberSelected => _numberRequested || IsNumber(_valueText ?? _schema.DefaultValue);
    public string? NumberText
    {
        // Only an explicitly set numeric value is shown, never the default.
        get => IsNumber(_valueText) ? _valueText : null;
        set => ValueText = value;
    }
    public string RangeText { get; }
    public string? NumberPlaceholder => IsNumber(_schema.DefaultValue) ? _schema.DefaultValue : RangeText;
    public ICommand SelectNumberCommand { get; }
    public void EndNumberEntry()
    {
        // Leaving number entry without a number returns the editor to word selection.
        if (!_numberRequested || IsNumber(_valueText)) return;
        _numberRequested = false;
        RaiseChoiceState();
    }
    private void RaiseChoiceState()
    {
        if (Kind != FilterParameterKind.NumberOrChoice) return;
        string? current = _valueText ?? _schema.DefaultValue;
        // A word is selected only outside number mode and when it equals the effective value.
        foreach (var option in Words) option.IsSelected = !IsNumberSelected && option.Text == current;
        OnPropertyChanged(nameof(IsNumberSelected));
        OnPropertyChanged(nameof(NumberText));
    }

    public string Name => _schema.Name;
    public string? Description => _schema.Description;
    public FilterParameterKind Kind { get; }
    public double? Minimum { get; }
    public double? Maximum { get; }
    public double Step { get; }
    public IReadOnlyList<string> Choices { get; }
    public string DefaultText => _schema.IsDerivedDefault ? AppMessages.Automatic : _schema.DefaultValue ?? "";
    public bool IsSet => _valueText is not null;
    public string? ValidationMessage
    {
        get => _validationMessage;
        private set => SetProperty(ref _validationMessage, value);
    }

    public string? ValueText
    {
        get => _valueText;
        set
        {
            // Blank text means unset. Text containing a comma is refused with a message, and
            // nothing is written.
            if (string.IsNullOrWhiteSpace(value)) value = null;
            if (value?.Contains(',') == true)
            {
                ValidationMessage = AppMessages.CommaUnavailable;
                return;
            }
            ValidationMessage = null;
            // The value is not stored here; it arrives later through Update.
            if (_valueText != value) _write(value);
        }
    }

    public double NumberValue
    {
        // The fallback order is the set value, then the default, then 0.
        get => ParseNumber(_valueText) ?? ParseNumber(_schema.DefaultValue) ?? 0;
        set
        {
            // NaN and infinities are ignored. Example: with range 0..10, 12.3 is clamped to 10 and
            // then formatted.
            if (!double.IsFinite(value)) return;
            if (Minimum is double minimum) value = Math.Max(minimum, value);
            if (Maximum is double maximum) value = Math.Min(maximum, value);
            string text = FilterLineEditor.FormatNumber(value, _schema);
            // Nothing is written when the formatted number equals the current one, for example a
            // slider move lost to rounding.
            if (ParseNumber(text) == NumberValue) return;
            ValueText = text;
        }
    }

    public bool BoolValue
    {
        // "true", "on" and "1" count as true in any case; anything else, or no value, is false.
        get => (_valueText ?? _schema.DefaultValue)?.ToLowerInvariant()
            is "true" or "on" or "1";
        set
        {
            if (value != BoolValue) ValueText = value ? "true" : "false";
        }
    }

    public string? ChoiceValue
    {
        get => _valueText ?? _schema.DefaultValue;
        set
        {
            // Null and unchanged choices are ignored.
            if (value is not null && value != ChoiceValue) ValueText = value;
        }
    }
    public ICommand ResetCommand { get; }

    public void Nudge(int direction, bool coarse = false)
    {
        // The nudge starts from the set value, then the default, then a formatted zero, with the
        // caret placed at the end of the text.
        string current = _valueText ?? _schema.DefaultValue ??
            FilterLineEditor.FormatNumber(0, _schema);
        var nudged = NumberNudge.TryNudge(current, current.Length, direction, coarse,
            _schema.Range);
        if (nudged is not null) ValueText = nudged.Text;
    }

    /// <summary>
    /// Only the owner stores values, through this method; the validation message is cleared even
    /// when the value is unchanged.
    /// </summary>
    internal void Update(string? value)
    {
        ValidationMessage = null;
        if (_valueText == value) return;
        _valueText = value;
        _hasPendingFromTo = false; _pendingFrom = _pendingTo = null;
        RaiseFromToState();
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(IsSet));
        OnPropertyChanged(nameof(NumberValue));
        OnPropertyChanged(nameof(BoolValue));
        OnPropertyChanged(nameof(ChoiceValue));
        // A non-numeric value ends number mode, while null leaves it as it is.
        if (value is not null && !IsNumber(value)) _numberRequested = false;
        RaiseChoiceState();
    }

    /// <summary>
    /// Parsing uses invariant culture, and NaN or infinite results count as no number.
    /// </summary>
    private static double? ParseNumber(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
        double.IsFinite(value) ? value : null;

    /// <summary>
    /// A value counts as a number when it parses as a finite invariant-culture number, so words
    /// such as "auto" select their choice instead.
    /// </summary>
    private static bool IsNumber(string? text) => ParseNumber(text) is not null;
}
