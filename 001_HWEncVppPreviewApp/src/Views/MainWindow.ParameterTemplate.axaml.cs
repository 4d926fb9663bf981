/*
 * Builds in code the visual tree for one filter-parameter row. The row is a three-column grid: the
 * parameter name, an editor area, and a reset button, with description and error lines underneath.
 * Every editor kind is created for every row. Each editor is bound to be visible only when the
 * row's Kind matches, so one grid shape serves all parameters. Bindings without an explicit source
 * resolve against the row's data context, whose property names appear in the binding paths. The
 * window instance is taken from the service provider so that its click and focus handlers can be
 * attached to the buttons and the number box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using HWEncVppPreview.App.Localization;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    private static class ParameterTemplateBuilder
    {
        /// <summary>
        /// Finds the owning MainWindow through IRootObjectProvider. If that service is missing, the
        /// null-forgiving access fails with a NullReferenceException, and a root of any other type
        /// makes the cast throw.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var root = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // Yields true only when the row's Kind equals the given kind. For Kind = Slider, the
            // slider grid shows and the other seven editors are hidden; a Kind matching none of
            // the eight leaves the editor area empty.
            static Binding KindIs(FilterParameterKind kind)
                => new("Kind") { Converter = ObjectConverters.Equal, ConverterParameter = kind };

            // These bindings read from the shared Localizer instead of the row's data context, so
            // a path such as "Text.Number" names a localized string, not a row property.
            static Binding Localized(string path)
                => new(path) { Source = Localizer.Instance };

            // Column 0 is a fixed 128 for names, column 1 takes the remaining width for editors,
            // and column 2 fits the reset button. Row 0 holds the controls, row 1 the default and
            // description, and row 2 the error or inactive message.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("128,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(0, 3, 0, 3),
            };

            var nameText = new TextBlock();
            grid.Children.Add(nameText);
            Grid.SetColumn(nameText, 0);
            nameText.Classes.Add("paramName");
            // Toggles the "set" style class on the name while IsSet is true, so styles can mark
            // parameters that carry a value.
            nameText.BindClass("set", new Binding("IsSet"), null!);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(ToolTip.TipProperty, new Binding("Description"));
            // The name column is a fixed 128 wide, so long names are cut with an ellipsis rather
            // than widening the grid.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            // A Panel stacks all editors in the same cell; the Kind-based visibility bindings
            // decide which one is seen.
            var editorPanel = new Panel();
            grid.Children.Add(editorPanel);
            Grid.SetColumn(editorPanel, 1);

            var sliderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,88") };
            editorPanel.Children.Add(sliderGrid);
            sliderGrid.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Slider));

            var slider = new Slider();
            sliderGrid.Children.Add(slider);
            Grid.SetColumn(slider, 0);
            slider.Classes.Add("param");
            // The fallbacks give the slider a 0 to 1 range when Minimum or Maximum cannot be
            // resolved on the data context.
            slider.Bind(Slider.MinimumProperty, new Binding("Minimum") { FallbackValue = "0" });
            slider.Bind(Slider.MaximumProperty, new Binding("Maximum") { FallbackValue = "1" });
            // Step drives the keyboard steps and the tick spacing. With snapping enabled, a
            // Minimum of 0 and a Step of 0.5 make a drag stop at 0, 0.5, 1.0 and so on.
            slider.Bind(Slider.SmallChangeProperty, new Binding("Step"));
            slider.Bind(Slider.LargeChangeProperty, new Binding("Step"));
            slider.Bind(Slider.TickFrequencyProperty, new Binding("Step"));
            slider.IsSnapToTickEnabled = true;
            // One-way only: moving the slider does not write NumberValue back through this
            // binding, and the text box beside it edits ValueText directly.
            slider.Bind(Slider.ValueProperty, new Binding("NumberValue") { Mode = BindingMode.OneWay });

            // The value box sits in the fixed 88-wide second column of the slider grid, beside the
            // slider.
            var sliderText = new TextBox();
            sliderGrid.Children.Add(sliderText);
            Grid.SetColumn(sliderText, 1);
            sliderText.Classes.Add("mono");
            sliderText.Classes.Add("paramValue");
            sliderText.Classes.Add("number");
            sliderText.Margin = new Thickness(6, 0, 0, 0);
            sliderText.Bind(TextBox.TextProperty, new Binding("ValueText"));
            // The placeholder shows the default while ValueText is empty, so an unset parameter still
            // shows what will apply.
            sliderText.Bind(TextBox.PlaceholderTextProperty, new Binding("DefaultText"));

            // Plain numeric entry with a fixed 140 width. Left alignment keeps the box from
            // stretching across the editor column.
            var numberText = new TextBox();
            editorPanel.Children.Add(numberText);
            numberText.Classes.Add("mono");
            numberText.Classes.Add("paramValue");
            numberText.Classes.Add("number");
            numberText.Width = 140;
            numberText.HorizontalAlignment = HorizontalAlignment.Left;
            numberText.Bind(TextBox.TextProperty, new Binding("ValueText"));
            numberText.Bind(TextBox.PlaceholderTextProperty, new Binding("DefaultText"));
            numberText.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Number));

            // For NumberOrChoice, a segmented group of named choices plus a Number segment,
            // followed by a box for the numeric value.
            var numberOrChoicePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            editorPanel.Children.Add(numberOrChoicePanel);
            numberOrChoicePanel.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.NumberOrChoice));

            var segGroup = new Border();
            numberOrChoicePanel.Children.Add(segGroup);
            segGroup.Classes.Add("segGroup");

            var segPanel = new StackPanel { Orientation = Orientation.Horizontal };
            segGroup.Child = segPanel;

            var choiceItems = new ItemsControl();
            segPanel.Children.Add(choiceItems);
            // Each entry in Words becomes one segment button built from a ChoiceOptionViewModel
            // item.
            choiceItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Words"));
            // The item panel and item template come from the segment builders, so the choice
            // buttons sit inside the segmented group next to the Number button.
            choiceItems.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)SegmentTemplates.BuildItemsPanel());
            choiceItems.ItemTemplate = new FuncDataTemplate<ChoiceOptionViewModel>((_, _) => SegmentTemplates.BuildSegmentButton());

            var numberButton = new Button();
            segPanel.Children.Add(numberButton);
            numberButton.Classes.Add("seg");
            // The Number segment gets the "active" class while IsNumberSelected is true, matching
            // the enabled state of the number box.
            numberButton.BindClass("active", new Binding("IsNumberSelected"), null!);
            numberButton.Bind(ContentControl.ContentProperty, Localized("Text.Number"));
            numberButton.Bind(Button.CommandProperty, new Binding("SelectNumberCommand"));
            // A click runs both the bound SelectNumberCommand and the window's NumberChoice_Click
            // handler.
            numberButton.Click += root.NumberChoice_Click;

            var numberChoiceText = new TextBox();
            numberOrChoicePanel.Children.Add(numberChoiceText);
            numberChoiceText.Classes.Add("mono");
            numberChoiceText.Classes.Add("paramValue");
            numberChoiceText.Classes.Add("number");
            numberChoiceText.Classes.Add("numberChoice");
            numberChoiceText.Width = 110;
            // This box edits NumberText rather than ValueText and is enabled only while the Number
            // segment is active, so typing cannot change a value while a choice is selected.
            numberChoiceText.Bind(TextBox.TextProperty, new Binding("NumberText"));
            numberChoiceText.Bind(TextBox.PlaceholderTextProperty, new Binding("NumberPlaceholder"));
            numberChoiceText.Bind(InputElement.IsEnabledProperty, new Binding("IsNumberSelected"));
            // When focus leaves the box, the window's NumberChoice_LostFocus handler runs.
            numberChoiceText.LostFocus += root.NumberChoice_LostFocus;

            var choiceCombo = new ComboBox();
            editorPanel.Children.Add(choiceCombo);
            choiceCombo.Classes.Add("param");
            choiceCombo.MinWidth = 180;
            // The selected item is bound to ChoiceValue. SelectedItem binds two-way by default, so
            // picking an entry writes ChoiceValue back.
            choiceCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            choiceCombo.Bind(ComboBox.SelectedItemProperty, new Binding("ChoiceValue"));
            choiceCombo.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Choice));

            // FromTo shows two combo boxes separated by an arrow. Each side has its own item list
            // and its own selected value, so the two ends are chosen independently.
            var fromToPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            editorPanel.Children.Add(fromToPanel);
            fromToPanel.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.FromTo));

            var fromCombo = new ComboBox();
            fromToPanel.Children.Add(fromCombo);
            fromCombo.Classes.Add("param");
            fromCombo.MinWidth = 120;
            fromCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("FromChoices"));
            fromCombo.Bind(ComboBox.SelectedItemProperty, new Binding("FromValue"));

            var arrowText = new TextBlock();
            fromToPanel.Children.Add(arrowText);
            arrowText.Classes.Add("subtle");
            arrowText.Text = "→";
            arrowText.VerticalAlignment = VerticalAlignment.Center;

            var toCombo = new ComboBox();
            fromToPanel.Children.Add(toCombo);
            toCombo.Classes.Add("param");
            toCombo.MinWidth = 120;
            toCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("ToChoices"));
            toCombo.Bind(ComboBox.SelectedItemProperty, new Binding("ToValue"));

            // The switch reads and writes BoolValue. Its on and off labels are the literal texts
            // "true" and "false", not localized strings.
            var boolSwitch = new ToggleSwitch();
            editorPanel.Children.Add(boolSwitch);
            boolSwitch.Classes.Add("param");
            boolSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("BoolValue"));
            boolSwitch.OnContent = "true";
            boolSwitch.OffContent = "false";
            boolSwitch.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Bool));

            // The path box stretches across the star column while the browse button takes only the
            // Auto width it needs.
            var pathGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            editorPanel.Children.Add(pathGrid);
            pathGrid.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Path));

            var pathText = new TextBox();
            pathGrid.Children.Add(pathText);
            Grid.SetColumn(pathText, 0);
            pathText.Classes.Add("mono");
            pathText.Classes.Add("paramValue");
            pathText.Bind(TextBox.TextProperty, new Binding("ValueText"));
            pathText.Bind(TextBox.PlaceholderTextProperty, new Binding("DefaultText"));

            var browseButton = new Button();
            pathGrid.Children.Add(browseButton);
            Grid.SetColumn(browseButton, 1);
            browseButton.Classes.Add("icon");
            browseButton.Content = "…";
            browseButton.Margin = new Thickness(4, 0, 0, 0);
            // Browsing is handled by the window, which can show a file picker; the chosen path
            // reaches the row through ValueText.
            browseButton.Click += root.ParameterBrowse_Click;
            browseButton.Bind(ToolTip.TipProperty, Localized("Text.BrowseFile"));

            var textValue = new TextBox();
            editorPanel.Children.Add(textValue);
            textValue.Classes.Add("mono");
            textValue.Classes.Add("paramValue");
            textValue.Bind(TextBox.TextProperty, new Binding("ValueText"));
            textValue.Bind(TextBox.PlaceholderTextProperty, new Binding("DefaultText"));
            textValue.Bind(Visual.IsVisibleProperty, KindIs(FilterParameterKind.Text));

            // Clears the parameter through ResetCommand. It is enabled only while IsSet is true,
            // so there is nothing to reset on an unset row.
            var resetButton = new Button();
            grid.Children.Add(resetButton);
            Grid.SetColumn(resetButton, 2);
            resetButton.Classes.Add("icon");
            resetButton.Classes.Add("flat");
            resetButton.Classes.Add("reset");
            resetButton.Content = "↺";
            resetButton.Margin = new Thickness(4, 0, 0, 0);
            resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
            resetButton.Bind(InputElement.IsEnabledProperty, new Binding("IsSet"));
            resetButton.Bind(ToolTip.TipProperty, Localized("Text.ResetHint"));

            // Spans columns 1 and 2 of row 1, so the default and description line up under the
            // editor and reset button and not under the name.
            var descGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 1, 0, 0),
            };
            grid.Children.Add(descGrid);
            Grid.SetRow(descGrid, 1);
            Grid.SetColumn(descGrid, 1);
            Grid.SetColumnSpan(descGrid, 2);

            var defaultText = new TextBlock();
            descGrid.Children.Add(defaultText);
            Grid.SetColumn(defaultText, 0);
            defaultText.Classes.Add("paramDesc");
            defaultText.Margin = new Thickness(0, 0, 10, 0);
            // The "Default" label is hidden when DefaultText is null or empty, so no bare
            // "Default" prefix is shown.
            defaultText.Bind(Visual.IsVisibleProperty, new Binding("DefaultText") { Converter = StringConverters.IsNotNullOrEmpty });
            // Joins the localized label and DefaultText with one space. A label L and a
            // DefaultText of 0.5 give "L 0.5".
            defaultText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} {1}",
                Bindings =
                {
                    Localized("Text.DefaultLabel"),
                    new Binding("DefaultText"),
                },
            });

            var descText = new TextBlock();
            descGrid.Children.Add(descText);
            Grid.SetColumn(descText, 1);
            descText.Classes.Add("paramDesc");
            descText.Bind(TextBlock.TextProperty, new Binding("Description"));
            // The tooltip repeats the description, the same text shown on the name.
            descText.Bind(ToolTip.TipProperty, new Binding("Description"));

            // Shares the row 2 cell with the inactive message below; each has its own visibility
            // binding.
            var errorText = new TextBlock();
            grid.Children.Add(errorText);
            Grid.SetRow(errorText, 2);
            Grid.SetColumn(errorText, 1);
            Grid.SetColumnSpan(errorText, 2);
            errorText.Classes.Add("paramError");
            errorText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
            // The error line shows only while ValidationMessage is not null.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("ValidationMessage") { Converter = ObjectConverters.IsNotNull });

            // Shown only while IsInactive is true, with fixed localized text instead of a
            // row-specific message.
            var unsupportedText = new TextBlock();
            grid.Children.Add(unsupportedText);
            Grid.SetRow(unsupportedText, 2);
            Grid.SetColumn(unsupportedText, 1);
            Grid.SetColumnSpan(unsupportedText, 2);
            unsupportedText.Classes.Add("paramError");
            unsupportedText.Bind(TextBlock.TextProperty, Localized("Text.InactiveParameter"));
            unsupportedText.Bind(Visual.IsVisibleProperty, new Binding("IsInactive"));

            // The grid is returned as the whole row, with the name, editors, reset button,
            // description line and messages as its children.
            return grid;
        }
    }
}
