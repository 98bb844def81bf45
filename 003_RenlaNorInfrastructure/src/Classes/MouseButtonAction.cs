/*
 * Actions a mouse button can be bound to: clicks, media and volume keys, shell shortcuts and a
 * macro, with Unspecified as the default zero value.
 */
namespace RenlaNor.Infrastructure.Classes
{
    public enum MouseButtonAction
    {
        Unspecified,
        LeftClick,
        RightClick,
        WheelClick,
        Forward,
        Back,
        PlayPause,
        NextTrack,
        PreviousTrack,
        Stop,
        Mute,
        VolumeUp,
        VolumeDown,
        MediaPlayer,
        WwwHome,
        MyComputer,
        Desktop,
        WwwSearch,
        Macro,
    }
}
