/* Stand-in for the kernel32.dll functions that MainAntiCheat imports, used when the program runs
   under Mono on Linux (stubs/MainAntiCheat.exe.config maps kernel32.dll to libkernel32.so). */
#include <stdio.h>

/* Nonzero when a tracer such as gdb or strace is attached (TracerPid in /proc/self/status). */
int IsDebuggerPresent(void)
{
    char line[256];
    int tracer = 0;
    FILE *status = fopen("/proc/self/status", "r");
    if (!status) return 0;
    while (fgets(line, sizeof line, status))
    {
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    }
    fclose(status);
    return tracer != 0;
}

/* Writes the string and a newline to standard error. */
void OutputDebugString(const char *message)
{
    fprintf(stderr, "%s\n", message);
}
