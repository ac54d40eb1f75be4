/*
 * Builds the font preview templates used by SetupView, shown as a name column and a sample column,
 * both drawn in the item's own font. A single factory makes every template, and each field gets
 * its own instance from it.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Views;

public partial class SetupView : UserControl
{
    public static readonly IDataTemplate FontItemTemplate = CreateFontPreviewTemplate();

    /// <summary>
    /// A separate instance from the same factory, so both templates look the same.
    /// </summary>
    public static readonly IDataTemplate SelectedFontTemplate = CreateFontPreviewTemplate();

    private static IDataTemplate CreateFontPreviewTemplate()
    {
        // Both lambda arguments are ignored, because the controls read the item through bindings
        // on their data context instead.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                MinWidth = 220
            };

            var fontName = new TextBlock();
            grid.Children.Add(fontName);
            Grid.SetColumn(fontName, 0);
            fontName.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The path "." binds the item itself to FontFamily, so the item must be something this
            // property accepts.
            fontName.Bind(TextBlock.FontFamilyProperty, new Binding("."));
            fontName.FontSize = 14;
            fontName.Padding = new Thickness(2, 2, 2, 2);

            var sample = new TextBlock();
            grid.Children.Add(sample);
            Grid.SetColumn(sample, 1);
            sample.Text = "AaBb 123";
            // The fixed sample text takes the same font as the name beside it.
            sample.Bind(TextBlock.FontFamilyProperty, new Binding("."));
            sample.FontSize = 14;
            sample.Padding = new Thickness(12, 2, 4, 2);
            // ARGB value, giving opaque grey.
            sample.Foreground = new ImmutableSolidColorBrush(0xFF888888);

            return grid;
        });
    }
}
