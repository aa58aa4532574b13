/* Stand-in for a d3d9 library and its device: one adapter, and a device that keeps a back buffer
   which Clear fills. Only the vtable slots that VkProbe.cs calls are filled. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define D3DERR_INVALIDCALL ((int32_t)0x8876086C)

typedef struct { void **vtbl; uint32_t *buffer, size; } Device;

static uint32_t D3dRelease(void *self) { return 0; }
static uint32_t GetAdapterCount(void *self) { return 1; }

static int32_t GetAdapterIdentifier(void *self, uint32_t adapter, uint32_t flags, char *ident)
{
    if (adapter != 0) return D3DERR_INVALIDCALL;
    memset(ident, 0, 1104);
    strcpy(ident + 512, "RensaRix d3d9 stand-in");
    *(int64_t *)(ident + 1056) = (int64_t)9 << 48 | (int64_t)18 << 32 | 13 << 16 | 4052;
    *(uint32_t *)(ident + 1064) = 0x1ab;
    *(uint32_t *)(ident + 1068) = 0x2c;
    return 0;
}

static int32_t DeviceRelease(Device *self) { free(self->buffer); free(self); return 0; }
static int32_t Present(Device *self, void *a, void *b, void *c, void *d) { return 0; }

static int32_t Clear(Device *self, uint32_t count, void *rects, uint32_t flags, uint32_t color, float z, uint32_t stencil)
{
    uint32_t i;
    if (flags & 1 /* D3DCLEAR_TARGET */)
        for (i = 0; i < self->size; i++) self->buffer[i] = color;
    return 0;
}

static void *device_vtbl[44] = { [2] = DeviceRelease, [17] = Present, [43] = Clear };

/* pp: D3DPRESENT_PARAMETERS in the 32-bit layout: width, height, ..., hDeviceWindow at 7 */
static int32_t CreateDevice(void *self, uint32_t adapter, uint32_t type, void *hwnd, uint32_t flags, const uint32_t *pp, Device **out)
{
    Device *dev;
    *out = NULL;
    if (adapter != 0 || (!hwnd && !pp[7]) || !pp[0] || !pp[1]) return D3DERR_INVALIDCALL;
    dev = malloc(sizeof *dev);
    dev->vtbl = device_vtbl;
    dev->size = pp[0] * pp[1];
    dev->buffer = calloc(dev->size, 4);
    *out = dev;
    return 0;
}

static void *d3d_vtbl[17] = { [2] = D3dRelease, [4] = GetAdapterCount, [5] = GetAdapterIdentifier, [16] = CreateDevice };
static void **d3d = d3d_vtbl;

void *Direct3DCreate9(uint32_t sdk)
{
    return sdk == 32 ? &d3d : NULL;
}
