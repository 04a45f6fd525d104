/* Stand-in for the native SendLogKit plugin (the library "UnitySendLogKit" on Android, linked in as
 * "__Internal" on iOS), which is not here: it keeps tag settings, filters posts by level, buffers
 * them and posts them to the log server over HTTP/1.0 from one background sender thread. */
#define _GNU_SOURCE
#include <fnmatch.h>
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define DEFAULT_BUFFER_LIMIT 10
#define DEFAULT_INTERVAL 1.0
#define DEFAULT_RETRY_MAX 3
#define DEFAULT_LOG_LEVEL_THRESHOLD 0

typedef struct {
    char *tagPattern;
    int bufferLimit;
    double interval;
    int retryMax;
    int logLevelThreshold;
    char *buffer;
    size_t length;
    int posts;
    double lastSend;
} TagSetting;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static TagSetting *settings;
static int settingCount;
static char *appName, *envName, *deviceID, *serverURL;
static int started;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void replace(char **field, const char *value)
{
    free(*field);
    *field = strdup(value);
}

/* One HTTP/1.0 POST to url (http://host[:port]/path); returns 1 when the server answers 2xx. */
static int post(const char *url, const char *headers, const char *body)
{
    char host[256], port[16] = "80", status[13] = "", *request;
    const char *path = strchr(url + 7, '/');
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *address;
    int code = 0;
    if (sscanf(url, "http://%255[^:/]:%15[0-9]", host, port) < 1 || getaddrinfo(host, port, &hints, &address))
        return 0;
    int fd = socket(address->ai_family, address->ai_socktype, address->ai_protocol);
    if (fd >= 0 && connect(fd, address->ai_addr, address->ai_addrlen) == 0) {
        int length = asprintf(&request, "POST %s HTTP/1.0\r\nHost: %s\r\n%sContent-Type: text/plain\r\nContent-Length: %zu\r\n\r\n%s",
                              path ? path : "/", host, headers, strlen(body), body);
        int sent = 0, n = 1;
        while (sent < length && (n = send(fd, request + sent, length - sent, MSG_NOSIGNAL)) > 0)
            sent += n;
        free(request);
        if (sent == length && recv(fd, status, 12, MSG_WAITALL) == 12)
            sscanf(status, "HTTP/%*s %d", &code);
    }
    if (fd >= 0)
        close(fd);
    freeaddrinfo(address);
    return code >= 200 && code < 300;
}

/* Every 100 ms, sends each buffer that holds its setting's buffer limit of posts, or whose
 * interval has passed since that setting's last send; retries up to the setting's retry count. */
static void *sender(void *unused)
{
    for (;;) {
        usleep(100000);
        pthread_mutex_lock(&lock);
        for (int i = 0; i < settingCount; i++) {
            TagSetting *setting = &settings[i];
            double time = now();
            if (!setting->length || (setting->posts < setting->bufferLimit && time - setting->lastSend < setting->interval))
                continue;
            char *body = setting->buffer, *url = strdup(serverURL), *headers;
            int retryMax = setting->retryMax;
            asprintf(&headers, "X-App: %s\r\nX-Env: %s\r\nX-Device: %s\r\n", appName, envName, deviceID);
            setting->buffer = NULL;
            setting->length = 0;
            setting->posts = 0;
            setting->lastSend = time;
            pthread_mutex_unlock(&lock);
            for (int tries = 0; tries <= retryMax && !post(url, headers, body); tries++)
                ;
            free(body);
            free(url);
            free(headers);
            pthread_mutex_lock(&lock);
        }
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

void SendLogKit_Initialize(const char *app, const char *env, const char *device, const char *url)
{
    pthread_t thread;
    pthread_mutex_lock(&lock);
    replace(&appName, app);
    replace(&envName, env);
    replace(&deviceID, device);
    replace(&serverURL, url);
    if (!started && pthread_create(&thread, NULL, sender, NULL) == 0)
        started = !pthread_detach(thread);
    pthread_mutex_unlock(&lock);
}

void SendLogKit_AddTagSetting_2(const char *tagPattern, int bufferLimit, double interval, int retryMax, int logLevelThreshold)
{
    pthread_mutex_lock(&lock);
    settings = realloc(settings, (settingCount + 1) * sizeof *settings);
    settings[settingCount++] = (TagSetting) { strdup(tagPattern), bufferLimit, interval, retryMax, logLevelThreshold, NULL, 0, 0, now() };
    pthread_mutex_unlock(&lock);
}

void SendLogKit_AddTagSetting_1(const char *tagPattern)
{
    SendLogKit_AddTagSetting_2(tagPattern, DEFAULT_BUFFER_LIMIT, DEFAULT_INTERVAL, DEFAULT_RETRY_MAX, DEFAULT_LOG_LEVEL_THRESHOLD);
}

/* The first setting whose pattern matches the tag takes the post, each line buffered as
 * "LEVEL<TAB>TAG<TAB>line"; with none, or below that setting's threshold, the post is dropped. */
void SendLogKit_PostLog(const char *data, const char *tag, int logLevel)
{
    pthread_mutex_lock(&lock);
    TagSetting *setting = settings, *end = settings + settingCount;
    while (setting < end && fnmatch(setting->tagPattern, tag, 0) != 0)
        setting++;
    if (setting < end && logLevel >= setting->logLevelThreshold) {
        for (const char *line = data; *line;) {
            int lineLength = strcspn(line, "\n");
            char *entry;
            int length = asprintf(&entry, "%d\t%s\t%.*s\n", logLevel, tag, lineLength, line);
            setting->buffer = realloc(setting->buffer, setting->length + length + 1);
            memcpy(setting->buffer + setting->length, entry, length + 1);
            setting->length += length;
            free(entry);
            line += lineLength + (line[lineLength] == '\n');
        }
        setting->posts++;
    }
    pthread_mutex_unlock(&lock);
}

void SendLogKit_SetDeviceID(const char *device)
{
    pthread_mutex_lock(&lock);
    replace(&deviceID, device);
    pthread_mutex_unlock(&lock);
}

void SendLogKit_SetLogLevelThreshold(const char *tagPattern, int logLevel)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < settingCount; i++)
        if (strcmp(settings[i].tagPattern, tagPattern) == 0)
            settings[i].logLevelThreshold = logLevel;
    pthread_mutex_unlock(&lock);
}

void SendLogKit_LogClear(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < settingCount; i++) {
        free(settings[i].buffer);
        settings[i].buffer = NULL;
        settings[i].length = 0;
        settings[i].posts = 0;
    }
    pthread_mutex_unlock(&lock);
}
