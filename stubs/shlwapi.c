/* Stand-in for Windows' shlwapi.dll on machines without Windows: only StrCmpLogicalW, which
 * NaturalComparer calls. Built by stubs/native.targets as libshlwapi.dll.so beside the program.
 * Natural order over UTF-16 text: runs of digits compare by their value, the rest ignoring case,
 * so video2.mp4 sorts before video10.mp4. */
#include <stdint.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }
static uint16_t lower(uint16_t c) { return c >= 'A' && c <= 'Z' ? (uint16_t)(c + 32) : c; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (is_digit(*a) && is_digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *ea = a, *eb = b;
            while (is_digit(*ea)) ea++;
            while (is_digit(*eb)) eb++;
            /* the longer run (leading zeros skipped) is the bigger number */
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        uint16_t x = lower(*a), y = lower(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
