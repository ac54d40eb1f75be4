using DeviceFinder2.Models;
using System.Collections.Generic;

namespace DeviceFinder2.ViewModels;

// One row in the action panel: either several buttons or a single full-width button.
public abstract class ButtonRow
{
	protected ButtonRow()
	{
	}
}

/// <summary>
/// Columns is set independently of Buttons.Count, and the list reference is stored as given rather
/// than copied.
/// </summary>
public sealed class NormalButtonRow : ButtonRow
{
	public IReadOnlyList<DeviceActionButton> Buttons { get; }
	public int Columns { get; }

	public NormalButtonRow(IReadOnlyList<DeviceActionButton> buttons, int columns)
	{
		Buttons = buttons;
		Columns = columns;
	}
}

public sealed class FullWidthButtonRow : ButtonRow
{
	public DeviceActionButton Button { get; }

	public FullWidthButtonRow(DeviceActionButton button)
	{
		Button = button;
	}
}
