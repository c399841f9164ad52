/* Stand-in for Windows' user32.dll under Mono: RoundedInputBorder asks for a window DC to paint its
   outline. X11 has no such DC, so GetWindowDC answers NULL (as user32 does on failure) and the
   border keeps the control's own frame. */
void *GetWindowDC(void *hwnd) { (void)hwnd; return 0; }
int ReleaseDC(void *hwnd, void *dc) { (void)hwnd; (void)dc; return 0; }
