/* Stand-in for Windows' chakra.dll (JsRT): the eight functions OrbEngine imports, running the
   scripts on Debian's Duktape. Values are handles into a ring kept in the heap stash; strings
   cross as UTF-16. build.sh compiles it to bin/libchakra.so, which Mono loads for "chakra.dll". */
#include <stdint.h>
#include <stdlib.h>
#include <duktape.h>

enum
{
    JsNoError = 0,
    JsErrorInvalidArgument = 0x10001,
    JsErrorNullArgument = 0x10002,
    JsErrorNoCurrentContext = 0x10003,
    JsErrorRuntimeInUse = 0x10007,
    JsErrorOutOfMemory = 0x20001,
    JsErrorScriptException = 0x30001,
    JsErrorScriptCompile = 0x30002
};

#define RING 64

static duk_context *current;
static uintptr_t last_handle, exception;
static uint16_t *texts[RING];

/* Pops the value on top of the stack into the ring and returns its handle. */
static void *keep(void)
{
    uintptr_t h = ++last_handle;
    duk_push_heap_stash(current);
    duk_swap_top(current, -2);
    duk_put_prop_index(current, -2, h % RING);
    duk_pop(current);
    free(texts[h % RING]);
    texts[h % RING] = NULL;
    return (void *)h;
}

/* Pushes the value of a handle still in the ring. */
static int fetch(void *ref)
{
    uintptr_t h = (uintptr_t)ref;
    if (!current || h == 0 || h > last_handle || last_handle - h >= RING) return 0;
    duk_push_heap_stash(current);
    duk_get_prop_index(current, -1, h % RING);
    duk_remove(current, -2);
    return 1;
}

/* Pushes a UTF-16 string, each unit as UTF-8 (surrogates as Duktape keeps them). */
static void push_utf16(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        unsigned c = s[i];
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    duk_push_lstring(current, out, p - out);
    free(out);
}

unsigned JsCreateRuntime(int attributes, void *thread_service, void **runtime)
{
    if (!runtime) return JsErrorNullArgument;
    *runtime = duk_create_heap_default();
    return *runtime ? JsNoError : JsErrorOutOfMemory;
}

unsigned JsDisposeRuntime(void *runtime)
{
    if (!runtime) return JsErrorInvalidArgument;
    if (current) return JsErrorRuntimeInUse;
    duk_destroy_heap(runtime);
    return JsNoError;
}

unsigned JsCreateContext(void *runtime, void **context)
{
    if (!runtime || !context) return JsErrorNullArgument;
    duk_context *heap = runtime;
    duk_push_thread_new_globalenv(heap);
    *context = duk_get_context(heap, -1);
    return JsNoError;
}

unsigned JsSetCurrentContext(void *context)
{
    current = context;
    return JsNoError;
}

unsigned JsRunScript(const uint16_t *script, uintptr_t source_context, const uint16_t *source_url, void **result)
{
    if (!script || !source_url || !result) return JsErrorNullArgument;
    if (!current) return JsErrorNoCurrentContext;
    *result = NULL;
    push_utf16(script);
    push_utf16(source_url);
    if (duk_pcompile(current, DUK_COMPILE_EVAL))
    {
        exception = (uintptr_t)keep();
        return JsErrorScriptCompile;
    }
    duk_push_global_object(current);
    if (duk_pcall_method(current, 0))
    {
        exception = (uintptr_t)keep();
        return JsErrorScriptException;
    }
    *result = keep();
    return JsNoError;
}

unsigned JsConvertValueToString(void *value, void **string)
{
    if (!string) return JsErrorNullArgument;
    if (!fetch(value)) return JsErrorInvalidArgument;
    duk_safe_to_string(current, -1);
    *string = keep();
    return JsNoError;
}

unsigned JsStringToPointer(void *value, const uint16_t **buffer, size_t *length)
{
    if (!buffer || !length) return JsErrorNullArgument;
    if (!fetch(value)) return JsErrorInvalidArgument;
    if (!duk_is_string(current, -1))
    {
        duk_pop(current);
        return JsErrorInvalidArgument;
    }
    size_t n = duk_get_length(current, -1), k = 0;
    uint16_t *out = malloc((n * 2 + 1) * sizeof *out);
    for (size_t i = 0; i < n; i++)
    {
        duk_codepoint_t c = duk_char_code_at(current, -1, i);
        if (c > 0xFFFF) { out[k++] = 0xD800 | (c - 0x10000) >> 10; out[k++] = 0xDC00 | (c & 0x3FF); }
        else out[k++] = c;
    }
    out[k] = 0;
    duk_pop(current);
    uintptr_t h = (uintptr_t)value % RING;
    free(texts[h]);
    texts[h] = out;
    *buffer = out;
    *length = k;
    return JsNoError;
}

unsigned JsGetAndClearException(void **error)
{
    if (!error) return JsErrorNullArgument;
    if (!exception || !fetch((void *)exception)) return JsErrorInvalidArgument;
    duk_pop(current);
    *error = (void *)exception;
    exception = 0;
    return JsNoError;
}
