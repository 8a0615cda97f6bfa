/* Stand-in for Windows' comdlg32 open-file dialog (GetOpenFileNameW): prints one prompt line
 * with the filter and start folder, then reads the chosen path as the next line of standard
 * input with read(2), byte by byte. An empty line (or end of input) is Cancel. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

typedef struct {
    int32_t lStructSize;
    void *hwndOwner;
    void *hInstance;
    const WCHAR *lpstrFilter;
    WCHAR *lpstrCustomFilter;
    int32_t nMaxCustFilter;
    int32_t nFilterIndex;
    WCHAR *lpstrFile;
    int32_t nMaxFile;
    WCHAR *lpstrFileTitle;
    int32_t nMaxFileTitle;
    const WCHAR *lpstrInitialDir;
    const WCHAR *lpstrTitle;
    int32_t Flags;
    int16_t nFileOffset;
    int16_t nFileExtension;
    const WCHAR *lpstrDefExt;
    void *lCustData;
    void *lpfnHook;
    const WCHAR *lpTemplateName;
    void *pvReserved;
    int32_t dwReserved;
    int32_t FlagsEx;
} OPENFILENAMEW;

/* Writes a UTF-16 string as UTF-8 (the filter's NULs between parts shown as " | "). */
static void put_wide(const WCHAR *s, int double_nul)
{
    if (!s) { fputs("(none)", stdout); return; }
    for (;;) {
        uint32_t c = *s++;
        if (c == 0) {
            if (!double_nul || *s == 0) break;
            fputs(" | ", stdout);
            continue;
        }
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) putchar((int)c);
        else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | (c >> 18)); putchar(0x80 | ((c >> 12) & 0x3F)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

int GetOpenFileNameW(OPENFILENAMEW *ofn)
{
    unsigned char line[4096];
    size_t n = 0;
    unsigned char b;
    fputs("[open-file dialog] filter: ", stdout);
    put_wide(ofn->lpstrFilter, 1);
    fputs("; start folder: ", stdout);
    put_wide(ofn->lpstrInitialDir, 0);
    fputs("; type the path (empty line cancels):\n", stdout);
    fflush(stdout);
    while (read(0, &b, 1) == 1 && b != '\n')
        if (n < sizeof line - 1) line[n++] = b;
    if (n > 0 && line[n - 1] == '\r') n--;
    if (n == 0 || !ofn->lpstrFile || ofn->nMaxFile <= 0) return 0;

    /* UTF-8 to UTF-16 into the caller's buffer. */
    int32_t out = 0;
    for (size_t i = 0; i < n && out < ofn->nMaxFile - 2;) {
        uint32_t c = line[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && i < n) c = (c << 6) | (line[i++] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; ofn->lpstrFile[out++] = (WCHAR)(0xD800 + (c >> 10)); ofn->lpstrFile[out++] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else ofn->lpstrFile[out++] = (WCHAR)c;
    }
    ofn->lpstrFile[out] = 0;
    return 1;
}
