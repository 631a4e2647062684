/*
 * Stand-in for Windows' user32.dll, so that Launcher.exe and Game.exe run under Mono here.
 * Built as libuser32.so beside the exes. Every entry gives the plain answer of a desktop where
 * nothing is found: no window, nothing focused, no key down; a call that changes nothing
 * returns 0 or success. No logic beyond that.
 */
#include <stdint.h>

typedef void *HWND;
typedef intptr_t LRESULT;

int ReleaseCapture(void) { return 1; }
LRESULT SendMessage(HWND h, int msg, intptr_t w, intptr_t l) { return 0; }
int IsIconic(HWND h) { return 0; }
int SetForegroundWindow(HWND h) { return 0; }
int ShowWindow(HWND h, int cmd) { return 0; }
int IsWindow(HWND h) { return 0; }
int GetWindowLong(HWND h, int index) { return 0; }
int SetWindowLong(HWND h, int index, int value) { return 0; }
HWND SetParent(HWND child, HWND parent) { return 0; }
int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int MoveWindow(HWND h, int x, int y, int w, int ht, int repaint) { return 1; }
unsigned GetWindowThreadProcessId(HWND h, unsigned *pid) { if (pid) *pid = 0; return 0; }
int AttachThreadInput(unsigned from, unsigned to, int attach) { return 0; }
HWND SetFocus(HWND h) { return 0; }
HWND GetForegroundWindow(void) { return 0; }
HWND GetAncestor(HWND h, unsigned flags) { return 0; }
short GetAsyncKeyState(int key) { return 0; }
