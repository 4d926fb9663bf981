/*
 * Keeps one filter line's text in sync with an editable form built from the help schema. Setting
 * Text or HelpSchema re-reads the line with FilterLineEditor.Read, then updates the display name,
 * category, summary and whether a form can be shown. It rebuilds the parameter view models only
 * when the matched option changes, then pushes each parameter's current value and condition state
 * and sorts them into main and other groups. Edits to a parameter flow back through closures that
 * rewrite Text, and that runs the same refresh again.
 */
using System.Collections.ObjectModel;
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.ViewModels;

public sealed class FilterLineViewModel : ViewModelBase
{
    private bool _isEnabled = true;
    private string _text = "";
    private string _displayName = "";
    private string _categoryName = "";
    private string _summary = "";
    /// <summary>
    /// Until a schema arrives, the form is reported as unavailable for this reason.
    /// </summary>
    private string _formUnavailableReason = AppMessages.SchemaUnavailable;
    private HelpSchema? _schema;
    /// <summary>
    /// The option whose parameters currently fill Parameters, compared by reference to decide
    /// whether a rebuild is needed.
    /// </summary>
    private HelpOptionSchema? _parameterOption;
    private bool _isFormAvailable;

    public ObservableCollection<FilterParameterViewModel> Parameters { get; } = [];
    /// <summary>
    /// MainParameters and OtherParameters are edited in place by RefreshParameterGroups rather than
    /// refilled, so rows that stay keep their identity.
    /// </summary>
    public ObservableCollection<FilterParameterViewModel> MainParameters { get; } = [];
    public ObservableCollection<FilterParameterViewModel> OtherParameters { get; } = [];
    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }
    public string CategoryName
    {
        get => _categoryName;
        private set => SetProperty(ref _categoryName, value);
    }
    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }
    public bool IsFormAvailable
    {
        get => _isFormAvailable;
        private set => SetProperty(ref _isFormAvailable, value);
    }
    public string FormUnavailableReason
    {
        get => _formUnavailableReason;
        private set => SetProperty(ref _formUnavailableReason, value);
    }
    public int OtherParameterCount => OtherParameters.Count;

    public HelpSchema? HelpSchema
    {
        get => _schema;
        set
        {
            // Only a different schema instance triggers a refresh.
            if (ReferenceEquals(_schema, value)) return;
            _schema = value;
            RefreshForm();
        }
    }

    internal void RefreshLanguage()
    {
        // Forgetting the option makes the next refresh recreate the parameter view models for any
        // matched option.
        _parameterOption = null;
        RefreshForm();
    }

    private void RefreshForm()
    {
        // The prefix check ignores case, so "--vpp-resize" and "--VPP-resize" both display as
        // "resize".
        DisplayName = OptionName.StartsWith("--vpp-", StringComparison.OrdinalIgnoreCase) ? OptionName[6..] : OptionName;
        // With no schema, info stays null: the summary is empty, no form is available and the
        // reason is SchemaUnavailable.
        var info = _schema is null ? null : FilterLineEditor.Read(_text, _schema);
        CategoryName = HelpCategories.DisplayName(info?.Option?.Category);
        Summary = info is null ? "" : FilterLineEditor.Summary(info);
        IsFormAvailable = info is not null && info.Form != FilterLineForm.Unavailable;
        FormUnavailableReason = info is null ? AppMessages.SchemaUnavailable : info.UnavailableReason ?? "";

        var option = info?.Option;
        // Existing parameter view models keep their own state, such as a half-chosen from/to pair,
        // unless the option itself changes.
        if (!ReferenceEquals(_parameterOption, option))
        {
            _parameterOption = option;
            Parameters.Clear();
            if (option is not null && !option.IsNameOnly)
            {
                if (option.Parameters.Count > 0)
                {
                    foreach (var parameter in option.Parameters)
                    {
                        // The name is copied into a local so each closure writes its own
                        // parameter.
                        var name = parameter.Name;
                        Parameters.Add(new FilterParameterViewModel(parameter, value =>
                        {
                            // The write-back rewrites Text, which re-enters RefreshForm and
                            // reaches this parameter again through Update.
                            if (_schema is not null) Text = FilterLineEditor.SetValue(Text, _schema, name, value);
                        }));
                    }
                }
                else if (option.Type is not null)
                {
                    // An option with a type but no named parameters gets one editor bound to the
                    // short value form.
                    Parameters.Add(new FilterParameterViewModel(option, value =>
                    {
                        if (_schema is not null) Text = FilterLineEditor.SetShortValue(Text, _schema, value);
                    }));
                }
            }
        }

        foreach (var parameter in Parameters)
        {
            // In ShortValue form every parameter shows info.ShortValue; otherwise a parameter
            // missing from Values gets null, meaning unset.
            string? current = info?.Form == FilterLineForm.ShortValue
                ? info.ShortValue
                : info is not null && info.Values.TryGetValue(parameter.Name, out var value) ? value : null;
            parameter.Update(current);
            // Update must run first, because UpdateCondition reads IsSet.
            parameter.UpdateCondition(IsConditionSatisfied(parameter.Condition, info));
        }
        // Grouping runs last because it depends on the condition and set state updated above.
        RefreshParameterGroups();
    }

    private static bool IsConditionSatisfied(HelpCondition? condition, FilterLineInfo? info)
    {
        // Without a condition or a matched option, a parameter is always shown as applicable.
        if (condition is null || info?.Option is null) return true;
        bool assigned = info.Values.TryGetValue(condition.Parameter, out var assignedValue);
        // A Present condition only asks whether the parameter is written in the line, ignoring its
        // default.
        if (condition.Kind == HelpConditionKind.Present) return assigned;
        // An unassigned parameter falls back to its schema default; with neither, Equals and
        // NotEquals conditions both fail.
        var effective = assigned ? assignedValue
            : info.Option.Parameters.FirstOrDefault(parameter =>
                parameter.Name.Equals(condition.Parameter, StringComparison.OrdinalIgnoreCase))?.DefaultValue;
        if (effective is null) return false;
        // A pattern ending in '*' matches by prefix, so "bi*" matches "bilinear"; other patterns
        // must match the whole value, ignoring case.
        bool matches = condition.Values.Any(pattern => pattern.EndsWith('*')
            ? effective.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : effective.Equals(pattern, StringComparison.OrdinalIgnoreCase));
        // Any kind other than Equals is treated as a negated match.
        return condition.Kind == HelpConditionKind.Equals ? matches : !matches;
    }

    private void RefreshParameterGroups()
    {
        // A parameter is hidden only when its condition fails and it is unset; a set parameter
        // with a failed condition stays visible.
        var configured = Parameters.Where(parameter => parameter.IsConditionSatisfied || parameter.IsSet).ToArray();
        var main = new List<FilterParameterViewModel>();
        var selected = new HashSet<FilterParameterViewModel>();
        // When the option names main parameters, those come first in listed order, followed by any
        // other set parameter; everything else goes to Other.
        if (_parameterOption?.MainParameters.Count > 0)
        {
            foreach (var name in _parameterOption.MainParameters)
            {
                var parameter = configured.FirstOrDefault(item => item.Name == name);
                // The set stops a name listed twice from adding the same row twice.
                if (parameter is not null && selected.Add(parameter)) main.Add(parameter);
            }
            foreach (var parameter in configured)
            {
                if (parameter.IsSet && selected.Add(parameter)) main.Add(parameter);
            }
        }
        else
        {
            main.AddRange(configured);
            selected.UnionWith(configured);
        }
        var other = configured.Where(parameter => !selected.Contains(parameter)).ToArray();
        int oldOtherCount = OtherParameters.Count;

        // Removing unwanted rows first leaves Reorder with only moves and inserts, so each
        // collection ends up equal to its target list.
        RemoveUnwanted(MainParameters, selected);
        RemoveUnwanted(OtherParameters, other.ToHashSet());
        Reorder(MainParameters, main);
        Reorder(OtherParameters, other);
        // OtherParameterCount is computed, so its change has to be announced here.
        if (oldOtherCount != OtherParameters.Count) OnPropertyChanged(nameof(OtherParameterCount));
    }

    private static void RemoveUnwanted(
        ObservableCollection<FilterParameterViewModel> collection,
        HashSet<FilterParameterViewModel> wanted)
    {
        // Walking backwards keeps the indices not yet visited valid after each RemoveAt.
        for (int i = collection.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(collection[i])) collection.RemoveAt(i);
        }
    }

    private static void Reorder(
        ObservableCollection<FilterParameterViewModel> collection,
        IReadOnlyList<FilterParameterViewModel> wanted)
    {
        // Example: with [B, A] and target [A, B, C], A moves from 1 to 0, B already matches, and C
        // is inserted at 2.
        for (int target = 0; target < wanted.Count; target++)
        {
            if (target < collection.Count && ReferenceEquals(collection[target], wanted[target])) continue;
            int current = collection.IndexOf(wanted[target]);
            if (current >= 0) collection.Move(current, target);
            else collection.Insert(target, wanted[target]);
        }
    }

    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    public string Text
    {
        get => _text;
        set
        {
            // The equality check also ends the write-back loop when a parameter writes text that
            // is already present.
            string newText = value ?? "";
            if (_text == newText) return;
            _text = newText;
            // The form is refreshed before listeners hear of the change, so they read updated
            // state.
            RefreshForm();
            OnPropertyChanged();
            OnPropertyChanged(nameof(OptionName));
        }
    }

    public string OptionName
    {
        get
        {
            // Example: "  --vpp-resize algo=x" gives "--vpp-resize", and "--vpp-x=1" gives
            // "--vpp-x".
            string text = _text.TrimStart();
            int end = text.IndexOfAny([' ', '\t', '=']);
            return end < 0 ? text : text[..end];
        }
    }

    /// <summary>
    /// Returns the new caret position, or null when there is no number at the caret to change.
    /// A parameter's value keeps within the range its help gives.
    /// </summary>
    public int? Nudge(int caret, int direction, bool coarse)
    {
        // The range comes from the parameter whose value holds the caret; with no schema or no
        // such value, none is passed.
        var range = _schema is null ? null : FilterCompletion.ValueAt(Text, caret, _schema)?.Parameter.Range;
        var result = NumberNudge.TryNudge(Text, caret, direction, coarse, range);
        if (result is null) return null;
        // Assigning Text refreshes the form and parameters before the caret is returned.
        Text = result.Text;
        return result.Caret;
    }
}
