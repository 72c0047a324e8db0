/*
 * Stand-in for COM+ and ole32, which don't exist on Linux: built as libole32.so, found by Mono's
 * COM interop on LD_LIBRARY_PATH. It serves the COM+ tracking object (IGetAppData) and MtsGrp,
 * whose items are one COMEvents object per running application. What it serves is read, whenever
 * an object is created, from the text file that COMSVCS_DATA names (no variable, no applications):
 *   <idApp> <pid> <totalCalls> <totalInstances> <totalClasses> <callsPerSecond> [<package name>]
 *   followed, each indented, by a line per hosted component:
 *     <clsid> <references> <bound> <pooled> <inCall> <respTime> <callsCompleted> <callsFailed>
 * An application without a package name has no MtsGrp item.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t id; uint16_t guid[40]; uint32_t pid; uint32_t stats[4]; } AppData;
typedef struct { AppData data; char *name; uint32_t first, count; } App;
typedef struct { GUID clsid; uint32_t counters[7]; } ClsidData;
typedef struct { void **vtbl; const GUID *iid; long refs; App app; } Obj;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_AppData = {0xecabafb9, 0x7f19, 0x11d2, {0x97, 0x8e, 0, 0, 0xf8, 0x75, 0x7e, 0x2a}};
static const GUID IID_IGetAppData = {0xB60040E0, 0xBCF3, 0x11D1, {0x86, 0x1D, 0, 0x80, 0xC7, 0x29, 0x26, 0x4D}};
static const GUID CLSID_MtsGrp = {0x4B2E958D, 0x0393, 0x11D1, {0xB1, 0xAB, 0, 0xAA, 0, 0xBA, 0x32, 0x58}};
static const GUID IID_MtsGrp = {0x4B2E958C, 0x0393, 0x11D1, {0xB1, 0xAB, 0, 0xAA, 0, 0xBA, 0x32, 0x58}};
static const GUID IID_COMEvents = {0xBACEDF4D, 0x74AB, 0x11D0, {0xB1, 0x62, 0, 0xAA, 0, 0xBA, 0x32, 0x58}};

static App *apps;
static ClsidData *clsids;
static uint32_t nApps, nClsids;
static int loaded;

static int parse_guid(const char *s, GUID *g)
{
	uint8_t *b = g->d4;
	return sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->d1, &g->d2, &g->d3,
		b, b + 1, b + 2, b + 3, b + 4, b + 5, b + 6, b + 7) == 11;
}

static int load(void)
{
	const char *path = getenv("COMSVCS_DATA");
	char line[1024], name[1024], id[64];
	FILE *f;
	nApps = nClsids = 0;
	if (!path)
		return 1;
	if (!(f = fopen(path, "r")))
		return 0;
	while (fgets(line, sizeof line, f)) {
		App a = {0};
		ClsidData c;
		name[0] = 0;
		if ((line[0] == ' ' || line[0] == '\t') && nApps > 0 &&
			sscanf(line, "%63s %u %u %u %u %u %u %u", id, &c.counters[0], &c.counters[1], &c.counters[2],
				&c.counters[3], &c.counters[4], &c.counters[5], &c.counters[6]) == 8 && parse_guid(id, &c.clsid)) {
			clsids = realloc(clsids, (nClsids + 1) * sizeof *clsids);
			clsids[nClsids++] = c;
			apps[nApps - 1].count++;
		} else if (sscanf(line, "%u %u %u %u %u %u %1023[^\r\n]", &a.data.id, &a.data.pid, a.data.stats,
			a.data.stats + 1, a.data.stats + 2, a.data.stats + 3, name) >= 6) {
			a.name = strdup(name);
			a.first = nClsids;
			apps = realloc(apps, (nApps + 1) * sizeof *apps);
			apps[nApps++] = a;
		}
	}
	fclose(f);
	return 1;
}

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out)
{
	if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, o->iid, sizeof *iid)) {
		*out = NULL;
		return E_NOINTERFACE;
	}
	o->refs++;
	*out = o;
	return 0;
}

static long AddRef(Obj *o) { return ++o->refs; }

static long Release(Obj *o)
{
	long refs = --o->refs;
	if (refs == 0)
		free(o);
	return refs;
}

static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* The arrays are allocated with malloc: Mono's Marshal.FreeCoTaskMem frees with free. */
static HRESULT GetApps(Obj *o, uint32_t *n, AppData **out)
{
	if (!loaded)
		return E_FAIL;
	*n = nApps;
	*out = malloc(nApps * sizeof **out + 1);
	for (uint32_t i = 0; i < nApps; i++)
		(*out)[i] = apps[i].data;
	return 0;
}

static HRESULT GetAppData(Obj *o, uint32_t idApp, uint32_t *n, ClsidData **out)
{
	*n = 0;
	*out = NULL;
	for (uint32_t i = 0; i < nApps; i++)
		if (apps[i].data.id == idApp) {
			*n = apps[i].count;
			*out = malloc(*n * sizeof **out + 1);
			memcpy(*out, clsids + apps[i].first, *n * sizeof **out);
			break;
		}
	return 0;
}

/* Mono reads a BSTR as UTF-16 after a 4-byte count of its bytes, and frees it with free. */
static HRESULT get_PackageName(Obj *o, uint16_t **name)
{
	size_t len = strlen(o->app.name);
	uint32_t *block = malloc(4 + 2 * len + 2);
	*block = 2 * len;
	*name = (uint16_t *)(block + 1);
	for (size_t i = 0; i <= len; i++)
		(*name)[i] = (uint8_t)o->app.name[i];
	return 0;
}

static HRESULT GetProcessID(Obj *o, int32_t *pid)
{
	*pid = o->app.data.pid;
	return 0;
}

static void *events_vtbl[] = {QueryInterface, AddRef, Release, NotImpl, NotImpl, NotImpl, NotImpl,
	get_PackageName, NotImpl, NotImpl, NotImpl, GetProcessID};

/* The index-th application that has a package name, or NULL. */
static App *item_app(int32_t index)
{
	for (uint32_t i = 0; i < nApps; i++)
		if (apps[i].name[0] && index-- == 0)
			return &apps[i];
	return NULL;
}

static HRESULT get_Count(Obj *o, int32_t *count)
{
	for (*count = 0; item_app(*count); ++*count)
		;
	return 0;
}

static HRESULT Item(Obj *o, int32_t index, Obj **item)
{
	App *a = item_app(index);
	if (!a)
		return E_FAIL;
	*item = malloc(sizeof **item);
	**item = (Obj){events_vtbl, &IID_COMEvents, 1, *a};
	return 0;
}

static void *appdata_vtbl[] = {QueryInterface, AddRef, Release, GetApps, GetAppData};
static void *grp_vtbl[] = {QueryInterface, AddRef, Release, NotImpl, NotImpl, NotImpl, NotImpl, get_Count, Item};

HRESULT CoInitialize(void *reserved) { return 0; }

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
	Obj *o = malloc(sizeof *o);
	if (!memcmp(clsid, &CLSID_AppData, sizeof *clsid))
		*o = (Obj){appdata_vtbl, &IID_IGetAppData};
	else if (!memcmp(clsid, &CLSID_MtsGrp, sizeof *clsid))
		*o = (Obj){grp_vtbl, &IID_MtsGrp};
	else {
		free(o);
		*out = NULL;
		return REGDB_E_CLASSNOTREG;
	}
	loaded = load();
	return QueryInterface(o, iid, out);
}
