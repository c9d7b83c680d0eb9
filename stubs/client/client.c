/*
 * Stand-in for the PRILAVEL desktop client (a whole host program, not rebuilt here). Built under
 * the client's own file name, it runs `node --expose-gc page.mjs <its arguments>` with page.mjs
 * from its own folder and stays the parent while node runs; node is sent SIGTERM when this
 * process dies, so killing the client ends its page too.
 */
#include <libgen.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[4096], page[4200];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0) { perror("readlink"); return 1; }
    self[n] = 0;
    snprintf(page, sizeof page, "%s/page.mjs", dirname(self));
    pid_t parent = getpid(), pid = fork();
    if (pid < 0) { perror("fork"); return 1; }
    if (pid == 0) {
        prctl(PR_SET_PDEATHSIG, SIGTERM);
        if (getppid() != parent) _exit(1);
        char **args = calloc(argc + 3, sizeof *args);
        args[0] = "node"; args[1] = "--expose-gc"; args[2] = page;
        for (int i = 1; i < argc; i++) args[i + 2] = argv[i];
        execvp("node", args);
        perror("node");
        _exit(127);
    }
    int st;
    while (waitpid(pid, &st, 0) < 0) { }
    return WIFEXITED(st) ? WEXITSTATUS(st) : 1;
}
