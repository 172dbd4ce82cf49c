/* Stand-in for the Windows kernel32 calls that NativeLoader makes (SetDllDirectory,
 * SetCurrentDirectory, LoadLibrary, FreeLibrary), over libc: chdir, dlopen and dlclose.
 * obdanor.addin.dll.config maps kernel32.dll and kernel32 onto this file with <dllmap>. */
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static char dll_directory[PATH_MAX];

int SetDllDirectory(const char *path)
{
    snprintf(dll_directory, sizeof dll_directory, "%s", path ? path : "");
    return 1;
}

int SetCurrentDirectory(const char *path)
{
    return chdir(path) == 0;
}

/* A bare file name is looked for in the SetDllDirectory folder first, as Windows does. */
void *LoadLibrary(const char *name)
{
    char path[PATH_MAX];
    void *handle = NULL;
    if (!strchr(name, '/') && dll_directory[0]) {
        snprintf(path, sizeof path, "%s/%s", dll_directory, name);
        handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    }
    return handle ? handle : dlopen(name, RTLD_NOW | RTLD_GLOBAL);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
