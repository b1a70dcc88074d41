/*
 * Carries the device name, touch mode, link label and input callbacks a viewer window needs; every
 * member is required, so an object initializer must set them all before a factory receives it.
 */
namespace PelteTo.Media.Viewer;

/// <summary>Everything the app supplies to open a viewer window.</summary>
public sealed class ViewerRequest
{
    public required string DeviceName { get; init; }
    public required bool TouchMode { get; init; }
    public required string Transport { get; init; }
    public required Action<string, double, double> OnPointer { get; init; }
    public required Action<double, double> OnScroll { get; init; }
    public required Action<string> OnText { get; init; }
    public required Action<int, bool, bool, bool, bool> OnSpecialKey { get; init; }
    public required Action<string, bool, bool, bool, bool> OnModifiedKey { get; init; }
    public required Action OnClosed { get; init; }
}
