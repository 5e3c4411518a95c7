/*
 * Stand-in support shared by the device stand-ins (not part of the shell).
 *
 * A person (or a test) feeds device events by appending lines to
 * $TELRIRIX_DEVICES/devices.in (default: the current folder), e.g. "coin 100" or
 * "door service open"; each stand-in reads the lines added since it started and acts on those
 * it understands. What the devices did is appended to $TELRIRIX_DEVICES/devices.out.
 */
#ifndef TELRIRIX_STUB_FEED_H
#define TELRIRIX_STUB_FEED_H

#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define FEED_MAX_ARGS 8

typedef void (*feed_handler)(int argc, char **argv);

static long feed_offset = -1;
static long feed_polled;

static long feed_now_ms(void);

static void feed_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("TELRIRIX_DEVICES");
    snprintf(path, size, "%s/%s", (dir && *dir) ? dir : ".", name);
}

/*
 * Hands each complete line added to devices.in since the last look to handler, split on blanks;
 * looks at most every 20 ms.
 */
static void feed_poll(feed_handler handler)
{
    char path[1024];
    char line[512];
    FILE *f;
    long end;

    if (feed_now_ms() - feed_polled < 20)
        return;
    feed_polled = feed_now_ms();
    feed_path(path, sizeof path, "devices.in");
    f = fopen(path, "r");
    if (!f) {
        if (feed_offset < 0)
            feed_offset = 0;
        return;
    }
    fseek(f, 0, SEEK_END);
    end = ftell(f);
    if (feed_offset < 0 || end < feed_offset)
        feed_offset = feed_offset < 0 ? end : 0;
    fseek(f, feed_offset, SEEK_SET);
    while (fgets(line, sizeof line, f)) {
        size_t n = strlen(line);
        char *argv[FEED_MAX_ARGS];
        int argc = 0;
        char *token, *rest;

        if (n == 0 || line[n - 1] != '\n')
            break;
        feed_offset += (long)n;
        /* strtok_r: strtok's place is one for the whole process, and the stand-ins poll on
           several threads at once. */
        for (token = strtok_r(line, " \t\r\n", &rest); token && argc < FEED_MAX_ARGS; token = strtok_r(NULL, " \t\r\n", &rest))
            argv[argc++] = token;
        if (argc > 0)
            handler(argc, argv);
    }
    fclose(f);
}

/*
 * The board switch a door, key, button or switch line names (service door 9, cash door 8,
 * manager's key 10, test 11, calibrate 12, or switch <n>), with *on set when it turns the switch
 * on (a door opened, the key turned on, a button pressed); -1 for any other line.
 */
static int feed_switch(int argc, char **argv, int *on)
{
    if (argc != 3)
        return -1;
    *on = strcmp(argv[2], "open") == 0 || strcmp(argv[2], "on") == 0 || strcmp(argv[2], "press") == 0;
    if (strcmp(argv[0], "door") == 0)
        return strcmp(argv[1], "service") == 0 ? 9 : strcmp(argv[1], "cash") == 0 ? 8 : -1;
    if (strcmp(argv[0], "key") == 0)
        return strcmp(argv[1], "manager") == 0 ? 10 : -1;
    if (strcmp(argv[0], "button") == 0)
        return strcmp(argv[1], "test") == 0 ? 11 : strcmp(argv[1], "calibrate") == 0 ? 12 : -1;
    if (strcmp(argv[0], "switch") == 0)
        return atoi(argv[1]);
    return -1;
}

/* Appends one line to devices.out. */
static void feed_log(const char *device, const char *format, ...)
{
    char path[1024];
    FILE *f;
    va_list args;

    feed_path(path, sizeof path, "devices.out");
    f = fopen(path, "a");
    if (!f)
        return;
    fprintf(f, "%s: ", device);
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

static long feed_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

#endif
