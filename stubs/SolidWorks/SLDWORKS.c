/* STAND-IN for the SolidWorks program (SLDWORKS). Not SolidWorks: it only stays running with the
 * document it was started on, so FabConnector sees a SolidWorks running and `new SldWorks()` in the
 * interop stand-in (SolidWorks.Interop.cs) attaches to it and opens that document.
 *
 *   stubs/SolidWorks/bin/SLDWORKS <document.SLDASM|.SLDPRT>
 */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: %s <document>\n", argv[0]);
        return 2;
    }
    /* The open document is argv[1]: the interop stand-in reads it from /proc/<pid>/cmdline. */
    if (access(argv[1], R_OK) != 0) {
        perror(argv[1]);
        return 1;
    }
    printf("SolidWorks stand-in: %s open\n", argv[1]);
    fflush(stdout);
    for (;;)
        pause();
}
