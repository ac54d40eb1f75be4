/*
 * Shows a column header whose title, sort arrows and filter box are kept in line with six styled
 * properties. Sync copies those properties into the named child controls and runs once at
 * construction and again whenever any of the six changes. Sort requests and filter edits go out as
 * events. Filter text also flows back into the Filter property.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DeviceFinder2.Views.Controls;

/// <summary>
/// Reusable column header with sort and filter controls.
/// </summary>
public partial class SortFilterHeader : UserControl
{
    public static readonly global::Avalonia.StyledProperty<string> TitleProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, string>(nameof(Title), string.Empty);

    public static readonly global::Avalonia.StyledProperty<string> SortKeyProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, string>(nameof(SortKey), string.Empty);

    public static readonly global::Avalonia.StyledProperty<string> ActiveSortProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, string>(nameof(ActiveSort), string.Empty);

    /// <summary>
    /// Binds two-way by default, so text typed into the box and copied into Filter reaches a bound
    /// source.
    /// </summary>
    public static readonly global::Avalonia.StyledProperty<string> FilterProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, string>(nameof(Filter), string.Empty,
            defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    public static readonly global::Avalonia.StyledProperty<bool> CanSortProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, bool>(nameof(CanSort), true);

    public static readonly global::Avalonia.StyledProperty<bool> CanFilterProperty =
        global::Avalonia.AvaloniaProperty.Register<SortFilterHeader, bool>(nameof(CanFilter), true);

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string SortKey { get => GetValue(SortKeyProperty); set => SetValue(SortKeyProperty, value); }
    public string ActiveSort { get => GetValue(ActiveSortProperty); set => SetValue(ActiveSortProperty, value); }
    public string Filter { get => GetValue(FilterProperty); set => SetValue(FilterProperty, value); }
    public bool CanSort { get => GetValue(CanSortProperty); set => SetValue(CanSortProperty, value); }
    public bool CanFilter { get => GetValue(CanFilterProperty); set => SetValue(CanFilterProperty, value); }

    public event EventHandler<string>? SortRequested;
    public event EventHandler<string>? FilterChanged;

    /// <summary>
    /// True only while Sync writes the filter box, so OnFilterTextChanged ignores text changes the
    /// property caused instead of writing Filter back and raising FilterChanged.
    /// </summary>
    private bool _updatingFromProperty;

    public SortFilterHeader()
    {
        InitializeComponent();
        Sync();
    }

    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TitleProperty || change.Property == ActiveSortProperty ||
            change.Property == SortKeyProperty || change.Property == CanSortProperty ||
            change.Property == CanFilterProperty || change.Property == FilterProperty)
        {
            Sync();
        }
    }

    private void Sync()
    {
        TitleText.Text = Title;
        SortArrows.IsVisible = CanSort;
        FilterRow.IsVisible = CanFilter;
        // A button is marked active only when ActiveSort names this column and direction: with
        // SortKey "name", ActiveSort "name:desc" marks DescButton and clears AscButton.
        AscButton.Classes.Set("active", ActiveSort == $"{SortKey}:asc");
        DescButton.Classes.Set("active", ActiveSort == $"{SortKey}:desc");
        // An equal value is not written again, which is the case after typing, because Filter was
        // just copied from this box.
        if (FilterInput.Text != Filter)
        {
            _updatingFromProperty = true;
            FilterInput.Text = Filter;
            _updatingFromProperty = false;
        }
        FilterInput.Classes.Set("active", !string.IsNullOrEmpty(Filter));
    }

    /// <summary>
    /// Requests use the same "key:direction" form that Sync matches against ActiveSort.
    /// </summary>
    private void OnAscending(object? sender, RoutedEventArgs e) => SortRequested?.Invoke(this, $"{SortKey}:asc");
    private void OnDescending(object? sender, RoutedEventArgs e) => SortRequested?.Invoke(this, $"{SortKey}:desc");

    private void OnFilterTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_updatingFromProperty) return;
        // Setting Filter re-enters Sync, which finds the text already equal; a null Text is stored
        // as empty.
        Filter = FilterInput.Text ?? "";
        // Listeners receive the column's SortKey, not the text.
        FilterChanged?.Invoke(this, SortKey);
    }

    private void OnClearFilter(object? sender, RoutedEventArgs e)
    {
        // Clearing an already empty filter raises no event.
        if (string.IsNullOrEmpty(Filter)) return;
        Filter = "";
        FilterInput.Text = "";
        FilterChanged?.Invoke(this, SortKey);
    }
}
