/*
 * Three log severities, numbered upward from Info to Error.
 */
namespace Cine.Core.Diagnostics;

public enum LogLevel
{
    Info = 0,
    Warn = 1,
    Error = 2,
}
