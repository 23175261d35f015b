using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using DraleVel.Types;

namespace DraleVel.Controls;

/// <summary>
/// Avalonia control that hosts a native <see cref="IPlatformHandle"/> provided by an extension.
/// Bind <see cref="ContentHandle"/> to a <see cref="PlatformHandleDto"/>; the host adopts the handle
/// for its lifetime and does NOT dispose it when the control is removed (ownership stays with the
/// caller). If <see cref="ContentHandle"/> is unset, falls back to a native child window so
/// extensions without a handle remain functional.
/// </summary>
public class ExtensionContentHost : NativeControlHost
{
	public static readonly StyledProperty<PlatformHandleDto?> ContentHandleProperty =
		AvaloniaProperty.Register<ExtensionContentHost, PlatformHandleDto?>(nameof(ContentHandle));

	/// <summary>
	/// Recorded when the native control is created, so destruction matches the handle actually
	/// created even if ContentHandle changes later.
	/// </summary>
	private bool _hostOwnsHandle;

	public PlatformHandleDto? ContentHandle
	{
		get => GetValue(ContentHandleProperty);
		set => SetValue(ContentHandleProperty, value);
	}

	protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
	{
		if (ContentHandle is { } h)
		{
			// Extension owns handle; host just adopts it. No disposal on detach.
			_hostOwnsHandle = false;
			// The handle and descriptor are read once here.
			return new PlatformHandle(h.Handle, h.HandleDescriptor);
		}

		// No handle given - fresh native child window, host owns it.
		_hostOwnsHandle = true;
		return base.CreateNativeControlCore(parent);
	}

	protected override void DestroyNativeControlCore(IPlatformHandle control)
	{
		if (_hostOwnsHandle)
		{
			// An adopted handle is never destroyed here; its owner must release it.
			base.DestroyNativeControlCore(control);
		}
	}
}
