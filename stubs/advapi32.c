/*
 * Stand-in for the Windows service control manager: the three advapi32 functions that
 * NativeWindowsService imports. Build: gcc -shared -fPIC -o stubs/libadvapi32.dll.so stubs/advapi32.c -lpthread
 * (Mono looks up "advapi32.dll" as libadvapi32.dll.so on LD_LIBRARY_PATH).
 * StartServiceCtrlDispatcher runs the first entry's service main on a new thread and returns true when
 * it ends; SetServiceStatus prints each state and any exit code; SIGTERM or SIGINT sends the stop
 * control to the handler.
 */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef void (*service_main)(int argc, void *argv);
typedef int (*control_handler)(int control, int event_type, void *event_data, void *context);

typedef struct { const uint16_t *name; service_main main; } service_table_entry;
typedef struct { int type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint; } service_status;

static control_handler handler;
static void *handler_context;
static int signal_pipe[2];

static void on_signal(int sig)
{
    char c = (char)sig;
    (void)!write(signal_pipe[1], &c, 1);
}

static void *forward_stop(void *unused)
{
    char c;
    while (read(signal_pipe[0], &c, 1) == 1)
    {
        printf("SCM: signal %d, sending stop control\n", c);
        fflush(stdout);
        if (handler)
            handler(1, 0, NULL, handler_context);
    }
    return NULL;
}

static void *run_service_main(void *entry)
{
    ((service_table_entry *)entry)->main(0, NULL);
    return NULL;
}

int StartServiceCtrlDispatcherW(service_table_entry *table)
{
    pthread_t service, watcher;
    if (table == NULL || table[0].main == NULL || pipe(signal_pipe) != 0)
        return 0;
    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    pthread_create(&watcher, NULL, forward_stop, NULL);
    pthread_detach(watcher);
    pthread_create(&service, NULL, run_service_main, &table[0]);
    pthread_join(service, NULL);
    return 1;
}

void *RegisterServiceCtrlHandlerExW(const uint16_t *name, control_handler h, void *context)
{
    handler = h;
    handler_context = context;
    return (void *)1;
}

int SetServiceStatus(void *handle, service_status *status)
{
    static const char *names[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING" };
    int state = status->state;
    printf("SCM: SERVICE_%s", state >= 1 && state <= 4 ? names[state] : names[0]);
    if (status->exit_code != 0)
        printf(" exit %d/%d", status->exit_code, status->specific_exit_code);
    printf("\n");
    fflush(stdout);
    return 1;
}
