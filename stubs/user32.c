/* Stand-in for user32.dll's SendMessageW under Mono, which has no such entry point: the room box's
   cue banner is a Windows edit-control feature, so the message is ignored and 0 returned. */
#include <stdint.h>

intptr_t SendMessageW(void *hwnd, uint32_t message, intptr_t parameter, const void *text) {
    (void)hwnd; (void)message; (void)parameter; (void)text;
    return 0;
}
