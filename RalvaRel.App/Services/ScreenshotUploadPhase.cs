/*
 * Defines an enum of three values, numbered 0 to 2 in declaration order.
 */
namespace RalvaRel.App.Services;

public enum ScreenshotUploadPhase
{
    Compressing,
    Uploading,
    Finalizing
}
