/* Stand-in for Windows' user32.dll (Mono has no user32): the two entry points BoostService
 * declares, mapped for "user32.dll" by the dllmap in src/App.config. Built by the program's build
 * (gcc -shared -fPIC) into libuser32.so next to PCBoosterPro.exe.
 *   SystemParametersInfo: a SET stores its value in the state file USER32_STUB_STATE names
 *   (default ~/.user32-stub), one "SET-action value" line each; a GET returns what was stored
 *   (FALSE when nothing was).
 *   SendMessageTimeout: there are no Windows windows to notify; answers 0 and returns success.
 * Mono binds the declared names as they are and marshals strings as UTF-8 here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned int size; int min_animate; } AnimationInfo;

/* The SET actions the program uses, with their GET counterparts and where the value travels:
 * 'p' in the pointer argument, 'u' in the parameter argument, 'a' in an ANIMATIONINFO. */
static const struct { unsigned int set, get; char form; } actions[] = {
    {0x0049, 0x0048, 'a'}, {0x004B, 0x004A, 'u'}, {0x1003, 0x1002, 'p'}, {0x1005, 0x1004, 'p'},
    {0x1007, 0x1006, 'p'}, {0x1009, 0x1008, 'p'}, {0x1013, 0x1012, 'p'}, {0x1015, 0x1014, 'p'},
    {0x1017, 0x1016, 'p'}, {0x1019, 0x1018, 'p'}, {0x101B, 0x101A, 'p'}, {0x1025, 0x1024, 'p'},
    {0x103F, 0x103E, 'p'}, {0x1043, 0x1042, 'p'}, {0x200B, 0x200A, 'p'}
};

#define MAX_VALUES 64
static unsigned int stored_action[MAX_VALUES];
static long stored_value[MAX_VALUES];
static int stored_count;

static const char *state_path(void)
{
    static char path[4096];
    const char *named = getenv("USER32_STUB_STATE");
    if (named != NULL && named[0] != '\0') return named;
    snprintf(path, sizeof path, "%s/.user32-stub", getenv("HOME") != NULL ? getenv("HOME") : ".");
    return path;
}

static void load(void)
{
    FILE *file = fopen(state_path(), "r");
    stored_count = 0;
    if (file == NULL) return;
    while (stored_count < MAX_VALUES && fscanf(file, "%x %ld", &stored_action[stored_count], &stored_value[stored_count]) == 2)
        stored_count++;
    fclose(file);
}

static int save(void)
{
    FILE *file = fopen(state_path(), "w");
    if (file == NULL) return 0;
    for (int i = 0; i < stored_count; i++) fprintf(file, "0x%04X %ld\n", stored_action[i], stored_value[i]);
    fclose(file);
    return 1;
}

int SystemParametersInfo(unsigned int action, unsigned int parameter, void *value, unsigned int flags)
{
    (void)flags;
    for (size_t a = 0; a < sizeof actions / sizeof actions[0]; a++)
    {
        int set = actions[a].set == action;
        if (!set && actions[a].get != action) continue;
        load();
        int i = 0;
        while (i < stored_count && stored_action[i] != actions[a].set) i++;
        if (!set)
        {
            if (i == stored_count || value == NULL) return 0;
            if (actions[a].form == 'a') ((AnimationInfo *)value)->min_animate = (int)stored_value[i];
            else *(int *)value = (int)stored_value[i];
            return 1;
        }
        if (actions[a].form == 'a' && value == NULL) return 0;
        long given = actions[a].form == 'a' ? ((AnimationInfo *)value)->min_animate
            : actions[a].form == 'u' ? (long)parameter : (long)(intptr_t)value;
        if (i == stored_count)
        {
            if (stored_count == MAX_VALUES) return 0;
            stored_count++;
        }
        stored_action[i] = actions[a].set;
        stored_value[i] = given;
        return save();
    }
    return 0;
}

intptr_t SendMessageTimeout(void *window, unsigned int message, uintptr_t word, const char *text, unsigned int flags, unsigned int timeout, uintptr_t *result)
{
    (void)window; (void)message; (void)word; (void)text; (void)flags; (void)timeout;
    if (result != NULL) *result = 0;
    return 1;
}
