/*
 * Wraps the user32 calls the host needs: DPI awareness and DPI queries, window state and
 * placement, and passing a string between windows with WM_COPYDATA. The DPI helpers catch
 * EntryPointNotFoundException, so on Windows versions that lack the newer functions they fall back
 * to the default awareness, to 96, or to a value the caller supplies. SendText and ReadText work
 * as a pair. The sender packs a UTF-16 string, with its terminating null and a numeric tag, into a
 * COPYDATASTRUCT. The receiver reads that structure from the message's lParam and returns the text
 * only when the tag matches.
 */
using System;
using System.Runtime.InteropServices;

static class Native {
  const int WM_COPYDATA = 0x4A;

  [StructLayout(LayoutKind.Sequential)]
  public struct RECT { public int Left, Top, Right, Bottom; }

  [StructLayout(LayoutKind.Sequential)]
  public struct NCCALCSIZE_PARAMS { public RECT rgrc0, rgrc1, rgrc2; public IntPtr lppos; }

  [StructLayout(LayoutKind.Sequential)]
  struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }

  [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int pid);
  [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
  [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
  [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hwnd);
  [DllImport("user32.dll")] public static extern bool ReleaseCapture();
  [DllImport("user32.dll", EntryPoint = "SendMessageW")] public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
  [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, ref COPYDATASTRUCT l);
  [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
  [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
  [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")] static extern uint GetDpiForSystem();
  [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);

  // Per-monitor v2 (-4), from Windows 10 1703 on.
  public static void DpiAware() {
    // A missing entry point is ignored, which leaves the process at its default awareness; a false
    // return is ignored too.
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
  }

  // GetDpiForSystem and GetDpiForWindow exist from Windows 10 1607 on.
  public static int SystemDpi() {
    // 96 is the standard DPI at 100% scaling.
    try { return (int)GetDpiForSystem(); } catch (EntryPointNotFoundException) { return 96; }
  }

  public static int WindowDpi(IntPtr hwnd, int fallback) {
    // A zero result also gives the fallback.
    try { int d = (int)GetDpiForWindow(hwnd); return d > 0 ? d : fallback; } catch (EntryPointNotFoundException) { return fallback; }
  }

  // 0x37 is SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED.
  public static void FrameChanged(IntPtr hwnd) { SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x37); }

  public static bool SendText(IntPtr hwnd, int tag, string text) {
    COPYDATASTRUCT d = new COPYDATASTRUCT();
    d.dwData = new IntPtr(tag);
    // cbData counts bytes: two per UTF-16 character plus two for the terminating null that
    // StringToHGlobalUni writes, so "ab" gives 6.
    d.cbData = (text.Length + 1) * 2;
    d.lpData = Marshal.StringToHGlobalUni(text);
    // SendMessage returns only after the receiver has handled the message, so the buffer can be
    // freed here; a reply of 1 counts as delivered.
    try { return SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref d) == new IntPtr(1); }
    finally { Marshal.FreeHGlobal(d.lpData); }
  }

  public static string ReadText(IntPtr lParam, int tag) {
    // lParam must be the pointer carried by a WM_COPYDATA message.
    COPYDATASTRUCT d = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
    if (d.dwData != new IntPtr(tag)) return null;
    // cbData / 2 characters includes the null that SendText adds, and TrimEnd removes it along
    // with any trailing nulls in the text itself.
    return Marshal.PtrToStringUni(d.lpData, d.cbData / 2).TrimEnd('\0');
  }
}
