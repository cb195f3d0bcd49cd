/*
 * Stand-in for the Windows kernel's job-object functions that PlayerProcessJob imports, which
 * Mono's own kernel32 map lacks. Mono on Linux loads this library for them through a MONO_CONFIG
 * dllmap (start.sh and the tests). Creating a job hands out a new handle value; setting its limits
 * and assigning a process succeed. Nothing here ends the client when the job handle closes.
 */
#include <stdint.h>

static intptr_t last_job = 0x4a000;

intptr_t CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes; (void)name;
    return last_job += 4;
}

int SetInformationJobObject(intptr_t job, int information_class, void *information, uint32_t length)
{
    (void)job; (void)information_class; (void)information; (void)length;
    return 1;
}

int AssignProcessToJobObject(intptr_t job, intptr_t process)
{
    (void)job; (void)process;
    return 1;
}
