/*
 * Declares four protobuf enumerations whose numeric values are the wire numbers and whose
 * OriginalName attributes keep the schema spellings, so Google.Protobuf reflection and JSON
 * formatting can map C# members to their schema names. The file holds no state or logic.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace RenlaNor.GrpcDependencies.Device {

  #region Enums
  /// <summary>
  /// Zero is Undefined, so a sender field that is unset or absent on the wire decodes as Undefined
  /// rather than Usb.
  /// </summary>
  public enum SenderType {
    [pbr::OriginalName("Undefined")] Undefined = 0,
    [pbr::OriginalName("Usb")] Usb = 1,
    [pbr::OriginalName("Dongle")] Dongle = 2,
    [pbr::OriginalName("Bluetooth")] Bluetooth = 3,
  }

  /// <summary>
  /// The default of 0 is MacroPlayCount, so a message without a repeat mode reads as that mode.
  /// </summary>
  public enum MacroRepeatMode {
    [pbr::OriginalName("Macro_PlayCount")] MacroPlayCount = 0,
    [pbr::OriginalName("Macro_LoopForever")] MacroLoopForever = 1,
    [pbr::OriginalName("Macro_WhileHeld")] MacroWhileHeld = 2,
  }

  /// <summary>
  /// An absent field decodes as Unspecified (0). An unknown number read from the wire is kept as
  /// that number rather than rejected.
  /// </summary>
  public enum MouseButtonAction {
    [pbr::OriginalName("Unspecified")] Unspecified = 0,
    [pbr::OriginalName("LeftClick")] LeftClick = 1,
    [pbr::OriginalName("RightClick")] RightClick = 2,
    [pbr::OriginalName("WheelClick")] WheelClick = 3,
    [pbr::OriginalName("Forward")] Forward = 4,
    [pbr::OriginalName("Back")] Back = 5,
    [pbr::OriginalName("PlayPause")] PlayPause = 6,
    [pbr::OriginalName("NextTrack")] NextTrack = 7,
    [pbr::OriginalName("PreviousTrack")] PreviousTrack = 8,
    [pbr::OriginalName("Stop")] Stop = 9,
    [pbr::OriginalName("Mute")] Mute = 10,
    [pbr::OriginalName("VolumeUp")] VolumeUp = 11,
    [pbr::OriginalName("VolumeDown")] VolumeDown = 12,
    [pbr::OriginalName("MediaPlayer")] MediaPlayer = 13,
    [pbr::OriginalName("WwwHome")] WwwHome = 14,
    [pbr::OriginalName("MyComputer")] MyComputer = 15,
    [pbr::OriginalName("Desktop")] Desktop = 16,
    [pbr::OriginalName("WwwSearch")] WwwSearch = 17,
    [pbr::OriginalName("Macro")] Macro = 18,
  }

  /// <summary>
  /// OriginalName keeps the underscore form, for example Button_Left for ButtonLeft. Values 1 to 5
  /// share their numbers with LeftClick through Back in MouseButtonAction.
  /// </summary>
  public enum MouseButton {
    [pbr::OriginalName("Button_Unspecified")] ButtonUnspecified = 0,
    [pbr::OriginalName("Button_Left")] ButtonLeft = 1,
    [pbr::OriginalName("Button_Right")] ButtonRight = 2,
    [pbr::OriginalName("Button_Wheel")] ButtonWheel = 3,
    [pbr::OriginalName("Button_Forward")] ButtonForward = 4,
    [pbr::OriginalName("Button_Back")] ButtonBack = 5,
  }

  #endregion

}

#endregion Designer generated code
