/*
 * Shared by the native controller stand-ins (xinput.c, sdl2.c): reads the n-th line of one api
 * from the file named by STUB_PADS (HOST.md), "api name buttons pressed hat lt rt". The file is
 * read again on every call, so rewriting it presses or releases buttons.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct pad { char name[128]; int buttons, hat, lt, rt; unsigned long pressed; };

/* Returns 1 and fills pad when the file has an n-th line (from 0) of api, else 0. */
static int pad_line(const char *api, int n, struct pad *pad)
{
    const char *path = getenv("STUB_PADS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512], kind[32], pressed[32];
    struct pad read;
    int found = 0;
    if (!file) return 0;
    /* Each line is read into its own pad, so that pad is left as it was when no line matches. */
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "%31s %127s %d %31s %d %d %d", kind, read.name, &read.buttons, pressed,
                   &read.hat, &read.lt, &read.rt) == 7 && strcmp(kind, api) == 0 && n-- == 0) {
            read.pressed = strtoul(pressed, NULL, 0);
            *pad = read;
            found = 1;
            break;
        }
    fclose(file);
    return found;
}
