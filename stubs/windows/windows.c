/*
 * A stand-in for Windows that lets the helper run under Mono on Linux: the kernel32, advapi32
 * and userenv functions that NativeMethods imports, with the struct layouts it declares.
 * It starts the command as a Linux process with the request's command line, environment,
 * working directory and standard handles, and kills the job's process group on close.
 * It is not a sandbox: no AppContainer isolation, no ACLs, no network filtering.
 * Windows error codes reach Marshal.GetLastWin32Error() through errno.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define CREATE_SUSPENDED 0x00000004
#define STARTF_USESTDHANDLES 0x00000100
#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x00002000
#define STILL_ACTIVE 259

enum kind { STANDARD, JOB, PROCESS, THREAD };

struct handle
{
    enum kind kind;
    int fd;                 /* STANDARD: the descriptor it stands for */
    uint32_t limitFlags;    /* JOB */
    pid_t *groups;          /* JOB: the process groups assigned to it */
    size_t groupCount;
    pid_t pid;              /* PROCESS, THREAD */
    int gate;               /* THREAD: holds a suspended process until ResumeThread writes to it */
    int exited;             /* PROCESS */
    uint32_t exitCode;
};

typedef struct
{
    uint32_t cb;
    void *lpReserved, *lpDesktop, *lpTitle;
    uint32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2;
    void *lpReserved2;
    struct handle *hStdInput, *hStdOutput, *hStdError;
    void *lpAttributeList;
} STARTUPINFOEX;

typedef struct
{
    struct handle *hProcess, *hThread;
    uint32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

typedef struct
{
    int64_t PerProcessUserTimeLimit, PerJobUserTimeLimit;
    uint32_t LimitFlags;
} JOBOBJECT_BASIC_LIMIT_INFORMATION;

static struct handle standardHandles[3] = { { STANDARD, 0 }, { STANDARD, 1 }, { STANDARD, 2 } };

static int fail(int error)
{
    errno = error;
    return 0;
}

static struct handle *newHandle(enum kind kind)
{
    struct handle *handle = calloc(1, sizeof(struct handle));
    handle->kind = kind;
    return handle;
}

static size_t length16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
    {
        length++;
    }
    return length;
}

static char *utf8(const uint16_t *text)
{
    size_t length = length16(text);
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t index = 0; index < length; index++)
    {
        uint32_t c = text[index];
        if (c >= 0xD800 && c < 0xDC00 && index + 1 < length && text[index + 1] >= 0xDC00 && text[index + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++index] - 0xDC00);
        }
        if (c < 0x80)
        {
            *out++ = c;
        }
        else if (c < 0x800)
        {
            *out++ = 0xC0 | c >> 6;
            *out++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *out++ = 0xE0 | c >> 12;
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *out++ = 0xF0 | c >> 18;
            *out++ = 0x80 | (c >> 12 & 0x3F);
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
    }
    *out = 0;
    return result;
}

/* Splits a command line as the Windows C runtime does: the program name up to a space or
   between quotes, then arguments where 2n backslashes before a quote give n and toggle
   quoting, 2n+1 give n and a literal quote, and other backslashes stay as they are. */
static char **splitCommandLine(const char *line)
{
    char **argv = calloc(strlen(line) + 2, sizeof(char *));
    char *buffer = malloc(strlen(line) + 1), *out = buffer;
    size_t count = 0;
    argv[count++] = out;
    int quoted = 0;
    for (; *line && (quoted || (*line != ' ' && *line != '\t')); line++)
    {
        if (*line == '"')
        {
            quoted = !quoted;
        }
        else
        {
            *out++ = *line;
        }
    }
    *out++ = 0;
    for (;;)
    {
        while (*line == ' ' || *line == '\t')
        {
            line++;
        }
        if (!*line)
        {
            break;
        }
        argv[count++] = out;
        quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t')))
        {
            size_t backslashes = 0;
            while (*line == '\\')
            {
                backslashes++;
                line++;
            }
            if (*line == '"')
            {
                memset(out, '\\', backslashes / 2);
                out += backslashes / 2;
                if (backslashes % 2)
                {
                    *out++ = '"';
                }
                else
                {
                    quoted = !quoted;
                }
                line++;
            }
            else
            {
                memset(out, '\\', backslashes);
                out += backslashes;
                if (*line && (quoted || (*line != ' ' && *line != '\t')))
                {
                    *out++ = *line++;
                }
            }
        }
        *out++ = 0;
    }
    return argv;
}

static void writeSid(uint8_t *sid, uint8_t authority, const uint32_t *subAuthorities, uint8_t count)
{
    memset(sid, 0, 8);
    sid[0] = 1;
    sid[1] = count;
    sid[7] = authority;
    memcpy(sid + 8, subAuthorities, count * sizeof(uint32_t));
}

void *GetStdHandle(int32_t standardHandle)
{
    if (standardHandle > -10 || standardHandle < -12)
    {
        fail(ERROR_INVALID_PARAMETER);
        return (void *)-1;
    }
    return &standardHandles[-10 - standardHandle];
}

int SetHandleInformation(struct handle *handle, uint32_t mask, uint32_t flags)
{
    return handle ? 1 : fail(ERROR_INVALID_HANDLE);
}

void *CreateJobObjectW(void *jobAttributes, const uint16_t *name)
{
    return newHandle(JOB);
}

int SetInformationJobObject(struct handle *job, int32_t infoClass, void *info, uint32_t infoLength)
{
    if (!job || job->kind != JOB)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (infoClass != 9 || infoLength < sizeof(JOBOBJECT_BASIC_LIMIT_INFORMATION))
    {
        return fail(ERROR_INVALID_PARAMETER);
    }
    job->limitFlags = ((JOBOBJECT_BASIC_LIMIT_INFORMATION *)info)->LimitFlags;
    return 1;
}

int AssignProcessToJobObject(struct handle *job, struct handle *process)
{
    if (!job || job->kind != JOB || !process || process->kind != PROCESS)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    job->groups = realloc(job->groups, (job->groupCount + 1) * sizeof(pid_t));
    job->groups[job->groupCount++] = process->pid;
    return 1;
}

int CloseHandle(struct handle *handle)
{
    if (!handle)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    if (handle->kind == STANDARD)
    {
        return 1;
    }
    if (handle->kind == JOB && (handle->limitFlags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE))
    {
        for (size_t index = 0; index < handle->groupCount; index++)
        {
            kill(-handle->groups[index], SIGKILL);
        }
    }
    if (handle->kind == THREAD && handle->gate >= 0)
    {
        close(handle->gate);
    }
    free(handle->groups);
    free(handle);
    return 1;
}

int InitializeProcThreadAttributeList(void *attributeList, int32_t attributeCount, int32_t flags, intptr_t *size)
{
    intptr_t needed = 16 + attributeCount * 24;
    if (!attributeList || *size < needed)
    {
        *size = needed;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    return 1;
}

int UpdateProcThreadAttribute(void *attributeList, uint32_t flags, intptr_t attribute, void *value, intptr_t size, void *previousValue, void *returnSize)
{
    return 1;
}

void DeleteProcThreadAttributeList(void *attributeList)
{
}

int CreateProcessW(const uint16_t *applicationName, uint16_t *commandLine, void *processAttributes, void *threadAttributes, int inheritHandles, uint32_t creationFlags, const uint16_t *environment, const uint16_t *currentDirectory, STARTUPINFOEX *startupInfo, PROCESS_INFORMATION *processInformation)
{
    char *application = utf8(applicationName);
    if (access(application, X_OK) != 0)
    {
        int error = errno == ENOENT || errno == ENOTDIR ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        free(application);
        return fail(error);
    }
    char *line = utf8(commandLine);
    char **argv = splitCommandLine(line);
    size_t count = 0;
    for (const uint16_t *entry = environment; *entry; entry += length16(entry) + 1)
    {
        count++;
    }
    char **envp = calloc(count + 1, sizeof(char *));
    count = 0;
    for (const uint16_t *entry = environment; *entry; entry += length16(entry) + 1)
    {
        envp[count++] = utf8(entry);
    }
    char *directory = currentDirectory ? utf8(currentDirectory) : NULL;
    int fds[3] = { 0, 1, 2 };
    if (startupInfo->dwFlags & STARTF_USESTDHANDLES)
    {
        fds[0] = startupInfo->hStdInput->fd;
        fds[1] = startupInfo->hStdOutput->fd;
        fds[2] = startupInfo->hStdError->fd;
    }
    int gate[2];
    pipe2(gate, O_CLOEXEC);

    pid_t pid = fork();
    if (pid == 0)
    {
        char go;
        setpgid(0, 0);
        close(gate[1]);
        if ((creationFlags & CREATE_SUSPENDED) && read(gate[0], &go, 1) != 1)
        {
            _exit(1);
        }
        int copies[3] = { dup(fds[0]), dup(fds[1]), dup(fds[2]) };
        for (int index = 0; index < 3; index++)
        {
            dup2(copies[index], index);
        }
        close_range(3, ~0U, 0);
        if (directory && chdir(directory) != 0)
        {
            _exit(127);
        }
        execve(application, argv, envp);
        _exit(127);
    }
    if (pid > 0)
    {
        setpgid(pid, pid);
    }
    close(gate[0]);
    for (size_t index = 0; index < count; index++)
    {
        free(envp[index]);
    }
    free(envp);
    free(argv[0]);
    free(argv);
    free(line);
    free(directory);
    free(application);
    if (pid < 0)
    {
        close(gate[1]);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }

    struct handle *process = newHandle(PROCESS);
    struct handle *thread = newHandle(THREAD);
    process->pid = thread->pid = pid;
    thread->gate = gate[1];
    if (!(creationFlags & CREATE_SUSPENDED))
    {
        close(thread->gate);
        thread->gate = -1;
    }
    processInformation->hProcess = process;
    processInformation->hThread = thread;
    processInformation->dwProcessId = processInformation->dwThreadId = pid;
    return 1;
}

uint32_t ResumeThread(struct handle *thread)
{
    if (!thread || thread->kind != THREAD)
    {
        fail(ERROR_INVALID_HANDLE);
        return 0xFFFFFFFF;
    }
    if (thread->gate < 0)
    {
        return 0;
    }
    write(thread->gate, "", 1);
    close(thread->gate);
    thread->gate = -1;
    return 1;
}

static int reap(struct handle *process, int options)
{
    int status;
    pid_t result;
    while ((result = waitpid(process->pid, &status, options)) < 0 && errno == EINTR)
    {
    }
    if (result == process->pid)
    {
        process->exited = 1;
        process->exitCode = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    }
    return process->exited;
}

/* The helper waits without a time limit, and so does this. */
uint32_t WaitForSingleObject(struct handle *handle, uint32_t milliseconds)
{
    if (!handle || handle->kind != PROCESS)
    {
        fail(ERROR_INVALID_HANDLE);
        return 0xFFFFFFFF;
    }
    if (!handle->exited && !reap(handle, 0))
    {
        fail(ERROR_INVALID_HANDLE);
        return 0xFFFFFFFF;
    }
    return 0;
}

int GetExitCodeProcess(struct handle *process, uint32_t *exitCode)
{
    if (!process || process->kind != PROCESS)
    {
        return fail(ERROR_INVALID_HANDLE);
    }
    *exitCode = process->exited || reap(process, WNOHANG) ? process->exitCode : STILL_ACTIVE;
    return 1;
}

int CreateWellKnownSid(int32_t sidType, void *domainSid, uint8_t *sid, uint32_t *sidLength)
{
    static const uint32_t internetClient[] = { 3, 1 };
    if (sidType != 85)
    {
        return fail(ERROR_INVALID_PARAMETER);
    }
    if (!sid || *sidLength < 16)
    {
        *sidLength = 16;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    writeSid(sid, 15, internetClient, 2);
    *sidLength = 16;
    return 1;
}

/* S-1-15-2- and seven sub-authorities hashed from the profile name. */
int32_t DeriveAppContainerSidFromAppContainerName(const uint16_t *appContainerName, uint8_t **appContainerSid)
{
    uint32_t subAuthorities[8] = { 2 };
    for (int part = 1; part < 8; part++)
    {
        uint32_t hash = 2166136261u + part;
        for (const uint16_t *c = appContainerName; *c; c++)
        {
            hash = (hash ^ *c) * 16777619u;
        }
        subAuthorities[part] = hash;
    }
    *appContainerSid = malloc(8 + sizeof(subAuthorities));
    writeSid(*appContainerSid, 15, subAuthorities, 8);
    return 0;
}

int32_t CreateAppContainerProfile(const uint16_t *appContainerName, const uint16_t *displayName, const uint16_t *description, void *capabilities, uint32_t capabilityCount, uint8_t **appContainerSid)
{
    return DeriveAppContainerSidFromAppContainerName(appContainerName, appContainerSid);
}

int32_t DeleteAppContainerProfile(const uint16_t *appContainerName)
{
    return 0;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
