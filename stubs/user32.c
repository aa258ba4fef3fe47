/* Stand-in for the three user32.dll functions that EvriTro's window calls (Mono can't reach Windows'
   user32 on Linux). Built by stubs/setup.sh into libuser32.so beside EvriTro.exe. Not part of the product. */
#include <stdint.h>

/* IconArtwork.Native: Mono's icon handles are managed by System.Drawing; nothing native to free. */
int DestroyIcon(void *icon) { (void)icon; return 1; }

/* SoftField: EM_SETCUEBANNER has no native edit control to reach under Mono; the message is accepted and ignored. */
intptr_t SendMessage(void *window, int message, intptr_t wparam, const void *lparam) { (void)window; (void)message; (void)wparam; (void)lparam; return 0; }

/* PowerButton: SPI_GETCLIENTAREAANIMATION; this desktop has no setting, so animations count as on. */
int SystemParametersInfo(unsigned action, unsigned param, int *value, unsigned flags)
{
    (void)param; (void)flags;
    if (action != 0x1042 || value == 0) return 0;
    *value = 1;
    return 1;
}
