/* Stand-in for the Windows service control manager's SetServiceStatus (advapi32.dll), which Mono
   lacks. Built into libadvapi32.so next to the program. It prints the reported state to standard
   error and returns success. As the service control manager ends a service's process once the
   service reports SERVICE_STOPPED, it then ends a process that mono-service runs, removing
   mono-service's lock file (its -l: argument, else /tmp/<assembly>.lock) as mono-service would. */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

struct service_status { int type, state, controls, exit_code, specific_exit_code, check_point, wait_hint; };

static void end_mono_service(void)
{
    char args[8192], lock[4200] = "", *assembly = NULL;
    int under_mono_service = 0;
    FILE *f = fopen("/proc/self/cmdline", "r");
    size_t n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n] = 0;
    for (char *a = args; a < args + n; a += strlen(a) + 1) {
        if (strstr(a, "mono-service.exe"))
            under_mono_service = 1;
        else if (under_mono_service && strncmp(a, "-l:", 3) == 0)
            snprintf(lock, sizeof lock, "%s", a + 3);
        else if (under_mono_service && a[0] != '-' && !assembly)
            assembly = a;
    }
    if (!under_mono_service)
        return;
    if (!lock[0] && assembly)
        snprintf(lock, sizeof lock, "/tmp/%s.lock", basename(assembly));
    unlink(lock);
    _exit(0);
}

int SetServiceStatus(void *handle, struct service_status *status)
{
    static const char *names[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING",
                                   "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };
    fprintf(stderr, "SetServiceStatus: SERVICE_%s\n", names[status->state >= 1 && status->state <= 7 ? status->state : 0]);
    if (status->state == 1)
        end_mono_service();
    return 1;
}
