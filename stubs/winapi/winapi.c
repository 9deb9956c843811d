/*
 * Stand-in for the Windows DLLs the parts call (kernel32, shell32, advapi32, user32) and for
 * the native updater helper DLL (ObrotroReceiverUpdaterHelper.dll). Under Mono a <dllmap> in
 * each assembly's .config sends those imports here. Each call does the real work where Linux
 * can: process and session ids come from this machine, a launch really starts and waits for
 * the process, admin is the effective user id, and what one call sets is what later calls
 * read. Service-manager changes are recorded in $TMPDIR/winapi-services.txt.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/types.h>
#include <sys/wait.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

enum kind { FREE, PROCESS, TOKEN, SCMANAGER, SERVICE };
struct handle { enum kind kind; pid_t pid; uid_t uid; char name[256]; };
#define MAX_HANDLES 256
static struct handle handles[MAX_HANDLES];

/* Handles are 1-based indexes into the table; -1 is the pseudo handle of the current process. */
static void *new_handle(enum kind kind, pid_t pid, const char *name)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i].kind == FREE) {
            handles[i].kind = kind;
            handles[i].pid = pid;
            handles[i].uid = geteuid();
            snprintf(handles[i].name, sizeof handles[i].name, "%s", name ? name : "");
            return (void *)(intptr_t)(i + 1);
        }
    }
    return NULL;
}

static struct handle *get_handle(void *h, enum kind kind)
{
    intptr_t i = (intptr_t)h - 1;
    if (i < 0 || i >= MAX_HANDLES || handles[i].kind != kind)
        return NULL;
    return &handles[i];
}

static const char *tmpdir(void)
{
    const char *t = getenv("TMPDIR");
    return t && *t ? t : "/tmp";
}

static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && w[n] && n + 1 < size; n++)
        out[n] = w[n] < 128 ? (char)w[n] : '?';
    out[n] = 0;
}

/* ---- kernel32 ---- */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

DWORD GetProcessId(void *process)
{
    if ((intptr_t)process == -1)
        return (DWORD)getpid();
    struct handle *h = get_handle(process, PROCESS);
    return h ? (DWORD)h->pid : 0;
}

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session)
{
    pid_t sid = getsid((pid_t)pid);
    if (sid < 0)
        return 0;
    *session = (DWORD)sid;
    return 1;
}

DWORD WaitForSingleObject(void *object, DWORD milliseconds)
{
    struct handle *h = get_handle(object, PROCESS);
    if (!h)
        return 0xFFFFFFFF; /* WAIT_FAILED */
    for (DWORD waited = 0;; waited += 10) {
        int status;
        pid_t r = waitpid(h->pid, &status, WNOHANG);
        if (r == h->pid || r < 0)
            return 0; /* WAIT_OBJECT_0 */
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds)
            return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
}

BOOL CloseHandle(void *object)
{
    intptr_t i = (intptr_t)object - 1;
    if (i < 0 || i >= MAX_HANDLES || handles[i].kind == FREE)
        return 0;
    handles[i].kind = FREE;
    return 1;
}

/* ---- shell32 ---- */
static char app_user_model_id[256];
int32_t SetCurrentProcessExplicitAppUserModelID(const WCHAR *id)
{
    narrow(id, app_user_model_id, sizeof app_user_model_id);
    return 0; /* S_OK */
}

/* ---- advapi32: tokens and process launch ---- */
BOOL OpenProcessToken(void *process, DWORD access, void **token)
{
    *token = new_handle(TOKEN, (pid_t)GetProcessId(process), NULL);
    return *token != NULL;
}

static int impersonating;
BOOL ImpersonateLoggedOnUser(void *token)
{
    if (!get_handle(token, TOKEN))
        return 0;
    impersonating = 1;
    return 1;
}

BOOL RevertToSelf(void)
{
    impersonating = 0;
    return 1;
}

BOOL DuplicateTokenEx(void *existing, DWORD access, void *attributes, int level, int type, void **token)
{
    struct handle *h = get_handle(existing, TOKEN);
    if (!h)
        return 0;
    *token = new_handle(TOKEN, h->pid, NULL);
    return *token != NULL;
}

struct process_information { void *process; void *thread; DWORD process_id; DWORD thread_id; };

/* The command line is run by /bin/sh in the given folder, as the token's user. */
BOOL CreateProcessAsUser(void *token, const char *application, const char *command_line,
                         void *process_attributes, void *thread_attributes, BOOL inherit,
                         DWORD flags, void *environment, const char *directory,
                         void *startup_info, struct process_information *info)
{
    struct handle *t = get_handle(token, TOKEN);
    if (!t || !command_line)
        return 0;
    pid_t pid = fork();
    if (pid < 0)
        return 0;
    if (pid == 0) {
        if (directory && *directory && chdir(directory) != 0)
            _exit(127);
        if (t->uid != geteuid() && setuid(t->uid) != 0)
            _exit(127);
        execl("/bin/sh", "sh", "-c", command_line, (char *)NULL);
        _exit(127);
    }
    info->process = new_handle(PROCESS, pid, NULL);
    info->thread = new_handle(PROCESS, pid, NULL);
    info->process_id = (DWORD)pid;
    info->thread_id = (DWORD)pid;
    return 1;
}

/* ---- advapi32: service manager ---- */
void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    return new_handle(SCMANAGER, 0, NULL);
}

void *OpenServiceW(void *manager, const WCHAR *name, DWORD access)
{
    char narrow_name[256];
    if (!get_handle(manager, SCMANAGER))
        return NULL;
    narrow(name, narrow_name, sizeof narrow_name);
    return new_handle(SERVICE, 0, narrow_name);
}

BOOL ChangeServiceConfigW(void *service, DWORD type, DWORD start, DWORD error_control,
                          const WCHAR *path, const WCHAR *group, DWORD *tag, const WCHAR *dependencies,
                          const WCHAR *account, const WCHAR *password, const WCHAR *display_name)
{
    struct handle *h = get_handle(service, SERVICE);
    char file[512];
    if (!h)
        return 0;
    snprintf(file, sizeof file, "%s/winapi-services.txt", tmpdir());
    FILE *f = fopen(file, "a");
    if (!f)
        return 0;
    if (start != 0xFFFFFFFF) /* SERVICE_NO_CHANGE */
        fprintf(f, "%s\tstart=%u\n", h->name, start);
    fclose(f);
    return 1;
}

BOOL CloseServiceHandle(void *object)
{
    return CloseHandle(object);
}

/* ---- user32: there are no windows here, so no window receives a message ---- */
intptr_t SendMessageTimeout(void *window, DWORD message, intptr_t wparam, intptr_t lparam,
                            DWORD flags, DWORD timeout, int32_t *result)
{
    return 0;
}

/* ---- ObrotroReceiverUpdaterHelper.dll ---- */

void WriteUILog(const WCHAR *log)
{
    char line[1024], file[512];
    narrow(log, line, sizeof line);
    snprintf(file, sizeof file, "%s/ObrotroReceiverUpdaterUI.log", tmpdir());
    FILE *f = fopen(file, "a");
    if (!f)
        return;
    fprintf(f, "%ld %s\n", (long)time(NULL), line);
    fclose(f);
}

/* No call of this stand-in reads the check time back, so none is kept. */
DWORD SetUpdaterCheckTimeAsCurrentTime(void)
{
    return 0;
}

/* The policy info, when given, starts with the state the administrator chose; without one,
 * the state last given stands. */
static int32_t auto_update_state;
int32_t GetAutoUpdateState(const int32_t *policy_info)
{
    if (policy_info)
        auto_update_state = *policy_info;
    return auto_update_state;
}

DWORD UpdaterCleanUp(void)
{
    auto_update_state = 0;
    return 0;
}

BOOL IsUserAdmin(void) { return geteuid() == 0; }

/* The previous install was an admin one when its files belong to an admin: here, the user. */
BOOL IsPreviousAdminInstall(void) { return geteuid() == 0; }

/* A storefront policy pop-up is shown only when a policy asks for it; none is set here. */
BOOL IsShowSFPolicyPopUp(void) { return getenv("OBROTRO_SF_POLICY_POPUP") != NULL; }

/* ---- advapi32/crypt32: the smart card's CSP. The "card" is a software key in the user's
 * certificate store; its PIN is $MSA_SMARTCARD_PIN (unset: no PIN is asked). Three wrong PINs
 * in a row block it until it is given another PIN. ---- */
#include <errno.h>
#define SCARD_W_WRONG_CHV 0x8010006B
#define SCARD_W_CHV_BLOCKED 0x8010006C
static int wrong_pins;
static char card_pin[64];

BOOL CryptAcquireContext(void **provider, const char *container, const char *provider_name, DWORD type, DWORD flags)
{
    *provider = new_handle(TOKEN, getpid(), container);
    return *provider != NULL;
}

BOOL CryptSetProvParam(void *provider, DWORD param, const unsigned char *data, DWORD flags)
{
    const char *pin = getenv("MSA_SMARTCARD_PIN");
    if (!get_handle(provider, TOKEN))
        return 0;
    if (param != 32 || !pin)  /* PP_KEYEXCHANGE_PIN */
        return 1;
    if (strcmp(card_pin, pin) != 0) {
        snprintf(card_pin, sizeof card_pin, "%s", pin);
        wrong_pins = 0;
    }
    if (wrong_pins >= 3) {
        errno = (int)SCARD_W_CHV_BLOCKED;
        return 0;
    }
    if (!data || strcmp((const char *)data, pin) != 0) {
        errno = (int)(++wrong_pins >= 3 ? SCARD_W_CHV_BLOCKED : SCARD_W_WRONG_CHV);
        return 0;
    }
    wrong_pins = 0;
    return 1;
}

BOOL CertSetCertificateContextProperty(void *certificate, DWORD property, DWORD flags, void *data)
{
    return certificate != NULL;
}

/* The system's text of the errors this stand-in sets. */
int32_t FormatMessage(DWORD flags, void *source, DWORD id, DWORD language, WCHAR *buffer, int32_t size, void *arguments)
{
    const char *text = id == SCARD_W_WRONG_CHV ? "The card cannot be accessed because the wrong PIN was presented."
                     : id == SCARD_W_CHV_BLOCKED ? "The card cannot be accessed because the maximum number of PIN entry attempts has been reached."
                     : NULL;
    int32_t n = 0;
    if (!text)
        return 0;
    for (; text[n] && n + 1 < size; n++)
        buffer[n] = (WCHAR)text[n];
    buffer[n] = 0;
    return n;
}
