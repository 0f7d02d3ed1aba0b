/*
 * Stand-in for libsx, the coding-agent library (the real one is a whole agent that talks to a
 * model and is not rebuilt here). It answers each turn, after about a second on its own thread,
 * by repeating the user's text, so that every call the window makes runs through it.
 * Build: gcc -shared -fPIC -o libsx.so libsx.c -lpthread (Linux), or with MinGW:
 * x86_64-w64-mingw32-gcc -shared -o libsx.dll libsx.c (needs libwinpthread-1.dll beside it).
 * Strings are UTF-8; a returned string stays valid until the next call of the same function.
 * The event callback runs with the library's lock held: it must not call back into the library.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*sx_event_cb)(const char *json);

struct node { char *text; struct node *next; };

static const char *commands[][2] = {
    { "help", "List the slash commands" },
    { "model", "Show the model and provider" },
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static pthread_t worker;
static int initialized, stopping, cancelled;
static char model[128], provider[128], cwd[4096];
static char *turn;               /* the running turn's text; NULL when idle */
static struct node *pending;     /* enqueued texts, run after the turn */
static struct node *events;      /* events for sx_recv while no callback is set */
static sx_event_cb callback;
static char *last_recv, *last_suggest;

static void push(struct node **list, char *text)
{
    struct node *n = malloc(sizeof *n);
    n->text = text;
    n->next = NULL;
    while (*list) list = &(*list)->next;
    *list = n;
}

static char *pop(struct node **list)
{
    struct node *n = *list;
    char *text;
    if (!n) return NULL;
    text = n->text;
    *list = n->next;
    free(n);
    return text;
}

static void clear(struct node **list)
{
    char *text;
    while ((text = pop(list))) free(text);
}

/* Appends s to out as a JSON string: quotes, backslashes and control bytes escaped, UTF-8 kept. */
static char *json_string(char *out, const char *s)
{
    *out++ = '"';
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { *out++ = '\\'; *out++ = c; }
        else if (c < 0x20) out += sprintf(out, "\\u%04x", c);
        else *out++ = c;
    }
    *out++ = '"';
    *out = '\0';
    return out;
}

/* Called with the lock held. */
static void emit(const char *type, const char *content)
{
    char *json = malloc(strlen(type) + strlen(content) * 6 + 32), *end;
    end = json_string(json + strlen(strcpy(json, "{\"type\":")), type);
    end = json_string(end + strlen(strcpy(end, ",\"content\":")), content);
    strcpy(end, "}");
    if (callback) {
        callback(json);
        free(json);
    } else {
        push(&events, json);
    }
}

static void *run_turns(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&lock);
    while (!stopping) {
        char *text = turn;
        struct timespec until;
        if (!text) {
            pthread_cond_wait(&wake, &lock);
            continue;
        }
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += 1;
        while (turn == text && !cancelled && !stopping && pthread_cond_timedwait(&wake, &lock, &until) != ETIMEDOUT) {}
        if (stopping) break;
        if (turn == text) {
            /* not replaced by sx_interrupt_message */
            emit(cancelled ? "error" : "assistant", cancelled ? "Interrupted by user" : text);
            emit("done", "");
            turn = pop(&pending);
        }
        cancelled = 0;
        free(text);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

int sx_init(const char *repo, const char *model_name, const char *provider_name)
{
    int rc = 1;
    pthread_mutex_lock(&lock);
    if (!initialized && chdir(repo) == 0) {
        snprintf(model, sizeof model, "%s", model_name);
        snprintf(provider, sizeof provider, "%s", provider_name);
        stopping = 0;
        initialized = pthread_create(&worker, NULL, run_turns, NULL) == 0;
        rc = !initialized;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

void sx_set_callback(sx_event_cb cb)
{
    pthread_mutex_lock(&lock);
    callback = cb;
    pthread_mutex_unlock(&lock);
}

const char *sx_recv(void)
{
    pthread_mutex_lock(&lock);
    free(last_recv);
    last_recv = pop(&events);
    pthread_mutex_unlock(&lock);
    return last_recv;
}

/* Makes text the running turn when the library is busy (while_busy) or idle (!while_busy). */
static int start_turn(const char *text, int while_busy)
{
    int rc = 1;
    pthread_mutex_lock(&lock);
    if (initialized && (turn != NULL) == while_busy) {
        turn = strdup(text);
        pthread_cond_signal(&wake);
        rc = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int sx_send(const char *text)
{
    return start_turn(text, 0);
}

int sx_enqueue(const char *text)
{
    int rc = 1;
    pthread_mutex_lock(&lock);
    if (initialized) {
        if (turn) push(&pending, strdup(text));
        else turn = strdup(text);
        pthread_cond_signal(&wake);
        rc = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int sx_interrupt(void)
{
    int rc = 1;
    pthread_mutex_lock(&lock);
    if (turn) {
        cancelled = 1;
        pthread_cond_signal(&wake);
        rc = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int sx_interrupt_message(const char *text)
{
    return start_turn(text, 1);
}

int sx_is_busy(void)
{
    int busy;
    pthread_mutex_lock(&lock);
    busy = turn != NULL;
    pthread_mutex_unlock(&lock);
    return busy;
}

const char *sx_slashcmd_suggest(const char *prefix)
{
    size_t i, n = sizeof commands / sizeof commands[0];
    char *out;
    pthread_mutex_lock(&lock);
    free(last_suggest);
    last_suggest = out = malloc(n * 1024 + 3);
    *out++ = '[';
    for (i = 0; i < n; i++) {
        if (strncmp(commands[i][0], prefix, strlen(prefix)) != 0) continue;
        if (out[-1] != '[') *out++ = ',';
        out = json_string(out + strlen(strcpy(out, "{\"name\":")), commands[i][0]);
        out = json_string(out + strlen(strcpy(out, ",\"description\":")), commands[i][1]);
        *out++ = '}';
    }
    strcpy(out, "]");
    pthread_mutex_unlock(&lock);
    return last_suggest;
}

int sx_slashcmd_exec(const char *cmd)
{
    char info[1024] = "";
    size_t i, n = sizeof commands / sizeof commands[0];
    pthread_mutex_lock(&lock);
    if (initialized && strcmp(cmd, "help") == 0) {
        for (i = 0; i < n; i++)
            snprintf(info + strlen(info), sizeof info - strlen(info), "/%s  %s\n", commands[i][0], commands[i][1]);
    } else if (initialized && strcmp(cmd, "model") == 0) {
        snprintf(info, sizeof info, "Model: %s, provider: %s", model, provider);
    }
    if (*info) {
        emit("info", info);
        emit("done", "");
    }
    pthread_mutex_unlock(&lock);
    return *info == '\0';
}

int sx_chdir(const char *path)
{
    return !initialized || chdir(path) != 0;
}

const char *sx_getcwd(void)
{
    return initialized ? getcwd(cwd, sizeof cwd) : NULL;
}

void sx_shutdown(void)
{
    pthread_mutex_lock(&lock);
    if (!initialized) {
        pthread_mutex_unlock(&lock);
        return;
    }
    stopping = 1;
    callback = NULL;
    pthread_cond_signal(&wake);
    pthread_mutex_unlock(&lock);
    pthread_join(worker, NULL);
    pthread_mutex_lock(&lock);
    free(turn);
    turn = NULL;
    cancelled = 0;
    clear(&pending);
    clear(&events);
    initialized = 0;
    pthread_mutex_unlock(&lock);
}
