namespace VanillaInventoryPlus;

/// <summary>
/// Owns inventory open/close state. Retained pages are a rendering concern and
/// must never be mistaken for intentional presentation.
/// </summary>
internal sealed class InventoryPresentationState {
  internal bool IsOpen { get; private set; }
  internal bool IsClosing { get; private set; }
  internal bool IsVisible => IsOpen || IsClosing;

  internal void RequestOpen() {
    IsOpen = true;
    IsClosing = false;
  }

  /// <summary>
  /// Closing lasts only while the window is still active, so stats stay presented until
  /// WindowHidden.
  /// </summary>
  internal void RequestClose(bool windowActive) {
    IsOpen = false;
    IsClosing = windowActive;
  }

  internal void WindowHidden() {
    // A reopen before the hide finished keeps IsOpen, so the late hide changes nothing.
    if (!IsOpen) IsClosing = false;
  }
}
