namespace PelteTo.Core.Logging;

/// <summary>How an activity entry is presented to the user.</summary>
public enum ActivityKind
{
    Info,
    Success,
    Warn,
    Error,
    Transfer,
    Neutral,
}
