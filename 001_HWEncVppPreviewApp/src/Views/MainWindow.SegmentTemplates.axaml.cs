/*
 * Builds, in code, a horizontal items panel and a button per item whose class, label and command
 * come from bindings, so a list of items shows as a row of segments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    private static class SegmentTemplates
    {
        public static Control BuildItemsPanel()
        {
            var panel = new StackPanel();
            // Set at template priority rather than as a local value, so a local value set later
            // still wins.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Paths resolve against each item's DataContext, which needs IsSelected, Text and
        /// SelectCommand.
        /// </summary>
        public static Control BuildSegmentButton()
        {
            var button = new Button();
            button.Classes.Add("seg");
            // The "active" class is added while IsSelected is true and removed otherwise; the
            // fixed "seg" class stays.
            button.BindClass("active", new Binding("IsSelected"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Text"));
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            return button;
        }
    }
}
