/*
 * Builds the view for one filter in code, as a three-row grid of header, filter-line text box and
 * scrolling parameter body. Every binding but one resolves by name against whatever data context
 * the caller gives the page, so the page keeps no state of its own. Focus, wheel and key events on
 * the text box go to the window's FilterLine_ handlers. Both parameter lists share the window's
 * ParameterTemplate resource, and the help text reads the window's own view model, not the page's
 * context.
 */
namespace HWEncVppPreview.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using HWEncVppPreview.App.Localization;
using HWEncVppPreview.App.ViewModels;

public partial class MainWindow : Window
{
    // One filter page: header, the --vpp- filter line and the parameter lists.
    private Control BuildFilterPage()
    {
        // The rows Auto,Auto,* let the header and filter line take their natural height while the
        // third row fills the rest, so only the parameter body scrolls.
        var page = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(10, 8, 10, 4),
        };
        Grid.SetRow(header, 0);
        page.Children.Add(header);

        var title = new TextBlock();
        title.Classes.Add("header");
        // FindResource resolves MonoFont once, while the page is built, and SetValue stores that
        // value, so a later change to the resource does not reach this title.
        title.SetValue(TextBlock.FontFamilyProperty, this.FindResource("MonoFont"));
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        header.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11,
        };
        subtitle.Classes.Add("subtle");
        subtitle.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
        header.Children.Add(subtitle);

        var filterLine = new TextBox
        {
            Margin = new Thickness(10, 0, 10, 6),
            PlaceholderText = "--vpp-",
        };
        Grid.SetRow(filterLine, 1);
        filterLine.Classes.Add("mono");
        filterLine.Classes.Add("filterLine");
        filterLine.Bind(TextBox.TextProperty, new Binding("Text"));
        // Direct and Bubble together give these handlers events raised on the text box itself and
        // events bubbling up from the parts inside it.
        filterLine.AddHandler(GotFocusEvent, FilterLine_GotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(LostFocusEvent, FilterLine_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(PointerWheelChangedEvent, FilterLine_PointerWheelChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(KeyDownEvent, FilterLine_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        page.Children.Add(filterLine);

        // Turning off horizontal scrolling gives the body a fixed width, so the wrapping text
        // blocks below wrap instead of widening the page.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(10, 0, 10, 10),
        };
        Grid.SetRow(scroller, 2);
        page.Children.Add(scroller);

        var body = new StackPanel
        {
            Spacing = 2,
        };
        scroller.Content = body;

        var unavailable = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 4, 2, 4),
        };
        unavailable.Classes.Add("subtle");
        unavailable.Bind(TextBlock.TextProperty, new Binding("FormUnavailableReason"));
        // The leading "!" negates IsFormAvailable, so the reason shows exactly when the parameter
        // lists, bound to the plain value, are hidden.
        unavailable.Bind(Visual.IsVisibleProperty, new Binding("!IsFormAvailable"));
        body.Children.Add(unavailable);

        var noParameters = new TextBlock
        {
            Margin = new Thickness(2, 4, 2, 4),
        };
        noParameters.Classes.Add("subtle");
        noParameters.Bind(TextBlock.TextProperty, new Binding("Text.NoParameters") { Source = Localizer.Instance });
        // Shown only when the filter is available and Parameters.Count is 0, because
        // negating the count makes 0 true.
        noParameters.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsFormAvailable"),
                new Binding("!Parameters.Count"),
            },
        });
        body.Children.Add(noParameters);

        var mainParameters = new ItemsControl();
        mainParameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("MainParameters"));
        mainParameters.SetValue(ItemsControl.ItemTemplateProperty, this.FindResource("ParameterTemplate"));
        mainParameters.Bind(Visual.IsVisibleProperty, new Binding("IsFormAvailable"));
        body.Children.Add(mainParameters);

        var others = new Expander
        {
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        others.Classes.Add("otherParams");
        // "!!" turns OtherParameterCount into a bool: 0 gives false and 3 gives true, so the
        // expander appears only when the form is available and there is at least one other
        // parameter.
        others.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsFormAvailable"),
                new Binding("!!OtherParameterCount"),
            },
        });
        body.Children.Add(others);

        var othersHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        others.Header = othersHeader;

        var othersLabel = new TextBlock();
        othersLabel.Bind(TextBlock.TextProperty, new Binding("Text.OtherParameters") { Source = Localizer.Instance });
        othersHeader.Children.Add(othersLabel);

        var othersCount = new TextBlock();
        // With a count of 3 this shows " (3)" right after the localized label.
        othersCount.Bind(TextBlock.TextProperty, new Binding("OtherParameterCount") { StringFormat = " ({0})" });
        othersHeader.Children.Add(othersCount);

        var otherParameters = new ItemsControl();
        otherParameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("OtherParameters"));
        otherParameters.SetValue(ItemsControl.ItemTemplateProperty, this.FindResource("ParameterTemplate"));
        others.Content = otherParameters;

        var help = new Expander
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        help.Bind(HeaderedContentControl.HeaderProperty, new Binding("Text.FullHelp") { Source = Localizer.Instance });
        body.Children.Add(help);

        var helpText = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        helpText.Classes.Add("help");
        // RelativeSource walks up to the enclosing Window and reads its DataContext, so the help
        // stays the window view model's HelpText whatever this page's own DataContext is.
        // FallbackValue gives an empty text until the page is attached under a window and the path
        // resolves.
        helpText.Bind(TextBlock.TextProperty, new Binding($"DataContext.{nameof(MainWindowViewModel.HelpText)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            FallbackValue = "",
        });
        help.Content = helpText;

        // No DataContext is set here; the bindings take effect once the caller assigns one to this
        // grid or to an ancestor.
        return page;
    }
}
