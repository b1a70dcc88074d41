/*
 * Immutable breadcrumb entry pairing a display title with its path, with IsLast defaulting to
 * false.
 */
namespace PelteTo.App.ViewModels;

public sealed record Crumb(string Title, string Path, bool IsLast = false);
