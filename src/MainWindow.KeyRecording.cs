/*
 * Records a new keyboard shortcut for the control held in _recording. OnRecordKey filters key
 * events and builds a Hotkey from the key and the held modifiers. StopRecording stores it under
 * the setting that matches the control's name, saves, resumes hotkeys and refreshes. Changed saves
 * the settings, then refreshes.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Zahvat.Capture;

namespace Zahvat;

/// <summary>Окно во всю палитру: тёмную, как у редакторов.</summary>
sealed partial class MainWindow : Window
{
  T F<T>(string name) where T : class => (T)_root.FindName(name);

  // ---------- заполнение и связка ----------

  void Changed()
  {
    _app.Settings.Save();
    Refresh();
  }

  // ---------- запись клавиатурных сочетаний ----------

  void StopRecording(Hotkey k)
  {
    if (_recording == null) return;
    // A null k means cancel, so no setting changes, but recording state is still cleared below.
    if (k != null)
    {
      switch (_recording.Name)
      {
        case "KeyRegion": _app.Settings.RegionKey = k; break;
        case "KeyScreen": _app.Settings.ScreenKey = k; break;
        case "KeyScroll": _app.Settings.ScrollKey = k; break;
      }
      _app.Settings.Save();
    }
    _recording.Tag = null;
    _recording = null;
    _app.ResumeHotkeys();
    Refresh();
  }

  void OnRecordKey(object sender, KeyEventArgs e)
  {
    if (_recording == null) return;
    var key = e.Key == Key.System ? e.SystemKey : e.Key;
    // PrtSc ловим на отпускании, остальные клавиши — на нажатии.
    bool up = e.RoutedEvent == Keyboard.PreviewKeyUpEvent;
    e.Handled = true;

    // PrtSc acts only on key-up and every other key only on key-down, so the other event of each
    // pair is ignored.
    if (key == Key.Snapshot ? !up : up) return;
    if (key == Key.Escape) { StopRecording(null); return; }            // отменить
    // Backspace or Delete stores an empty Hotkey, which clears the shortcut.
    if (key == Key.Back || key == Key.Delete) { StopRecording(new Hotkey()); return; }
    bool modifier = key == Key.LeftShift || key == Key.RightShift ||
                    key == Key.LeftCtrl || key == Key.RightCtrl ||
                    key == Key.LeftAlt || key == Key.RightAlt ||
                    key == Key.LWin || key == Key.RWin;
    // Modifier keys alone are skipped so recording waits for a main key.
    if (modifier) return;

    // Modifiers become bit flags, for example Ctrl+Shift gives 2|4 = 6.
    int mods = 0;
    var held = Keyboard.Modifiers;
    if ((held & ModifierKeys.Alt) != 0) mods |= 1;
    if ((held & ModifierKeys.Control) != 0) mods |= 2;
    if ((held & ModifierKeys.Shift) != 0) mods |= 4;
    if ((held & ModifierKeys.Windows) != 0) mods |= 8;

    StopRecording(new Hotkey(KeyInterop.VirtualKeyFromKey(key), mods));
  }
}
