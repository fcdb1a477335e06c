/*
 * Stand-in for xinput1_4.dll (XInput): XInputGetState for slots 0-3 from the `xinput` lines of
 * STUB_PADS in file order. It has no ordinal #100, so callers fall back to XInputGetState.
 */
#include <stdint.h>
#include "pads.h"

/* XINPUT_STATE: packet number, then XINPUT_GAMEPAD (button word, two trigger bytes, four thumbs). */
struct state { uint32_t packet; uint16_t buttons; uint8_t lt, rt; int16_t thumbs[4]; };

uint32_t XInputGetState(uint32_t slot, struct state *state)
{
    static uint32_t packet;
    struct pad pad;
    memset(state, 0, sizeof *state);
    if (slot > 3 || !pad_line("xinput", (int)slot, &pad)) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    state->packet = ++packet;
    state->buttons = (uint16_t)pad.pressed;
    state->lt = (uint8_t)pad.lt;
    state->rt = (uint8_t)pad.rt;
    return 0;
}
