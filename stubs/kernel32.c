/* Stand-in for Windows' kernel32 on Linux: only LoadLibraryA and GetProcAddress, over dlopen and dlsym.
   A Windows name such as "ILU.dll" opens as Debian's "libILU.so.1". */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibraryA(const char *name)
{
  char path[256];
  snprintf(path, sizeof path, "lib%.*s.so.1", (int)strcspn(name, "."), name);
  return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
  return module ? dlsym(module, name) : NULL;
}
