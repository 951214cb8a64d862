/*
 * Stand-in for Windows user32.dll under Mono on Linux, for tests and tries.
 * Mono maps DllImport("user32.dll") to libuser32.so beside the exe. These no-op exports
 * cover the user32 calls of the first-commit files: PosTiny.SetCue (SendMessage,
 * EM_SETCUEBANNER) and the UiKit.Native.cs border painters (GetWindowDC/ReleaseDC).
 * No placeholder text is drawn and nothing is painted: each call answers "nothing done".
 */
#include <stdint.h>

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, const void *lParam) { return 0; }
intptr_t SendMessageW(void *hWnd, int msg, intptr_t wParam, const void *lParam) { return 0; }
void *GetWindowDC(void *hWnd) { return 0; }
int ReleaseDC(void *hWnd, void *hDC) { return 0; }
