using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Enums;
using ServiceLib.Handler;

namespace v2rayN.Desktop.ViewModels;

/// <summary>Theme and font size, applied at once and saved; the language is saved and takes effect after a restart.</summary>
public partial class ThemeSettingViewModel : MyReactiveObject
{
    private static Style? _fontStyle;

    [Reactive]
    public partial string CurrentTheme { get; set; }

    [Reactive]
    public partial int CurrentFontSize { get; set; }

    [Reactive]
    public partial string CurrentLanguage { get; set; }

    public ThemeSettingViewModel()
    {
        CurrentTheme = _config.UiItem.CurrentTheme;
        CurrentFontSize = _config.UiItem.CurrentFontSize;
        CurrentLanguage = _config.UiItem.CurrentLanguage;
        ApplyTheme();
        ApplyFontSize();

        this.WhenAnyValue(x => x.CurrentTheme).Skip(1).Subscribe(theme =>
        {
            _config.UiItem.CurrentTheme = theme;
            ApplyTheme();
            _ = ConfigHandler.SaveConfig(_config);
        });
        this.WhenAnyValue(x => x.CurrentFontSize).Skip(1).Subscribe(size =>
        {
            _config.UiItem.CurrentFontSize = size;
            ApplyFontSize();
            _ = ConfigHandler.SaveConfig(_config);
        });
        this.WhenAnyValue(x => x.CurrentLanguage).Skip(1).Subscribe(language =>
        {
            _config.UiItem.CurrentLanguage = language;
            _ = ConfigHandler.SaveConfig(_config);
        });
    }

    private void ApplyTheme()
    {
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = CurrentTheme switch
            {
                nameof(ETheme.Dark) => ThemeVariant.Dark,
                nameof(ETheme.Light) => ThemeVariant.Light,
                _ => ThemeVariant.Default,
            };
        }
    }

    /// <summary>Every window takes the chosen size, which its controls inherit.</summary>
    private void ApplyFontSize()
    {
        if (Application.Current is not { } app || CurrentFontSize <= 0)
        {
            return;
        }
        if (_fontStyle is not null)
        {
            app.Styles.Remove(_fontStyle);
        }
        _fontStyle = new Style(x => x.Is<Window>()) { Setters = { new Setter(TemplatedControl.FontSizeProperty, (double)CurrentFontSize) } };
        app.Styles.Add(_fontStyle);
    }
}
