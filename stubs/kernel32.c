/* Stand-in for Windows' kernel32.dll (a host, not rebuilt): under Mono every
 * kernel32 import is looked up in the process itself, so this library, loaded
 * with LD_PRELOAD, gives the three calls the updater makes, read from /proc.
 * Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* The handle is the pid itself; NULL when the process does not exist. */
void *OpenProcess(int acceso, int heredar, int pid)
{
    char ruta[64];
    snprintf(ruta, sizeof ruta, "/proc/%d", pid);
    return pid > 0 && access(ruta, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

/* The full path of the process's executable, as UTF-16 in the caller's buffer. */
int QueryFullProcessImageNameW(void *h, int flags, uint16_t *destino, int *tamano)
{
    char enlace[64], ruta[4096];
    snprintf(enlace, sizeof enlace, "/proc/%d/exe", (int)(intptr_t)h);
    ssize_t n = readlink(enlace, ruta, sizeof ruta - 1);
    if (n < 0) return 0;
    int escritos = 0;
    for (ssize_t i = 0; i < n; ) {
        unsigned c = (unsigned char)ruta[i++];
        int resto = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (resto) c &= 0x3F >> resto;
        while (resto-- > 0 && i < n) c = (c << 6) | (ruta[i++] & 0x3F);
        int hace = c > 0xFFFF ? 2 : 1;
        if (escritos + hace >= *tamano) return 0;
        if (hace == 2) {
            c -= 0x10000;
            destino[escritos++] = 0xD800 | (c >> 10);
            destino[escritos++] = 0xDC00 | (c & 0x3FF);
        } else destino[escritos++] = c;
    }
    destino[escritos] = 0;
    *tamano = escritos;
    return 1;
}

int CloseHandle(void *h) { return 1; }
