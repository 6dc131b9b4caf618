/* Stand-in for the desktop's URL opening under Debian's Mono 6.8, loaded with LD_PRELOAD: inside mono
 * processes, a path that holds an http:// or https:// address passes as an executable regular file, and
 * execve() of it runs `xdg-open <address>` from PATH. All else passes through to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *address(const char *path)
{
    char exe[4096];
    ssize_t length = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (path == NULL || length < 0)
        return NULL;
    exe[length] = '\0';
    if (strstr(strrchr(exe, '/'), "mono") == NULL)
        return NULL;
    const char *found = strstr(path, "http://");
    return found != NULL ? found : strstr(path, "https://");
}

int access(const char *path, int mode)
{
    if (address(path) != NULL)
        return 0;
    int (*next)(const char *, int) = dlsym(RTLD_NEXT, "access");
    return next(path, mode);
}

int stat(const char *path, struct stat *buffer)
{
    if (address(path) != NULL)
    {
        memset(buffer, 0, sizeof *buffer);
        buffer->st_mode = S_IFREG | 0755;
        return 0;
    }
    int (*next)(const char *, struct stat *) = dlsym(RTLD_NEXT, "stat");
    return next(path, buffer);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    const char *url = address(path);
    if (url != NULL)
    {
        char *const open[] = {"xdg-open", (char *)url, NULL};
        return execvpe("xdg-open", open, envp);
    }
    int (*next)(const char *, char *const[], char *const[]) = dlsym(RTLD_NEXT, "execve");
    return next(path, argv, envp);
}
