/* Stand-in for NS_Library.dll, the native link through which MED-PC (a behaviour-control host
 * program that isn't here) and the video-tracking code drive the program (DLL.cs). Built with gcc
 * into libNS_Library.so beside MiteVex.exe, where Mono finds it for [DllImport("NS_Library.dll")].
 * Only the exports the program calls. MED-PC's part is played by plain text datagrams sent to UDP
 * port 55010 on 127.0.0.1, one command each; STATION is MED-PC's station number, turned into the
 * program's station index with the first box ID from SetFirstBoxID:
 *   subject STATION N             program STATION NAME          names STATION NAME0 NAME1 ...
 *   task STATION CODE [P [P2]]    text STATION rest of line
 *   event STATION NUMBER          video STATION COMMAND P1 P2
 * They are read, without blocking, whenever the program calls in, and queued; events and video
 * events are stamped then in the program's HighPerformanceTimer ticks (Stopwatch.GetTimestamp():
 * under Mono on Linux the monotonic clock in 100 ns units). */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define PORT 55010
#define MAX_BOXES 64
#define NAME_SLOT 32            /* EventNameListClass.SetEventNamesFromByteArray reads 32-byte slots */
#define MAX_NAMES 512
#define MAX_TEXT 1024
#define QUEUE_LENGTH 256

struct message
{
    int box, code, param1, param2;
    long long timestamp;
    char text[MAX_TEXT];
};

struct queue
{
    struct message items[QUEUE_LENGTH];
    int first, count;
};

struct station
{
    int subject;
    char program[MAX_TEXT];
    char names[MAX_NAMES * NAME_SLOT];
    int numNames;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sock = -1;
static int firstBoxID = 1;
static struct station stations[MAX_BOXES];
static struct queue tasks, texts, events, videos;
static char textOut[MAX_TEXT];

static long long now_ticks(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
}

static struct station *station_at(int boxIndex)
{
    return (boxIndex >= 0 && boxIndex < MAX_BOXES) ? &stations[boxIndex] : NULL;
}

static void push(struct queue *q, const struct message *m)
{
    if (q->count == QUEUE_LENGTH)
        return;  /* full: the program has stopped polling */
    q->items[(q->first + q->count) % QUEUE_LENGTH] = *m;
    q->count++;
}

static bool pop(struct queue *q, struct message *m)
{
    if (q->count == 0)
        return false;
    *m = q->items[q->first];
    q->first = (q->first + 1) % QUEUE_LENGTH;
    q->count--;
    return true;
}

static void parse(char *line)
{
    char command[16];
    int stationNumber, used = 0;
    struct message m = { 0 };
    if (sscanf(line, "%15s %d %n", command, &stationNumber, &used) < 2 || used == 0)
        return;
    char *rest = line + used;
    m.box = stationNumber - firstBoxID;
    m.timestamp = now_ticks();
    struct station *s = station_at(m.box);

    if (strcmp(command, "text") == 0)
    {
        snprintf(m.text, sizeof m.text, "%s", rest);
        push(&texts, &m);
        return;
    }
    rest[strcspn(rest, "\r\n")] = 0;
    if (strcmp(command, "subject") == 0 && s)
        s->subject = atoi(rest);
    else if (strcmp(command, "program") == 0 && s)
        snprintf(s->program, sizeof s->program, "%s", rest);
    else if (strcmp(command, "names") == 0 && s)
    {
        memset(s->names, 0, sizeof s->names);
        s->numNames = 0;
        for (char *name = strtok(rest, " \t"); name && s->numNames < MAX_NAMES; name = strtok(NULL, " \t"))
            snprintf(s->names + NAME_SLOT * s->numNames++, NAME_SLOT, "%s", name);
    }
    else if (strcmp(command, "task") == 0 && sscanf(rest, "%d %d %d", &m.code, &m.param1, &m.param2) >= 1)
        push(&tasks, &m);
    else if (strcmp(command, "event") == 0 && sscanf(rest, "%d", &m.code) == 1)
        push(&events, &m);
    else if (strcmp(command, "video") == 0 && sscanf(rest, "%d %d %d", &m.code, &m.param1, &m.param2) >= 1)
        push(&videos, &m);
}

/* Reads every datagram waiting on the port; called with the lock held. */
static void poll_messages(void)
{
    if (sock < 0)
    {
        struct sockaddr_in address = { 0 };
        address.sin_family = AF_INET;
        address.sin_port = htons(PORT);
        address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        sock = socket(AF_INET, SOCK_DGRAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
        if (sock >= 0 && bind(sock, (struct sockaddr *)&address, sizeof address) != 0)
        {
            fprintf(stderr, "NS_Library stand-in: UDP port %d is in use; no MED-PC messages\n", PORT);
            close(sock);
            sock = -2;
        }
    }
    char datagram[MAX_TEXT + 64];
    ssize_t length;
    while (sock >= 0 && (length = recv(sock, datagram, sizeof datagram - 1, 0)) >= 0)
    {
        datagram[length] = 0;
        parse(datagram);
    }
}

/* The program says it runs (status nonzero) or has stopped: then its port is let go. */
void SetRunningStatus(unsigned int processNumber, int status)
{
    pthread_mutex_lock(&lock);
    if (!status && sock >= 0)
    {
        close(sock);
        sock = -1;
    }
    pthread_mutex_unlock(&lock);
}

void SetFirstBoxID(int id)
{
    pthread_mutex_lock(&lock);
    firstBoxID = id;
    pthread_mutex_unlock(&lock);
}

int GetBehTask(int *boxID, int *param, int *param2)
{
    struct message m;
    pthread_mutex_lock(&lock);
    poll_messages();
    bool have = pop(&tasks, &m);
    pthread_mutex_unlock(&lock);
    if (!have)
        return -1;
    *boxID = m.box;
    *param = m.param1;
    *param2 = m.param2;
    return m.code;
}

int GetSubjectNumber(int boxIndex)
{
    pthread_mutex_lock(&lock);
    struct station *s = station_at(boxIndex);
    int subject = s ? s->subject : 0;
    pthread_mutex_unlock(&lock);
    return subject;
}

const char *GetProgramName(int boxIndex)
{
    struct station *s = station_at(boxIndex);
    return s ? s->program : "";
}

const char *GetEventNameList(int boxIndex, int *numNames)
{
    struct station *s = station_at(boxIndex);
    *numNames = s ? s->numNames : 0;
    return s ? s->names : "";
}

void ResetBoxNames(int boxIndex)
{
    pthread_mutex_lock(&lock);
    struct station *s = station_at(boxIndex);
    if (s)
        memset(s, 0, sizeof *s);
    pthread_mutex_unlock(&lock);
}

/* The text stays valid until the next call. */
const char *GetMPCText(int *boxID)
{
    struct message m;
    pthread_mutex_lock(&lock);
    poll_messages();
    bool have = pop(&texts, &m);
    if (have)
        memcpy(textOut, m.text, sizeof textOut);
    pthread_mutex_unlock(&lock);
    if (!have)
        return NULL;
    *boxID = m.box;
    return textOut;
}

bool GetEvent(int *boxID, short *eventNum, long long *timestamp)
{
    struct message m;
    pthread_mutex_lock(&lock);
    poll_messages();
    bool have = pop(&events, &m);
    pthread_mutex_unlock(&lock);
    if (have)
    {
        *boxID = m.box;
        *eventNum = (short)m.code;
        *timestamp = m.timestamp;
    }
    return have;
}

bool GetVideoEvent(int *boxID, int *eventNum, int *param1, int *param2, long long *timestamp)
{
    struct message m;
    pthread_mutex_lock(&lock);
    poll_messages();
    bool have = pop(&videos, &m);
    pthread_mutex_unlock(&lock);
    if (have)
    {
        *boxID = m.box;
        *eventNum = m.code;
        *param1 = m.param1;
        *param2 = m.param2;
        *timestamp = m.timestamp;
    }
    return have;
}
