/*
 * Builds a menu of file commands for a graphic each time the button is clicked, and runs each
 * command through the platform storage pickers. Image import reads the file's bytes, decodes them
 * with IndexedImageCodec and has the ChrImageTransfer analyze them. It applies the result only
 * after checks for errors, for no change and for user confirmation. Raw data files follow the same
 * pick, analyze, confirm and apply path through RawGraphicTransfer, once for each kind. The image,
 * raw and preview exports each encode into a memory buffer before the target file is opened, and
 * results and errors are reported through the nearest shell's toast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.ViewModels;
using SkiaSharp;

namespace DraleVel.Controls;

/// <summary>
/// The small icon button that carries the "Import Image" / "Export Image" commands for a graphic.
/// Hosts with a <see cref="RawTransfer"/> also get one raw data file import + export pair per <see cref="RawGraphicKind"/>,
/// and hosts with a <see cref="PreviewImage"/> a map preview export.
/// </summary>
public partial class ImageTransferButton : UserControl
{
	/// <summary>
	/// A null Transfer leaves the image import and export entries out of the menu.
	/// </summary>
	public static readonly StyledProperty<ChrImageTransfer?> TransferProperty =
		AvaloniaProperty.Register<ImageTransferButton, ChrImageTransfer?>(nameof(Transfer));

	/// <summary>
	/// A null RawTransfer leaves out the raw file entries; changes to it also retitle the button's
	/// tooltip in OnPropertyChanged.
	/// </summary>
	public static readonly StyledProperty<RawGraphicTransfer?> RawTransferProperty =
		AvaloniaProperty.Register<ImageTransferButton, RawGraphicTransfer?>(nameof(RawTransfer));

	public static readonly StyledProperty<string> ImportLabelProperty =
		AvaloniaProperty.Register<ImageTransferButton, string>(nameof(ImportLabel), "Import Image");

	public static readonly StyledProperty<string> ExportLabelProperty =
		AvaloniaProperty.Register<ImageTransferButton, string>(nameof(ExportLabel), "Export Image");

	public static readonly StyledProperty<Bitmap?> PreviewImageProperty =
		AvaloniaProperty.Register<ImageTransferButton, Bitmap?>(nameof(PreviewImage));

	/// <summary>
	/// PreviewName is the base of the suggested preview file name and is passed through
	/// SanitizeFileName, so an empty name falls back to "Image".
	/// </summary>
	public static readonly StyledProperty<string> PreviewNameProperty =
		AvaloniaProperty.Register<ImageTransferButton, string>(nameof(PreviewName), "Map");

	public ImageTransferButton() => InitializeComponent();

	public ChrImageTransfer? Transfer
	{
		get => GetValue(TransferProperty);
		set => SetValue(TransferProperty, value);
	}

	public RawGraphicTransfer? RawTransfer
	{
		get => GetValue(RawTransferProperty);
		set => SetValue(RawTransferProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// Only RawTransfer changes touch the tooltip; changes to any other property leave it as it
		// is.
		if (change.Property == RawTransferProperty)
		{
			// The button flies out the image commands and, when present, the raw data file ones too.
			ToolTip.SetTip(PART_Button, RawTransfer is null ? "Import/Export Image" : "Import/Export Image or Raw Files");
		}
	}

	public string ImportLabel
	{
		get => GetValue(ImportLabelProperty);
		set => SetValue(ImportLabelProperty, value);
	}

	public string ExportLabel
	{
		get => GetValue(ExportLabelProperty);
		set => SetValue(ExportLabelProperty, value);
	}

	public Bitmap? PreviewImage
	{
		get => GetValue(PreviewImageProperty);
		set => SetValue(PreviewImageProperty, value);
	}

	public string PreviewName
	{
		get => GetValue(PreviewNameProperty);
		set => SetValue(PreviewNameProperty, value);
	}

	/// <summary>
	/// The menu is rebuilt on every click, so it reflects the property values at that moment, not
	/// those from when the control was created.
	/// </summary>
	private void OnButtonClick(object? sender, RoutedEventArgs e)
	{
		var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
		// The pattern copies the transfer into a local, so the menu actions use the object that
		// was present when the menu opened even if the property changes later.
		if (Transfer is { } transfer)
		{
			flyout.Items.Add(CreateMenuItem(ImportLabel, () => ImportAsync(transfer)));
			flyout.Items.Add(CreateMenuItem(ExportLabel, () => ExportAsync(transfer)));
		}

		if (RawTransfer is { } raw)
		{
			// A separator is added only when an earlier group already put items in, so the menu
			// never starts with one.
			if (flyout.Items.Count > 0) flyout.Items.Add(new Separator());
			foreach (var kind in raw.Kinds)
			{
				var noun = RawGraphicTransfer.Noun(kind);
				var file = noun + " (." + RawGraphicTransfer.Extension(kind) + ")";
				flyout.Items.Add(CreateMenuItem("Import " + file, () => ImportRawAsync(raw, kind)));
				flyout.Items.Add(CreateMenuItem("Export " + file, () => ExportRawAsync(raw, kind)));
			}
		}

		if (PreviewImage is { } preview)
		{
			if (flyout.Items.Count > 0) flyout.Items.Add(new Separator());
			flyout.Items.Add(CreateMenuItem("Export Map Preview", () => ExportPreviewAsync(preview, PreviewName)));
		}

		// When none of Transfer, RawTransfer or PreviewImage is set, no menu appears at all.
		if (flyout.Items.Count > 0) flyout.ShowAt(PART_Button);
	}

	/// <summary>
	/// Each action catches its own failures and reports them by toast, so the click handler only
	/// awaits it.
	/// </summary>
	private static MenuItem CreateMenuItem(string header, Func<Task> action)
	{
		var item = new MenuItem { Header = header };
		item.Click += async (_, _) => await action();
		return item;
	}

	private async Task ExportAsync(ChrImageTransfer transfer)
	{
		// Without a TopLevel, for example when the control is not attached to a window, the
		// command quietly does nothing.
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null) return;
		// A prefix yields compound extensions: with a prefix of "tiles" the patterns become
		// "*.tiles.png" and "*.tiles.bmp", and the default extension becomes "tiles.png".
		var dot = transfer.ExtensionPrefix is null ? "" : transfer.ExtensionPrefix + ".";

		var png = new FilePickerFileType("PNG image (*." + dot + "png)")
		{ Patterns = [ "*." + dot + "png" ], MimeTypes = [ "image/png" ] };
		// The two bitmap types share the same pattern and MIME type, so the format switch below
		// can tell them apart only by Name.
		var bmp8 = new FilePickerFileType("8-bit bitmap (*." + dot + "bmp)")
		{ Patterns = [ "*." + dot + "bmp" ], MimeTypes = [ "image/bmp" ] };
		var bmp4 = new FilePickerFileType("4-bit bitmap (*." + dot + "bmp)")
		{ Patterns = [ "*." + dot + "bmp" ], MimeTypes = [ "image/bmp" ] };

		var file = await provider.SaveFilePickerWithResultAsync(new FilePickerSaveOptions
		{
			Title = ExportLabel,
			SuggestedFileName = SanitizeFileName(transfer.SuggestedName) + "." + dot + "png",
			DefaultExtension = dot + "png",
			FileTypeChoices = [png, bmp8, bmp4],
			SuggestedFileType = png,
			ShowOverwritePrompt = true,
			SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(provider, PreferredFolderKind.ImageImportExport),
		});

		var target = file.File;
		if (target is null) return;

		// The extension decides the format; without one, the chosen file type does.
		var name = file.SelectedFileType?.Name;
		// For example, "a.bmp" with the 4-bit type gives Bmp4 and "a.bmp" with the PNG type gives
		// Bmp8. A name without an extension and the 8-bit type gives Bmp8, and "a.gif" gives Png
		// unless a bitmap type was chosen. Path.GetExtension returns only the last part, so
		// "a.tiles.png" counts as ".png".
		var format = Path.GetExtension(target.Name).ToLowerInvariant() switch
		{
			".png" => ImageFileFormat.Png,
			".bmp" when name == bmp4.Name => ImageFileFormat.Bmp4,
			".bmp" => ImageFileFormat.Bmp8,
			_ when name == bmp4.Name => ImageFileFormat.Bmp4,
			_ when name == bmp8.Name => ImageFileFormat.Bmp8,
			_ => ImageFileFormat.Png,
		};

		try
		{
			// The image is built and encoded in memory first, so a failure in BuildImage or Write
			// throws before the target file is opened, and the existing file stays untouched.
			using var buffer = new MemoryStream();
			IndexedImageCodec.Write(buffer, transfer.BuildImage(), format);
			await WriteFileAsync(target, buffer);
			Toast("Exported " + target.Name + ".");
		}
		catch (Exception)
		{
			Toast("Error saving image.");
		}
	}

	private async Task ImportAsync(ChrImageTransfer transfer)
	{
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null) return;

		var images = new FilePickerFileType("Images (*.png, *.bmp)")
		{
			Patterns = [ "*.png", "*.bmp" ],
			MimeTypes = [ "image/png", "image/bmp" ],
		};
		var everything = new FilePickerFileType("All files (*.*)") { Patterns = [ "*.*" ] };

		var file = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = ImportLabel,
			AllowMultiple = false,
			FileTypeFilter = transfer.ExtensionPrefix is null
				? [ images, everything ]
				: [ new FilePickerFileType($"Tile sheet (*.{transfer.ExtensionPrefix}.png, *.{transfer.ExtensionPrefix}.bmp)")
					{ Patterns = [ "*." + transfer.ExtensionPrefix + ".png", "*." + transfer.ExtensionPrefix + ".bmp" ] },
				  images, everything ],
			SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(provider, PreferredFolderKind.ImageImportExport),
		});
		if (file.Count == 0) return;

		ChrImageImportResult result;
		try
		{
			result = transfer.Analyze(IndexedImageCodec.Read(await ReadAllBytesAsync(file[0])));
		}
		catch (InvalidDataException wrapped)
		{
			// The codec and the analysis report readable format problems as InvalidDataException,
			// and their message is shown as it is; any other failure gets a generic message.
			Toast(wrapped.Message);
			return;
		}
		catch (Exception)
		{
			Toast("Error loading image.");
			return;
		}

		// The checks run in order: an error, then no effective change, then confirmation. Apply is
		// reached only when all three pass.
		if (result.Error is not null)
		{
			Toast(result.Error);
			return;
		}

		if (!result.HasChanges)
		{
			// When the only differences are in locked tiles, HasChanges is false but
			// ChangedLockedCells is above zero, so the message explains why nothing happened.
			Toast(result.ChangedLockedCells > 0
				? "Only tiles that can't be edited here differ from the current graphic - nothing changed."
				: "The image matches the current graphic - nothing changed.");
			return;
		}

		// Choosing Cancel or dismissing the confirmation returns without calling Apply.
		if (result.NeedsConfirmation && !await ConfirmAsync(ImportLabel, DescribeProblems(result)))
		{
			return;
		}

		transfer.Apply(result);
		Toast("Image imported.");
	}

	/// <summary>
	/// Adds a paragraph only for each count above zero, then the analysis's own problem texts, and
	/// ends with a question. For example, MismatchedPixels 1 and MismatchedCells 3 give "1 pixel in
	/// 3 tiles use colors…". Paragraphs are separated by blank lines.
	/// </summary>
	private static string DescribeProblems(ChrImageImportResult result)
	{
		var lines = new List<string>();
		if (result.MismatchedPixels > 0)
		{
			lines.Add(
				$"{result.MismatchedPixels} pixel{Plural(result.MismatchedPixels)} in {result.MismatchedCells} tile{Plural(result.MismatchedCells)} " +
				"use colors outside that tile's palette and will be snapped to the nearest palette color.");
		}

		if (result.ConflictingBlocks > 0)
		{
			lines.Add(
				$"{result.ConflictingBlocks} shared tile{Plural(result.ConflictingBlocks)} drawn in several places " +
				"were edited differently; the first edited copy of each will be used.");
		}

		if (result.ChangedLockedCells > 0)
		{
			lines.Add(
				$"{result.ChangedLockedCells} tile{Plural(result.ChangedLockedCells)} belonging to another graphic " +
				"(such as the font) differ from the image and will be left as they are.");
		}

		lines.AddRange(result.Problems);
		lines.Add("Import anyway?");
		return string.Join("\n\n", lines);
	}

	/// <summary>
	/// 1 gives no suffix; 0, 2 and any other count give "s".
	/// </summary>
	private static string Plural(int count) => count == 1 ? "" : "s";

	private async Task ExportRawAsync(RawGraphicTransfer transfer, RawGraphicKind kind)
	{
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null) return;
		var noun = RawGraphicTransfer.Noun(kind);
		var extension = RawGraphicTransfer.Extension(kind);

		var raw = new FilePickerFileType(noun + " (*." + extension + ")")
		{ Patterns = [ "*." + extension ] };

		var file = await provider.SaveFilePickerWithResultAsync(new FilePickerSaveOptions
		{
			Title = "Export " + noun,
			SuggestedFileName = SanitizeFileName(transfer.SuggestedName) + "." + extension,
			DefaultExtension = extension,
			FileTypeChoices = [raw],
			SuggestedFileType = raw,
			ShowOverwritePrompt = true,
			SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(provider, PreferredFolderKind.ImageImportExport),
		});

		var target = file.File;
		if (target is null) return;

		try
		{
			// This stream wraps the exported array starting at position 0; WriteFileAsync rewinds
			// it anyway.
			using var buffer = new MemoryStream(transfer.Export(kind));
			await WriteFileAsync(target, buffer);
			Toast("Exported " + target.Name + ".");
		}
		catch (Exception)
		{
			Toast("Error saving file.");
		}
	}

	private async Task ImportRawAsync(RawGraphicTransfer transfer, RawGraphicKind kind)
	{
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null) return;
		var noun = RawGraphicTransfer.Noun(kind);
		var extension = RawGraphicTransfer.Extension(kind);

		var raw = new FilePickerFileType(noun + " (*." + extension + ")")
		{ Patterns = [ "*." + extension ] };
		var everything = new FilePickerFileType("All files (*.*)") { Patterns = [ "*.*" ] };

		var file = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Import " + noun,
			AllowMultiple = false,
			FileTypeFilter = [ raw, everything ],
			SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(provider, PreferredFolderKind.ImageImportExport),
		});
		if (file.Count == 0) return;

		RawImportResult result;
		try
		{
			// Unlike image import, every exception here, including InvalidDataException, gets the
			// same generic message.
			result = transfer.Analyze(kind, await ReadAllBytesAsync(file[0]));
		}
		catch (Exception)
		{
			Toast("Error loading file.");
			return;
		}

		if (result.Error is not null)
		{
			Toast(result.Error);
			return;
		}

		// A non-null Unchanged holds the message for a file that would change nothing, and the
		// import stops there.
		if (result.Unchanged is not null)
		{
			Toast(result.Unchanged);
			return;
		}

		// Confirmation is asked only when there are problems; they are joined with blank lines,
		// and the question is appended as a last paragraph.
		if (result.Problems.Count > 0 && !await ConfirmAsync("Import " + noun,
			string.Join("\n\n", result.Problems.Append("Import anyway?"))))
		{
			return;
		}

		transfer.Apply(result);
		Toast(noun + " imported.");
	}

	/// <summary>
	/// Asks about the problems an import found in a flyout under the button, and reports the user's answer.
	/// </summary>
	private Task<bool> ConfirmAsync(string title, string message)
	{
		// The task completes exactly once: TrySetResult ignores every attempt after the first.
		var completion = new TaskCompletionSource<bool>();
		var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
		var confirm = new Button { Content = "Import Anyway" };
		var cancel = new Button { Content = "Cancel" };
		// The result is set to true before Hide, so the false that the Closed handler sets
		// afterwards cannot override the confirmation.
		confirm.Click += (_, _) => { completion.TrySetResult(true); flyout.Hide(); };
		cancel.Click += (_, _) => flyout.Hide();
		flyout.Closed += (_, _) => completion.TrySetResult(false); // light dismissal counts as a cancel
		flyout.Content = new StackPanel
		{
			Spacing = 8,
			MaxWidth = 400,
			Children =
			{
				new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold },
				new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
				new StackPanel
				{
					Orientation = Avalonia.Layout.Orientation.Horizontal,
					HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
					Spacing = 8,
					Children = { confirm, cancel },
				},
			},
		};
		flyout.ShowAt(PART_Button);
		return completion.Task;
	}

	/// <summary>Saves a shown map image as PNG or JPEG.</summary>
	private async Task ExportPreviewAsync(Bitmap image, string name)
	{
		var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (provider is null) return;

		var png = new FilePickerFileType("PNG image (*.png)")
		{
			Patterns = ["*.png"],
			MimeTypes = ["image/png"],
		};
		var jpg = new FilePickerFileType("JPEG image (*.jpg)")
		{
			Patterns = ["*.jpg", "*.jpeg"],
			MimeTypes = ["image/jpeg"],
		};

		var file = await provider.SaveFilePickerWithResultAsync(new FilePickerSaveOptions
		{
			Title = "Export Map Preview",
			SuggestedFileName = SanitizeFileName(name) + ".png",
			DefaultExtension = "png",
			FileTypeChoices = [ png, jpg ],
			SuggestedFileType = png,
			ShowOverwritePrompt = true,
			SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(provider, PreferredFolderKind.ImageImportExport),
		});

		var target = file.File;
		if (target is null) return;

		// The extension wins over the dialog's file type, so what lands on disk always matches what it is called.
		var intoJpeg = Path.GetExtension(target.Name).ToLowerInvariant() switch
		{
			".jpg" or ".jpeg" => true,
			".png" => false,
			_ => file.SelectedFileType?.Name == jpg.Name,
		};

		try
		{
			using var buffer = new MemoryStream();
			EncodePreview(image, buffer, intoJpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png);
			await WriteFileAsync(target, buffer);
			Toast("Exported " + target.Name + ".");
		}
		catch (Exception)
		{
			Toast("Error saving image.");
		}
	}

	private static void EncodePreview(Bitmap image, Stream output, SKEncodedImageFormat format)
	{
		var size = image.PixelSize;
		// The SkiaSharp bitmap is allocated at the source's pixel size in unpremultiplied BGRA.
		// CopyPixels then fills it using that bitmap's own byte count and row stride. The quality
		// of 90 matters only for JPEG.
		using var picture = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
		image.CopyPixels(new PixelRect(size), picture.GetPixels(), picture.ByteCount, picture.RowBytes);
		// A null encode result is turned into an exception, which the caller's catch reports as
		// "Error saving image."
		using var data = picture.Encode(format, 90) ?? throw new InvalidOperationException("Image encoding failed.");
		data.SaveTo(output);
	}

	/// <summary>
	/// Reads the whole file into memory; failures to open or read surface in the caller's try
	/// block.
	/// </summary>
	private static async Task<byte[]> ReadAllBytesAsync(IStorageFile file)
	{
		await using var stream = await file.OpenReadAsync();
		using var buffer = new MemoryStream();
		await stream.CopyToAsync(buffer);
		return buffer.ToArray();
	}

	/// <summary>Writes the buffer over the file, truncating any stale tail on seekable streams.</summary>
	private static async Task WriteFileAsync(IStorageFile file, MemoryStream content)
	{
		await using var stream = await file.OpenWriteAsync();
		if (stream.CanSeek) stream.SetLength(0);
		// After IndexedImageCodec.Write or EncodePreview the buffer's position is at its end, so
		// without the rewind nothing would be copied.
		content.Position = 0;
		await content.CopyToAsync(stream);
	}

	private static string SanitizeFileName(string name)
	{
		// The set of invalid characters depends on the platform. For example, where '/' is
		// invalid, "Map/1 " becomes "Map_1"; a name that is empty or only spaces becomes "Image".
		var invalid = Path.GetInvalidFileNameChars();
		var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
		return sanitized.Length > 0 ? sanitized : "Image";
	}

	/// <summary>Shows a message through the nearest shell's toast.</summary>
	private void Toast(string message)
	{
		// The walk starts at this control and moves outward, so the closest ShellViewModel data
		// context receives the message. If none is found, the message is dropped without notice.
		foreach (var visual in this.GetSelfAndVisualAncestors())
		{
			if (visual.DataContext is ShellViewModel shell)
			{
				shell.ShowToast(message);
				return;
			}
		}
	}
}
