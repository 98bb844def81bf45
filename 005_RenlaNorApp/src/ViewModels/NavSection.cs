/*
 * Ten navigation sections as enum values, from Presets through Firmware, numbered zero to nine.
 */
namespace RenlaNor.App.ViewModels;

public enum NavSection
{
    Presets,
    RgbLighting,
    Buttons,
    Macros,
    Dpi,
    Settings,
    Actuation,
    ExtendedKeys,
    Audio,
    Firmware,
}
