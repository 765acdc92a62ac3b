/* Stand-in for Windows' user32, so that Native's imports resolve under Mono (built as
   libuser32.dll.so). Plain answers: calls accepted, 96 dpi, no window maximised, no other
   window known. */
#include <stdint.h>

int AllowSetForegroundWindow(int pid) { return 1; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { *pid = 0; return 0; }
int IsWindow(void *hwnd) { return 0; }
int IsZoomed(void *hwnd) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }
uint32_t GetDpiForSystem(void) { return 96; }
uint32_t GetDpiForWindow(void *hwnd) { return 96; }
