/* Stand-in for the Win32 calls that the updater makes through kernel32.dll, wtsapi32.dll and
 * advapi32.dll, so that its own code runs under Mono on Linux; the Makefile builds it as
 * libkernel32.so, libwtsapi32.so and libadvapi32.so. Mono reports session 0 for every process
 * here, so the active console session is 0; it reads as active unless the environment variable
 * VALVATEC_NOBODY_LOGGED_ON is set and not empty. Tokens are not real: a program started through
 * CreateProcessAsUserW runs as this process's user. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

typedef struct
{
  HANDLE hProcess, hThread;
  DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

enum { WTSConnectState = 8, WTSActive = 0, WTSConnected = 1 };

DWORD WTSGetActiveConsoleSessionId(void)
{
  return 0;
}

BOOL WTSQuerySessionInformationW(HANDLE server, DWORD session, int infoClass, void **buffer, DWORD *bytes)
{
  const char *nobody = getenv("VALVATEC_NOBODY_LOGGED_ON");
  int *state;
  if(infoClass != WTSConnectState || session != 0)
  {
    errno = EINVAL;
    return 0;
  }
  state = malloc(sizeof *state);
  *state = nobody && *nobody ? WTSConnected : WTSActive;
  *buffer = state;
  *bytes = sizeof *state;
  return 1;
}

void WTSFreeMemory(void *memory)
{
  free(memory);
}

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
  *token = process;
  return process != NULL;
}

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *newToken)
{
  *newToken = token;
  return token != NULL;
}

BOOL CloseHandle(HANDLE handle)
{
  return 1;
}

static char *to_utf8(const WCHAR *text)
{
  size_t n = 0, i;
  char *out, *o;
  while(text[n]) n++;
  out = o = malloc(n * 3 + 1);
  for(i = 0; i < n; i++)
  {
    uint32_t c = text[i];
    if(c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
    if(c < 0x80) *o++ = c;
    else if(c < 0x800) *o++ = 0xC0 | c >> 6;
    else if(c < 0x10000) *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F);
    else *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F);
    if(c >= 0x80) *o++ = 0x80 | (c & 0x3F);
  }
  *o = 0;
  return out;
}

/* Splits a command line as Windows programs do: blanks end an argument outside double quotes;
 * 2n backslashes before a quote give n backslashes and the quote opens or closes quoting, 2n+1
 * give n backslashes and a literal quote; other backslashes stay as they are. */
static char **split_command_line(const char *line, char *buffer)
{
  char **argv = calloc(strlen(line) / 2 + 2, sizeof *argv);
  int argc = 0;
  while(*line)
  {
    int quoted = 0;
    while(*line == ' ' || *line == '\t') line++;
    if(!*line) break;
    argv[argc++] = buffer;
    while(*line && (quoted || (*line != ' ' && *line != '\t')))
    {
      size_t slashes = 0, i;
      while(*line == '\\') slashes++, line++;
      if(*line == '"')
      {
        for(i = 0; i < slashes / 2; i++) *buffer++ = '\\';
        if(slashes % 2) *buffer++ = '"';
        else quoted = !quoted;
        line++;
      }
      else
      {
        for(i = 0; i < slashes; i++) *buffer++ = '\\';
        if(!slashes) *buffer++ = *line++;
      }
    }
    *buffer++ = 0;
  }
  argv[argc] = NULL;
  return argv;
}

static void *reap(void *pid)
{
  waitpid((pid_t)(intptr_t)pid, NULL, 0);
  return NULL;
}

/* Starts the program for real; a failure to run it (a missing file, no right to execute) comes
 * back through a close-on-exec pipe, so the call fails as it would on Windows. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
  void *threadAttributes, BOOL inheritHandles, DWORD flags, void *environment, const WCHAR *directory,
  void *startupInfo, PROCESS_INFORMATION *information)
{
  char *line = commandLine ? to_utf8(commandLine) : strdup("");
  char *buffer = malloc(strlen(line) + 1);
  char **argv = split_command_line(line, buffer);
  char *path = application ? to_utf8(application) : strdup(argv[0] ? argv[0] : "");
  char *cwd = directory ? to_utf8(directory) : strdup("");
  int pipe_fds[2], error = 0;
  pid_t pid = -1;
  pthread_t reaper;
  if(pipe2(pipe_fds, O_CLOEXEC)) error = errno;
  else if((pid = fork()) == 0)
  {
    close(pipe_fds[0]);
    if(!*cwd || !chdir(cwd)) execv(path, argv);
    error = errno;
    (void)!write(pipe_fds[1], &error, sizeof error);
    _exit(127);
  }
  else
  {
    if(pid < 0) error = errno;
    close(pipe_fds[1]);
    if(pid > 0 && read(pipe_fds[0], &error, sizeof error) == sizeof error) waitpid(pid, NULL, 0);
    else if(pid > 0 && !pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid)) pthread_detach(reaper);
    close(pipe_fds[0]);
  }
  free(line), free(buffer), free(argv), free(path), free(cwd);
  if(error)
  {
    errno = error;
    return 0;
  }
  information->hProcess = information->hThread = (HANDLE)(intptr_t)pid;
  information->dwProcessId = information->dwThreadId = pid;
  return 1;
}
