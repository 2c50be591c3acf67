using Eto.Drawing;
using Eto.Forms;

namespace LormeTor.UI;

/// <summary>
/// Modal picker for past results / uploads. Returns the chosen asset as an <see cref="InputImage"/>, or null
/// if cancelled. Choosing an asset in the grid closes the dialog with it.
/// </summary>
internal sealed class AssetPickerDialog : Dialog<InputImage?>
{
	private readonly AssetGridView _grid;

	public AssetPickerDialog(PanelSession session, AssetSource source)
	{
		Title = source == AssetSource.Library ? "Use a past result" : "Use an upload";
		MinimumSize = new Size(520, 440);
		Resizable = true;

		_grid = new AssetGridView(session, source, showActionBar: false, allowPopOut: false);
		// Choosing an asset in the grid closes the dialog at once with that image, without going
		// through the Use button.
		_grid.AssetChosen += (_, image) => Close(image);

		var use = new Button { Text = "Use this image" };
		// Closes with whatever the grid reports as selected, which is the same result the Use
		// button gives.
		use.Click += (_, _) => Close(_grid.SelectedAsset());
		var cancel = new Button { Text = "Cancel" };
		cancel.Click += (_, _) => Close(null);
		DefaultButton = use;
		AbortButton = cancel;

		Content = new StackLayout
		{
			Padding = 8,
			Spacing = 8,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Items =
			{
				new StackLayoutItem(_grid, expand: true),
				new StackLayout
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6,
					HorizontalContentAlignment = HorizontalAlignment.Right,
					Items = { cancel, use },
				},
			},
		};

		// The grid is filled only once the dialog is on screen. The returned task is not awaited,
		// so the dialog appears before the assets arrive.
		Shown += (_, _) => _grid.ReloadAsync();
	}
}
