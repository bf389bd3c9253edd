/* Stand-in for Windows' user32.dll under Mono: MessageBoxW prints the caption and the text
   to standard output instead of showing a dialog, and answers IDOK. Built as libuser32.so
   beside Program.exe, where Mono finds it for DllImport("user32.dll"). */
#include <stdio.h>

static void put_utf16(const unsigned short *s) {
    while (s && *s) {
        unsigned long c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) putchar((int)c);
        else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | (c >> 18)); putchar(0x80 | ((c >> 12) & 0x3F)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

int MessageBoxW(void *owner, const unsigned short *text, const unsigned short *caption, unsigned type) {
    (void)owner; (void)type;
    put_utf16(caption);
    fputs(": ", stdout);
    put_utf16(text);
    putchar('\n');
    fflush(stdout);
    return 1;
}
