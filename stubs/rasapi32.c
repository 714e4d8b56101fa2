/*
 * Stand-in for Windows Remote Access and the VPN server behind it, so that
 * VpnHelper runs on Linux unchanged. It dials no network. Built as
 * librasapi32.dll.so (the six rasapi32.dll functions that VpnHelper calls)
 * and, with -DRASDIAL_MAIN, as rasdial.exe.
 *
 * Its state lives in files beside the user's phonebook, in
 * $XDG_CONFIG_HOME (else ~/.config)/Microsoft/Network/Connections/Pbk:
 *   rasphone.pbk   the phonebook, a [name] section an entry
 *   accounts.txt   what the VPN server accepts, "user password" a line
 *   <entry>.cred   the user and password stored by RasSetCredentialsW
 *   <entry>.eap    the EAP user data stored by RasSetEapUserDataW
 *   connections    the connections, "handle state entry" a line
 */
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_HANDLE              6
#define ERROR_BUFFER_TOO_SMALL            603
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_AUTHENTICATION_FAILURE      691
#define ERROR_RASMAN_CANNOT_INITIALIZE    711
#define RASCS_ConnectDevice 2
#define RASCS_Authenticate  5
#define RASCS_AuthNotify    6
#define RASCS_Connected     0x2000
#define RASCS_Disconnected  0x2001
#define WM_RASDIALEVENT     0xCCCD
#define PATH    4096
#define NAME    1024
#define MAXCONN 64

typedef uint16_t WCHAR;
typedef uint32_t DWORD;

// The structs as VpnHelper.cs declares them (Pack=4 where it says so).
#pragma pack(push, 4)
typedef struct {
    DWORD dwSize;
    void *hrasconn;
    WCHAR szEntryName[257], szDeviceType[17], szDeviceName[129], szPhonebook[260];
    DWORD dwSubEntry, guidEntry[4], dwFlags;
    int64_t luid;
    DWORD guidCorrelationId[4];
} RASCONN;

typedef struct {
    DWORD dwSize, rasconnstate, dwError;
    WCHAR szDeviceType[17], szDeviceName[129], szPhoneNumber[129];
    DWORD localEndPointType;
    uint8_t localEndPointAddr[16];
    DWORD remoteEndPointType;
    uint8_t remoteEndPointAddr[16];
    DWORD rasconnsubstate;
} RASCONNSTATUS;

typedef struct {
    DWORD dwSize;
    WCHAR szEntryName[257], szPhoneNumber[129], szCallbackNumber[129];
    WCHAR szUserName[257], szPassword[257], szDomain[16];
    DWORD dwSubEntry;
    uintptr_t dwCallbackId;
    DWORD dwIfIndex;
} RASDIALPARAMS;
#pragma pack(pop)

typedef struct {
    DWORD dwSize, dwMask;
    WCHAR szUserName[257], szPassword[257], szDomain[16];
} RASCREDENTIALS;

// Returns nonzero to go on being notified, 0 to be told no more of this dial.
typedef DWORD (*RasDialFunc2)(uintptr_t dwCallbackId, DWORD dwSubEntry, void *hrasconn,
                              unsigned unMsg, DWORD rascs, DWORD dwError, DWORD dwExtendedError);

// One line of the connections file.
typedef struct { long handle; int state; char entry[NAME]; } conn;

// One dial: its connection, what it dials with, and whom it reports to.
typedef struct { long handle; char entry[NAME], user[NAME], pass[NAME]; RasDialFunc2 notify; } dial_job;

// Converts a string between UTF-16LE and UTF-8; out is zeroed first and stays zero-ended.
static void convert(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    char *ip = (char *)in, *op = out;
    memset(out, 0, outlen);
    outlen -= 2;
    iconv(cd, &ip, &inlen, &op, &outlen);
    iconv_close(cd);
}

// A zero-ended UTF-16 string as UTF-8, in buf.
static char *utf8(const WCHAR *s, char *buf, size_t size)
{
    size_t n = 0;
    while (s[n]) n++;
    convert("UTF-8", "UTF-16LE", s, n * 2, buf, size);
    return buf;
}

// The path of the file name + ext beside the user's phonebook, in buf.
static char *state_path(char *buf, const char *name, const char *ext)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    if (config && *config == '/')
        snprintf(buf, PATH, "%s/Microsoft/Network/Connections/Pbk/%s%s", config, name, ext);
    else
        snprintf(buf, PATH, "%s/.config/Microsoft/Network/Connections/Pbk/%s%s", getenv("HOME"), name, ext);
    return buf;
}

// The phonebook that the caller names, else the user's.
static char *book_path(const WCHAR *pbk, char *buf)
{
    return pbk ? utf8(pbk, buf, PATH) : state_path(buf, "rasphone.pbk", "");
}

// Whether the phonebook has a [entry] section.
static int has_entry(const char *book, const char *entry)
{
    char want[NAME + 3], line[NAME + 3];
    int found = 0;
    FILE *f = fopen(book, "r");
    snprintf(want, sizeof want, "[%s]", entry);
    while (f && !found && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        found = !strcasecmp(line, want);
    }
    if (f) fclose(f);
    return found;
}

// Writes len bytes to the file name + ext beside the phonebook; len 0 removes it.
static void write_state(const char *name, const char *ext, const void *data, size_t len)
{
    char path[PATH];
    FILE *f;
    if (!len) { remove(state_path(path, name, ext)); return; }
    if ((f = fopen(state_path(path, name, ext), "wb"))) { fwrite(data, 1, len, f); fclose(f); }
}

// The connections: their count, or -1 when the file can't be read (no file holds none).
static int read_conns(conn *c)
{
    char path[PATH];
    int n = 0;
    FILE *f = fopen(state_path(path, "connections", ""), "r");
    if (!f) return errno == ENOENT ? 0 : -1;
    while (n < MAXCONN && fscanf(f, "%ld %d %1023[^\n]\n", &c[n].handle, &c[n].state, c[n].entry) == 3) n++;
    if (ferror(f)) n = -1;
    fclose(f);
    return n;
}

// Sets connection h to state st (h 0: adds one under a new handle; st -1: removes it).
// Returns its handle, 0 when the connections can't be read or written.
static long put_conn(long h, int st, const char *entry)
{
    conn c[MAXCONN];
    char path[PATH];
    int n = read_conns(c), i;
    long top = 0;
    FILE *f;
    if (n < 0 || !(f = fopen(state_path(path, "connections", ""), "w"))) return 0;
    for (i = 0; i < n; i++)
    {
        if (c[i].handle > top) top = c[i].handle;
        if (c[i].handle != h) fprintf(f, "%ld %d %s\n", c[i].handle, c[i].state, c[i].entry);
    }
    if (!h) h = top + 1;
    if (st != -1) fprintf(f, "%ld %d %s\n", h, st, entry);
    fclose(f);
    return h;
}

// The VPN server: 0 when accounts.txt has the line "user password", else 691.
static int authenticate(const char *user, const char *pass)
{
    char path[PATH], want[2 * NAME + 2], line[2 * NAME + 2];
    int rc = ERROR_AUTHENTICATION_FAILURE;
    FILE *f = fopen(state_path(path, "accounts.txt", ""), "r");
    snprintf(want, sizeof want, "%s %s", user, pass);
    while (f && rc && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (!strcmp(line, want)) rc = 0;
    }
    if (f) fclose(f);
    return rc;
}

// Dials: each state goes to the connections file and the notifier, if any, until it
// returns 0; at the end the server's answer, RASCS_Connected or the error. Returns 0 or the error.
static int dial(dial_job *d)
{
    static const int progress[] = { 0 /* RASCS_OpenPort */, RASCS_ConnectDevice, RASCS_Authenticate };
    int i, rc;
    for (i = 0; i < 3; i++)
    {
        put_conn(d->handle, progress[i], d->entry);
        if (d->notify && !d->notify(0, 0, (void *)d->handle, WM_RASDIALEVENT, progress[i], 0, 0)) d->notify = NULL;
    }
    rc = authenticate(d->user, d->pass);
    put_conn(d->handle, rc ? RASCS_Disconnected : RASCS_Connected, d->entry);
    if (d->notify) d->notify(0, 0, (void *)d->handle, WM_RASDIALEVENT, rc ? RASCS_AuthNotify : RASCS_Connected, rc, 0);
    return rc;
}

// A dial on a thread of its own, as with a notifier.
static void *dial_thread(void *d)
{
    dial(d);
    free(d);
    return NULL;
}

// Starts a dial of an entry of the phonebook. With a notifier it returns 0 at once and
// dials on a thread of its own; without, it dials to the end and returns the result.
static int start_dial(const char *book, dial_job *d, void **lph)
{
    pthread_t t;
    if (!has_entry(book, d->entry)) return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
    if (!(d->handle = put_conn(0, 0, d->entry))) return ERROR_RASMAN_CANNOT_INITIALIZE;
    *lph = (void *)d->handle;
    if (!d->notify) return dial(d);
    pthread_create(&t, NULL, dial_thread, memcpy(malloc(sizeof *d), d, sizeof *d));
    pthread_detach(t);
    return 0;
}

// Dials with the entry, user and password of the parameters; notifier type 2 is RasDialFunc2.
DWORD RasDialW(void *lpExtensions, const WCHAR *lpPhonebook, RASDIALPARAMS *p,
               DWORD dwNotifierType, RasDialFunc2 lpvNotifier, void **lphRasConn)
{
    char book[PATH];
    dial_job d = { 0 };
    utf8(p->szEntryName, d.entry, NAME);
    utf8(p->szUserName, d.user, NAME);
    utf8(p->szPassword, d.pass, NAME);
    d.notify = dwNotifierType == 2 ? lpvNotifier : NULL;
    return start_dial(book_path(lpPhonebook, book), &d, lphRasConn);
}

// Hangs a connection up: it leaves the connections file.
DWORD RasHangUpW(void *hrasconn)
{
    put_conn((long)hrasconn, -1, "");
    return 0;
}

// Stores the user and password for an entry, as "user\0password\0".
DWORD RasSetCredentialsW(const WCHAR *lpszPhonebook, const WCHAR *lpszEntry,
                         RASCREDENTIALS *lpCredentials, int fClearCredentials)
{
    char book[PATH], entry[NAME], both[2 * NAME];
    size_t n;
    if (!has_entry(book_path(lpszPhonebook, book), utf8(lpszEntry, entry, NAME)))
        return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
    n = strlen(utf8(lpCredentials->szUserName, both, NAME)) + 1;
    utf8(lpCredentials->szPassword, both + n, NAME);
    write_state(entry, ".cred", both, n + strlen(both + n) + 1);
    return 0;
}

// Stores the EAP user data for an entry; size 0 clears it.
DWORD RasSetEapUserDataW(void *hToken, const WCHAR *pszPhonebook, const WCHAR *pszEntry,
                         const uint8_t *pbEapData, DWORD dwSizeofEapData)
{
    char book[PATH], entry[NAME];
    if (!has_entry(book_path(pszPhonebook, book), utf8(pszEntry, entry, NAME)))
        return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
    write_state(entry, ".eap", pbEapData, dwSizeofEapData);
    return 0;
}

// The state of a live connection; 6 for a handle that is gone.
DWORD RasGetConnectStatusW(void *hrasconn, RASCONNSTATUS *lpStatus)
{
    conn c[MAXCONN];
    int i, n = read_conns(c);
    for (i = 0; i < n; i++)
        if (c[i].handle == (long)hrasconn)
        {
            lpStatus->rasconnstate = c[i].state;
            lpStatus->dwError = 0;
            return 0;
        }
    return ERROR_INVALID_HANDLE;
}

// Lists the connections; 603 with the size and count needed when the buffer is too small.
DWORD RasEnumConnectionsW(RASCONN *lprasconn, DWORD *lpcb, DWORD *lpcConnections)
{
    conn c[MAXCONN];
    int i, n = read_conns(c);
    if (n < 0) return ERROR_RASMAN_CANNOT_INITIALIZE;
    *lpcConnections = n;
    if (*lpcb < n * sizeof(RASCONN)) { *lpcb = n * sizeof(RASCONN); return ERROR_BUFFER_TOO_SMALL; }
    *lpcb = n * sizeof(RASCONN);
    for (i = 0; i < n; i++)
    {
        memset(&lprasconn[i], 0, sizeof(RASCONN));
        lprasconn[i].dwSize = sizeof(RASCONN);
        lprasconn[i].hrasconn = (void *)c[i].handle;
        convert("UTF-16LE", "UTF-8", c[i].entry, strlen(c[i].entry),
                lprasconn[i].szEntryName, sizeof lprasconn[i].szEntryName);
    }
    return 0;
}

#ifdef RASDIAL_MAIN
// Reads the file name + ext beside the phonebook into buf, zeroed first: the count read, 0 when there is none.
static size_t read_state(const char *name, const char *ext, void *buf, size_t size)
{
    char path[PATH];
    size_t n = 0;
    FILE *f = fopen(state_path(path, name, ext), "rb");
    memset(buf, 0, size);
    if (f) { n = fread(buf, 1, size - 1, f); fclose(f); }
    return n;
}

// The text of a Remote Access error.
static const char *error_text(int rc)
{
    if (rc == ERROR_CANNOT_FIND_PHONEBOOK_ENTRY) return "The phone book entry for this connection was not found.";
    if (rc == ERROR_AUTHENTICATION_FAILURE) return "The user name or password was not accepted.";
    return "The Remote Access Connection Manager could not be reached.";
}

// rasdial.exe <entry>: dials with the user and password in the stored EAP user data,
// else the stored credentials. rasdial.exe <entry> /disconnect: hangs the entry up.
int main(int argc, char **argv)
{
    char book[PATH], got[2 * NAME];
    conn c[MAXCONN];
    dial_job d = { 0 };
    void *h;
    int i, n, rc;
    if (argc < 2) { puts("USAGE: rasdial entryname [/disconnect]"); return 87; }
    snprintf(d.entry, NAME, "%s", argv[1]);
    if (argc > 2 && !strcasecmp(argv[2], "/disconnect"))
    {
        n = read_conns(c);
        for (i = 0; i < n; i++)
            if (!strcasecmp(c[i].entry, d.entry)) put_conn(c[i].handle, -1, "");
        rc = n < 0 ? ERROR_RASMAN_CANNOT_INITIALIZE : 0;
    }
    else
    {
        if (read_state(d.entry, ".eap", got, sizeof got) > 269)
        {
            snprintf(d.user, NAME, "%.256s", got + 12);
            snprintf(d.pass, NAME, "%.256s", got + 269);
        }
        else if (read_state(d.entry, ".cred", got, sizeof got))
        {
            snprintf(d.user, NAME, "%.1023s", got);
            snprintf(d.pass, NAME, "%.1023s", got + strlen(got) + 1);
        }
        printf("Connecting to %s...\nVerifying username and password...\n", d.entry);
        rc = start_dial(state_path(book, "rasphone.pbk", ""), &d, &h);
        if (rc && d.handle) put_conn(d.handle, -1, "");
        if (!rc) printf("Connected to %s.\n", d.entry);
    }
    if (rc) printf("Remote Access error %d - %s\n", rc, error_text(rc));
    else puts("Command completed successfully.");
    return rc;
}
#endif
