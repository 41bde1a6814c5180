/* Stand-in for Windows' dxgi.dll on Linux: CreateDXGIFactory1 hands back a
 * COM-shaped factory whose EnumAdapters1 (vtable slot 12) walks the fixed list
 * below, standing in for the machine's graphics hardware; each adapter answers
 * GetDesc1 (slot 10). Release is slot 2 on both. Built as dxgi.dll.so, which
 * .NET loads for DllImport("dxgi.dll"). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const struct { const char *name; uint64_t memory; uint32_t flags; } adapters[] = {
    { "Stand-in Graphics 8GB", 8ull << 30, 0 },
    { "Stand-in Software Renderer", 0, 2 },   /* DXGI_ADAPTER_FLAG_SOFTWARE */
    { "Stand-in Graphics 512MB", 512ull << 20, 0 },
};
#define ADAPTER_COUNT (sizeof adapters / sizeof adapters[0])
#define DXGI_ERROR_NOT_FOUND ((int32_t)0x887A0002)

typedef struct {
    uint16_t description[128];
    uint32_t vendor_id, device_id, sub_sys_id, revision;
    size_t dedicated_video_memory, dedicated_system_memory, shared_system_memory;
    uint32_t luid_low;
    int32_t luid_high;
    uint32_t flags;
} DXGI_ADAPTER_DESC1;

typedef struct { void **vtbl; unsigned index; } Object;

static uint32_t release(Object *self) { free(self); return 0; }

static int32_t get_desc1(Object *self, DXGI_ADAPTER_DESC1 *desc)
{
    memset(desc, 0, sizeof *desc);
    const char *name = adapters[self->index].name;
    for (int i = 0; name[i] && i < 127; i++) desc->description[i] = (uint8_t)name[i];
    desc->dedicated_video_memory = (size_t)adapters[self->index].memory;
    desc->flags = adapters[self->index].flags;
    return 0;
}

static void *adapter_vtbl[11] = { 0, 0, (void *)release, [10] = (void *)get_desc1 };

static Object *make(void **vtbl, unsigned index)
{
    Object *o = malloc(sizeof *o);
    o->vtbl = vtbl;
    o->index = index;
    return o;
}

static int32_t enum_adapters1(Object *self, unsigned index, Object **adapter)
{
    (void)self;
    if (index >= ADAPTER_COUNT) { *adapter = NULL; return DXGI_ERROR_NOT_FOUND; }
    *adapter = make(adapter_vtbl, index);
    return 0;
}

static void *factory_vtbl[13] = { 0, 0, (void *)release, [12] = (void *)enum_adapters1 };

int32_t CreateDXGIFactory1(const void *riid, Object **factory)
{
    (void)riid;
    *factory = make(factory_vtbl, 0);
    return 0;
}
