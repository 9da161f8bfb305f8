/* Stand-in for the two user32.dll hotkey calls that FutDetect imports, so they resolve under
   Mono off Windows. There is no global hotkey here: both answer as Windows does on success. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
