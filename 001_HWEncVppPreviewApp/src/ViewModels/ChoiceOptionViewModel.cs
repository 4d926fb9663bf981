/*
 * A selectable word in a parameter's word list. It keeps its text, whether it is the schema
 * default, and a selection flag that only its own assembly can set. SelectCommand runs the select
 * action supplied by its creator.
 */
using System.Windows.Input;

namespace HWEncVppPreview.App.ViewModels;

public sealed class ChoiceOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    internal ChoiceOptionViewModel(string text, bool isDefault, Action select)
    {
        Text = text; IsDefault = isDefault;
        SelectCommand = new RelayCommand(select);
    }

    public string Text { get; }
    public bool IsDefault { get; }
    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }
    public ICommand SelectCommand { get; }
}
