/* Stand-in for the Windows CE system library coredll.dll: the OS calls the station makes
 * (SignalStarted, SetTimeZoneInformation, SetSystemPowerState). Each call is recorded on standard
 * output and in coredll.log in the working folder, and answers success.
 * Build: gcc -shared -fPIC -o libcoredll.so coredll.c; mono finds it through LD_LIBRARY_PATH. */
#include <stdio.h>
#include <stdint.h>

static void record(const char *line)
{
    FILE *f = fopen("coredll.log", "a");
    printf("coredll: %s\n", line);
    fflush(stdout);
    if (f) { fprintf(f, "%s\n", line); fclose(f); }
}

void SignalStarted(uint32_t sequence)
{
    char line[64];
    snprintf(line, sizeof line, "SignalStarted %u", sequence);
    record(line);
}

/* TIME_ZONE_INFORMATION: the bias (minutes) comes first. */
int SetTimeZoneInformation(const int32_t *tzi)
{
    char line[64];
    snprintf(line, sizeof line, "SetTimeZoneInformation bias %d", tzi[0]);
    record(line);
    return 1;
}

uint32_t SetSystemPowerState(const void *state, uint32_t flags, uint32_t options)
{
    char line[96];
    snprintf(line, sizeof line, "SetSystemPowerState flags 0x%08x options 0x%08x", flags, options);
    record(line);
    return 0;
}
