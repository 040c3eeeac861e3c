/*
 * Defines the protobuf enums a UI automation interface uses for keys, key modifiers, window states
 * and the outcome of an action. Every enum has Unspecified at zero, the value an unset proto3
 * field reads as, so real values start at 1. OriginalName attributes keep the UI_-prefixed schema
 * names.
 */
using global::Google.Protobuf;
using global::Google.Protobuf.Collections;
using global::Google.Protobuf.Reflection;
using global::Grpc.Core;
using grpc = global::Grpc.Core;
using pbr = global::Google.Protobuf.Reflection;

namespace IxraRia.External.RpcServer.Generated {
  /// <summary>
  /// Covers only navigation and editing keys; there are no values for letters or digits.
  /// </summary>
  internal enum UiKey {
    [pbr::OriginalName("UI_KEY_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UI_KEY_ENTER")] Enter = 1,
    [pbr::OriginalName("UI_KEY_TAB")] Tab = 2,
    [pbr::OriginalName("UI_KEY_ESCAPE")] Escape = 3,
    [pbr::OriginalName("UI_KEY_SPACE")] Space = 4,
    [pbr::OriginalName("UI_KEY_BACKSPACE")] Backspace = 5,
    [pbr::OriginalName("UI_KEY_DELETE")] Delete = 6,
    [pbr::OriginalName("UI_KEY_LEFT")] Left = 7,
    [pbr::OriginalName("UI_KEY_RIGHT")] Right = 8,
    [pbr::OriginalName("UI_KEY_UP")] Up = 9,
    [pbr::OriginalName("UI_KEY_DOWN")] Down = 10,
    [pbr::OriginalName("UI_KEY_HOME")] Home = 11,
    [pbr::OriginalName("UI_KEY_END")] End = 12,
    [pbr::OriginalName("UI_KEY_PAGE_UP")] PageUp = 13,
    [pbr::OriginalName("UI_KEY_PAGE_DOWN")] PageDown = 14,
  }

  /// <summary>
  /// Modifiers are numbered 1 to 4 in sequence, not as bit flags, so each value names exactly one
  /// modifier. Combining Control (1) and Shift (2) with OR gives 3, which is Alt.
  /// </summary>
  internal enum UiKeyModifier {
    [pbr::OriginalName("UI_KEY_MODIFIER_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UI_KEY_MODIFIER_CONTROL")] Control = 1,
    [pbr::OriginalName("UI_KEY_MODIFIER_SHIFT")] Shift = 2,
    [pbr::OriginalName("UI_KEY_MODIFIER_ALT")] Alt = 3,
    [pbr::OriginalName("UI_KEY_MODIFIER_META")] Meta = 4,
  }

  internal enum UiWindowState {
    [pbr::OriginalName("UI_WINDOW_STATE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UI_WINDOW_STATE_NORMAL")] Normal = 1,
    [pbr::OriginalName("UI_WINDOW_STATE_MINIMIZED")] Minimized = 2,
    [pbr::OriginalName("UI_WINDOW_STATE_MAXIMIZED")] Maximized = 3,
    [pbr::OriginalName("UI_WINDOW_STATE_FULL_SCREEN")] FullScreen = 4,
  }

  /// <summary>
  /// Success is Ok (1), not zero, so a result that was never set reads as Unspecified rather than
  /// as success. The other values name why an action could not be done.
  /// </summary>
  internal enum UiActionResult {
    [pbr::OriginalName("UI_ACTION_RESULT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UI_ACTION_RESULT_OK")] Ok = 1,
    [pbr::OriginalName("UI_ACTION_RESULT_NOT_FOUND")] NotFound = 2,
    [pbr::OriginalName("UI_ACTION_RESULT_NOT_VISIBLE")] NotVisible = 3,
    [pbr::OriginalName("UI_ACTION_RESULT_NOT_ENABLED")] NotEnabled = 4,
    [pbr::OriginalName("UI_ACTION_RESULT_NOT_INTERACTABLE")] NotInteractable = 5,
    [pbr::OriginalName("UI_ACTION_RESULT_APP_NOT_READY")] AppNotReady = 6,
  }
}
