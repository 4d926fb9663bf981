/*
 * Singleton bindable holder of the current UiText. On each UiLanguage change it builds a fresh
 * UiText, then raises Text and Language notifications, posting them to the UI thread when the
 * event arrives from another thread.
 */
using Avalonia.Threading;
using HWEncVppPreview.Core;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Localization;

public sealed class Localizer : ViewModelBase
{
    public static Localizer Instance { get; } = new();

    private UiText _text = new();

    private Localizer() => UiLanguage.Changed += LanguageChanged;

    public UiText Text => _text;
    public string Language
    {
        get => UiLanguage.Preference;
        set => UiLanguage.Set(value);
    }

    private void LanguageChanged()
    {
        void Notify()
        {
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(Language));
        }
        _text = new UiText();
        if (Dispatcher.UIThread.CheckAccess())
        {
            Notify();
        }
        else
        {
            Dispatcher.UIThread.Post(Notify);
        }
    }
}
