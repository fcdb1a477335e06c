/*
 * Stand-in for SDL2.dll: a shim over Debian's libSDL2. SDL_InitSubSystem starts the real one, then
 * attaches one virtual game controller per `sdl` line of STUB_PADS, whose Update callback sets its
 * buttons, first hat and trigger axes 4 and 5 from the file. Every other SDL function is libSDL2's
 * own, found through this library's link to it.
 */
#include <dlfcn.h>
#include <SDL2/SDL.h>
#include "pads.h"

static SDL_JoystickID ids[16];

static void SDLCALL update(void *userdata)
{
    int n = (int)(intptr_t)userdata, i;
    SDL_Joystick *joystick = SDL_JoystickFromInstanceID(ids[n]);
    struct pad pad = { 0 };
    if (!joystick) return;
    pad_line("sdl", n, &pad); /* a line taken out of the file reads as idle */
    for (i = 0; i < SDL_JoystickNumButtons(joystick) && i < 64; i++)
        SDL_JoystickSetVirtualButton(joystick, i, (pad.pressed >> i) & 1);
    SDL_JoystickSetVirtualHat(joystick, 0, (Uint8)pad.hat);
    /* Triggers 0-255 span the whole axis; SDL's controller mapping halves that to 0-32767. */
    SDL_JoystickSetVirtualAxis(joystick, 4, (Sint16)(pad.lt * 257 - 32768));
    SDL_JoystickSetVirtualAxis(joystick, 5, (Sint16)(pad.rt * 257 - 32768));
}

int SDL_InitSubSystem(Uint32 flags)
{
    int (*init)(Uint32) = (int (*)(Uint32))dlsym(dlopen("libSDL2-2.0.so.0", RTLD_NOW), "SDL_InitSubSystem");
    int result = init(flags), n;
    struct pad pad;
    static char names[16][128];
    if (result != 0 || !(flags & SDL_INIT_JOYSTICK)) return result;
    for (n = 0; n < 16 && pad_line("sdl", n, &pad); n++) {
        SDL_VirtualJoystickDesc desc = { 0 };
        strcpy(names[n], pad.name);
        desc.version = SDL_VIRTUAL_JOYSTICK_DESC_VERSION;
        desc.type = SDL_JOYSTICK_TYPE_GAMECONTROLLER;
        desc.naxes = 6;
        desc.nbuttons = (Uint16)pad.buttons;
        desc.nhats = 1;
        desc.name = names[n];
        desc.userdata = (void *)(intptr_t)n;
        desc.Update = update;
        ids[n] = SDL_JoystickGetDeviceInstanceID(SDL_JoystickAttachVirtualEx(&desc));
    }
    return result;
}
