/* Stand-in for the OLE calls of Windows that src/ActiveObject.cs makes, and that a running server
 * makes to register itself: CLSIDFromProgID (ole32.dll), RegisterActiveObject, RevokeActiveObject and
 * GetActiveObject (oleaut32.dll). A running-object table of this process; the CLSID is derived from
 * the ProgID. The net48 build compiles it as libole32.so and liboleaut32.so beside the assembly, where
 * Mono's DllImport of "ole32.dll" and "oleaut32.dll" finds them. */
#include <stdint.h>
#include <string.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define MK_E_UNAVAILABLE ((int32_t)0x800401E3)
#define TABLE_SIZE 16

typedef struct { uint8_t bytes[16]; } guid;

/* The start of every COM object: its vtable, whose first three slots are IUnknown's. */
typedef struct unknown unknown;
typedef struct {
    void *query_interface;
    uint32_t (*add_ref)(unknown *self);
    uint32_t (*release)(unknown *self);
} unknown_vtbl;
struct unknown { const unknown_vtbl *vtbl; };

static struct { guid clsid; unknown *object; } table[TABLE_SIZE];

int32_t CLSIDFromProgID(const uint16_t *prog_id, guid *clsid)
{
    /* FNV-1a over the UTF-16 name, twice, fills the 16 bytes. */
    uint64_t hash = 14695981039346656037ULL;
    for (const uint16_t *c = prog_id; *c; c++)
        hash = (hash ^ *c) * 1099511628211ULL;
    memcpy(clsid->bytes, &hash, 8);
    hash = (hash ^ 0x5A) * 1099511628211ULL;
    memcpy(clsid->bytes + 8, &hash, 8);
    return S_OK;
}

int32_t RegisterActiveObject(unknown *object, const guid *clsid, uint32_t flags, uint32_t *registration)
{
    (void)flags;
    for (uint32_t slot = 0; slot < TABLE_SIZE; slot++) {
        if (table[slot].object == NULL) {
            object->vtbl->add_ref(object);
            table[slot].clsid = *clsid;
            table[slot].object = object;
            *registration = slot + 1;
            return S_OK;
        }
    }
    return E_OUTOFMEMORY;
}

int32_t RevokeActiveObject(uint32_t registration, void *reserved)
{
    (void)reserved;
    if (registration == 0 || registration > TABLE_SIZE || table[registration - 1].object == NULL)
        return E_INVALIDARG;
    unknown *object = table[registration - 1].object;
    table[registration - 1].object = NULL;
    object->vtbl->release(object);
    return S_OK;
}

int32_t GetActiveObject(const guid *clsid, void *reserved, unknown **object)
{
    (void)reserved;
    for (uint32_t slot = 0; slot < TABLE_SIZE; slot++) {
        if (table[slot].object != NULL && memcmp(&table[slot].clsid, clsid, sizeof *clsid) == 0) {
            *object = table[slot].object;
            (*object)->vtbl->add_ref(*object);
            return S_OK;
        }
    }
    *object = NULL;
    return MK_E_UNAVAILABLE;
}
