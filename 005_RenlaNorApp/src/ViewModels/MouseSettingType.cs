/*
 * Kinds of mouse setting control; Slider is the only member declared.
 */
namespace RenlaNor.App.ViewModels;

public enum MouseSettingType
{
    Slider,
}
