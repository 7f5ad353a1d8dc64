/* Stand-in for the three functions of Windows' kernel32.dll that NativeMethods imports, so that
   CryptoLibraryBridge can load the crypto library on Linux. Mono is pointed at this file
   (libkernel32.so beside GalviNia.exe) by the dllmap in GalviNia.exe.config (src/App.config). */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
