/*
 * Builds grid cells in code and routes header sort and filter events to MainViewModel. The cell
 * builders are wrapped in static templates, so each cell gets its own control. A chosen sort is
 * pushed to every listed header so they all show it. MetricsFileRow holds a check flag that snaps
 * back to false for files that cannot be deleted.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Converters;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;
using DeviceFinder2.Views.Controls;

namespace DeviceFinder2.Views;

public partial class MainWindow : Window
{
	private static IBrush CreateLightYellowBrush()
	{
		return new SolidColorBrush { Color = Avalonia.Media.Color.FromUInt32(0xFFFFFF80u) };
	}

	private static IBrush CreateYellowBrush()
	{
		return new SolidColorBrush { Color = Avalonia.Media.Color.FromUInt32(0xFFE6E600u) };
	}

	private static Control BuildCheckCell()
	{
		var checkBox = new CheckBox
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		// TwoWay means ticking the box also writes back to the row's IsSelected.
		checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
		return checkBox;
	}

	private static Control BuildRecordingCell()
	{
		var ellipse = new Ellipse
		{
			Width = 10d,
			Height = 10d,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		// The dot is hidden unless IsRecording is true. Its fill and tooltip follow RecordingState
		// and RecordingStatus.
		ellipse.Bind(IsVisibleProperty, new Binding("IsRecording"));
		ellipse.Bind(Shape.FillProperty, new Binding("RecordingState") { Converter = RecordingBrushConverter.Instance });
		ellipse.Bind(ToolTip.TipProperty, new Binding("RecordingStatus"));
		return ellipse;
	}
}

public partial class MetricsFileRow : ObservableObject
{
	public required MetricsFileInfo File { get; init; }

	[ObservableProperty]
	private bool _isChecked;

	partial void OnIsCheckedChanged(bool value)
	{
		// Resetting IsChecked re-enters this handler with false, which does nothing, so the reset
		// stops after one step.
		if (value && !File.CanDelete)
			IsChecked = false;
	}
}

public partial class MainWindow
{
	/// <summary>
	/// The builder runs once per item. Both arguments are ignored because the bindings read the
	/// cell's data context.
	/// </summary>
	public static readonly IDataTemplate CheckCellTemplate = new FuncDataTemplate<object>((_, _) => BuildCheckCell());
	public static readonly IDataTemplate RecordingCellTemplate = new FuncDataTemplate<object>((_, _) => BuildRecordingCell());

	/// <summary>
	/// A new array is built on each access. Only these headers receive ActiveSort updates.
	/// </summary>
	private SortFilterHeader[] SortHeaders => new[]
	{
		RecHeader, NameHeader, IpHeader, MacHeader, OsHeader, RtcHeader, DiskHeader, WriteHeader, EmmcHeader, RamHeader,
	};

	private void OnSortRequested(object? sender, string sort)
	{
		// Without a MainViewModel data context the event is dropped and the headers keep their old
		// sort.
		if (DataContext is not MainViewModel vm) return;
		vm.SetSort(sort);
		foreach (var header in SortHeaders) header.ActiveSort = sort;
	}

	private void OnFilterChanged(object? sender, string key)
	{
		// The filter value is read from the header that raised the event, and the key says which
		// filter it sets.
		if (sender is SortFilterHeader header && DataContext is MainViewModel vm)
			vm.SetFilter(key, header.Filter);
	}
}
