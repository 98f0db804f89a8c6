/* Stand-in for the Windows functions that MixerControl imports (kernel32, winmm, ole32's Core
 * Audio), built as libkernel32.dll.so with libwinmm.dll.so and libole32.dll.so linked to it, so
 * that all three share one device table. StubPlugDevice and StubSetDeviceState play the user:
 * no device is there until one is plugged in. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t wchar;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
/* MIXERCAPSW and WAVEINCAPSW: the same size, and the name at the same offset. */
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; wchar szPname[32]; uint32_t rest[2]; } CAPS;
typedef struct { wchar name[32]; int capture; uint32_t state; } Device;
typedef struct { const void *vtbl; const GUID *iid; int refs, count, index[64]; } Object;
typedef int (*StateChanged)(void *self, const wchar *id, uint32_t state);

static Device devices[64];
static int deviceCount;
static void *clients[16];
static int clientCount;

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDeviceCollection = { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };

#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5

uint32_t GetTickCount(void)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

static void Copy(wchar *to, const wchar *from)
{
	memset(to, 0, sizeof(devices[0].name));
	for (int i = 0; i < 31 && from[i]; i++)
		to[i] = from[i];
}

/* The user's part: plug a device in, and change a plugged device's state. */
void StubPlugDevice(const wchar *name, int capture)
{
	if (deviceCount == 64)
		return;
	Copy(devices[deviceCount].name, name);
	devices[deviceCount].capture = capture;
	devices[deviceCount++].state = 1;
}

static int Find(const wchar *name)
{
	wchar key[32];
	Copy(key, name);
	for (int i = 0; i < deviceCount; i++)
		if (!memcmp(devices[i].name, key, sizeof(key)))
			return i;
	return -1;
}

void StubSetDeviceState(const wchar *name, uint32_t state)
{
	int i = Find(name);
	if (i < 0)
		return;
	devices[i].state = state;
	for (int c = 0; c < clientCount; c++)
		(*(StateChanged **)clients[c])[3](clients[c], devices[i].name, state);
}

/* winmm: a mixer for each device, a wave-in device for each active capture device. */
uint32_t mixerGetNumDevs(void)
{
	return deviceCount;
}

uint32_t mixerOpen(void **phmx, uint32_t id, void *callback, void *instance, uint32_t flags)
{
	if (id >= (uint32_t)deviceCount)
		return MMSYSERR_BADDEVICEID;
	*phmx = (void *)(uintptr_t)(id + 1);
	return 0;
}

uint32_t mixerClose(void *hmx)
{
	return hmx && (uintptr_t)hmx <= (uintptr_t)deviceCount ? 0 : MMSYSERR_INVALHANDLE;
}

static uint32_t Caps(int i, CAPS *caps, uint32_t size)
{
	if (i < 0)
		return MMSYSERR_BADDEVICEID;
	memset(caps, 0, sizeof(CAPS));
	memcpy(caps->szPname, devices[i].name, sizeof(caps->szPname));
	return 0;
}

uint32_t mixerGetDevCapsW(uint32_t id, CAPS *caps, uint32_t size)
{
	return Caps(id < (uint32_t)deviceCount ? (int)id : -1, caps, size);
}

static int WaveIn(uint32_t id)
{
	for (int i = 0; i < deviceCount; i++)
		if (devices[i].capture && devices[i].state == 1 && id-- == 0)
			return i;
	return -1;
}

uint32_t waveInGetNumDevs(void)
{
	uint32_t n = 0;
	while (WaveIn(n) >= 0)
		n++;
	return n;
}

uint32_t waveInGetDevCapsW(uint32_t id, CAPS *caps, uint32_t size)
{
	return Caps(WaveIn(id), caps, size);
}

/* ole32: the Core Audio device enumerator, its collections and endpoints, all one Object. */
static int AddRef(Object *self)
{
	return ++self->refs;
}

static int Release(Object *self)
{
	int refs = --self->refs;
	if (refs == 0)
		free(self);
	return refs;
}

static int QueryInterface(Object *self, const GUID *iid, void **out)
{
	*out = NULL;
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID)))
		return E_NOINTERFACE;
	AddRef(self);
	*out = self;
	return 0;
}

static int NotImplemented()
{
	return E_NOTIMPL;
}

static Object *New(const void *vtbl, const GUID *iid)
{
	Object *object = calloc(1, sizeof(Object));
	object->vtbl = vtbl;
	object->iid = iid;
	object->refs = 1;
	return object;
}

static int GetId(Object *self, wchar **id)
{
	*id = malloc(sizeof(devices[0].name));
	memcpy(*id, devices[self->index[0]].name, sizeof(devices[0].name));
	return 0;
}

static const void *deviceVtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, GetId };

static int GetCount(Object *self, uint32_t *count)
{
	*count = self->count;
	return 0;
}

static int Item(Object *self, uint32_t n, Object **device)
{
	if (n >= (uint32_t)self->count)
		return E_INVALIDARG;
	*device = New(deviceVtbl, &IID_IMMDevice);
	(*device)->index[0] = self->index[n];
	return 0;
}

static const void *collectionVtbl[] = { QueryInterface, AddRef, Release, GetCount, Item };

static int EnumAudioEndpoints(Object *self, int flow, uint32_t mask, Object **out)
{
	Object *collection = New(collectionVtbl, &IID_IMMDeviceCollection);
	for (int i = 0; i < deviceCount; i++)
		if ((flow == 2 || flow == devices[i].capture) && (devices[i].state & mask))
			collection->index[collection->count++] = i;
	*out = collection;
	return 0;
}

static int RegisterEndpointNotificationCallback(Object *self, void *client)
{
	if (clientCount == 16)
		return E_OUTOFMEMORY;
	((int (**)(void *))*(void **)client)[1](client);
	clients[clientCount++] = client;
	return 0;
}

static const void *enumeratorVtbl[] = { QueryInterface, AddRef, Release, EnumAudioEndpoints,
	NotImplemented, NotImplemented, RegisterEndpointNotificationCallback };

int CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
	*out = NULL;
	if (memcmp(clsid, &CLSID_MMDeviceEnumerator, sizeof(GUID)))
		return REGDB_E_CLASSNOTREG;
	Object *enumerator = New(enumeratorVtbl, &IID_IMMDeviceEnumerator);
	int hr = QueryInterface(enumerator, iid, out);
	Release(enumerator);
	return hr;
}
