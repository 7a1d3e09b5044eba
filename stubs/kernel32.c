/*
 * Stand-in for Windows' kernel32, which Linux lacks: only CreateFileW, the one call that
 * Program.ReadZoneIdentifier makes. Mono maps kernel32.dll to __Internal, so this library,
 * loaded with LD_PRELOAD, is found there. The file is opened through Mono's own file layer
 * (System.IO.MonoIO.Open), because Mono's FileStream takes only handles from that layer.
 * Build: gcc -shared -fPIC $(pkg-config --cflags mono-2) -o libkernel32.so kernel32.c
 * (libmono is not linked: the running mono provides its symbols).
 */
#include <stdint.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

#define GENERIC_READ 0x80000000u
/* System.IO.FileAccess.Read */
#define FILE_ACCESS_READ 1

void *CreateFileW(
    const uint16_t *fileName,
    uint32_t desiredAccess,
    uint32_t shareMode,
    void *securityAttributes,
    uint32_t creationDisposition,
    uint32_t flagsAndAttributes,
    void *templateFile)
{
    static MonoMethod *open;
    if (open == NULL)
    {
        MonoClass *monoIO = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
        MonoMethodDesc *desc = mono_method_desc_new(
            ":Open(char*,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,"
            "System.IO.FileOptions,System.IO.MonoIOError&)",
            1);
        open = mono_method_desc_search_in_class(desc, monoIO);
        mono_method_desc_free(desc);
    }

    /* CreateFile's dispositions (OPEN_EXISTING 3) have FileMode's values, and the FILE_SHARE_*
       bits (read 1, write 2, delete 4) have FileShare's. */
    int32_t mode = (int32_t)creationDisposition;
    int32_t access = (desiredAccess & GENERIC_READ) ? FILE_ACCESS_READ : 0;
    int32_t share = (int32_t)(shareMode & 7);
    int32_t options = 0;
    int32_t error = 0;
    void *args[] = { (void *)fileName, &mode, &access, &share, &options, &error };
    MonoObject *result = mono_runtime_invoke(open, NULL, args, NULL);
    if (error != 0)
    {
        /* INVALID_HANDLE_VALUE, as CreateFile returns on failure. */
        return (void *)(intptr_t)-1;
    }
    return *(void **)mono_object_unbox(result);
}
