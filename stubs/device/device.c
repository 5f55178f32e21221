/*
 * Stands in for the native libraries of a Windows Mobile device that the program calls through
 * DllImport: aygshell (shell notifications), coredll (sound, system parameters, idle timer) and
 * cellcore (Connection Manager). Built as libaygshell.so, libcoredll.so and libcellcore.so by
 * device.targets. Each entry point does a device's part plainly: notifications and sounds are
 * written as lines to standard error, the network is always connected, and the platform type is
 * "PocketPC", or "SmartPhone" when the environment variable DEVICE_PLATFORM says so.
 *
 * Strings: Mono on Linux passes strings of the default or Ansi character set (LPTStr included) as
 * UTF-8, and those of CharSet.Unicode as UTF-16.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>

typedef uint16_t wchar16;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* aygshell */

/* NotificationEx.SHNOTIFICATIONDATA */
typedef struct
{
	int cbStruct;
	int dwID;
	int npPriority;
	int csDuration;
	void *hicon;
	int grfFlags;
	GUID clsid;
	void *hwndSink;
	const char *pszHTML;
	const char *pszTitle;
	int lParam;
} SHNOTIFICATIONDATA;

/* Writes s with line breaks as spaces, so that each call stays one line. */
static void put(const char *s)
{
	for (; s && *s; s++)
		fputc(*s == '\n' || *s == '\r' ? ' ' : *s, stderr);
}

static void notification(const char *what, const SHNOTIFICATIONDATA *n)
{
	fprintf(stderr, "notification %s: id=%d title=\"", what, n->dwID);
	put(n->pszTitle);
	fputs("\" text=\"", stderr);
	put(n->pszHTML);
	fputs("\"\n", stderr);
}

int SHNotificationAdd(const SHNOTIFICATIONDATA *n)
{
	notification("add", n);
	return 0;
}

int SHNotificationUpdate(int mask, const SHNOTIFICATIONDATA *n)
{
	notification("update", n);
	return 0;
}

int SHNotificationRemove(const GUID *clsid, int id)
{
	fprintf(stderr, "notification remove: id=%d\n", id);
	return 0;
}

/* coredll */

int PlaySound(const char *sound, void *module, int flags)
{
	fputs("sound: ", stderr);
	put(sound);
	fputc('\n', stderr);
	return 1;
}

/* SPI_GETPLATFORMTYPE: the answer goes as UTF-16 into pvParam. */
int SystemParametersInfo(unsigned uiAction, unsigned uiParam, wchar16 *pvParam, unsigned fWinIni)
{
	const char *env = getenv("DEVICE_PLATFORM");
	const char *type = env && strcmp(env, "SmartPhone") == 0 ? "SmartPhone" : "PocketPC";
	size_t i, n = strlen(type);
	for (i = 0; i <= n; i++)
		pvParam[i] = (wchar16)type[i];
	return 1;
}

void SystemIdleTimerReset(void)
{
}

/* cellcore: a single network, always connected; every URL maps to it. */

#define CONNMGR_STATUS_CONNECTED 0x10
#define CONNMGR_STATUS_NOPATHTODESTINATION 0x24
#define E_FAIL ((int)0x80004005)

/* The head of the native CONNMGR_CONNECTIONINFO, up to the destination network. */
typedef struct
{
	uint32_t cbSize, dwParams, dwFlags, dwPriority;
	int32_t bExclusive, bDisabled;
	GUID guidDestNet;
} CONNMGR_CONNECTIONINFO;

int ConnMgrMapURL(const wchar16 *url, GUID *guid, void *index)
{
	memset(guid, 0, sizeof(GUID));
	guid->d1 = 1;
	return 0;
}

/* Connects to the destination network only when it is the one network above. */
int ConnMgrEstablishConnectionSync(const CONNMGR_CONNECTIONINFO *info, void **connection, uint32_t timeout, uint32_t *status)
{
	GUID network;
	ConnMgrMapURL(NULL, &network, NULL);
	if (memcmp(&info->guidDestNet, &network, sizeof(GUID)) != 0) {
		fprintf(stderr, "network: no path to destination\n");
		*status = CONNMGR_STATUS_NOPATHTODESTINATION;
		return E_FAIL;
	}
	fprintf(stderr, "network: connected\n");
	*connection = (void *)1;
	*status = CONNMGR_STATUS_CONNECTED;
	return 0;
}

int ConnMgrConnectionStatus(void *connection, uint32_t *status)
{
	*status = CONNMGR_STATUS_CONNECTED;
	return 0;
}

int ConnMgrReleaseConnection(void *connection, int cache)
{
	fprintf(stderr, "network: released\n");
	return 0;
}
