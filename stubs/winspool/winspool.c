/* Stand-in for the Windows spooler (winspool.drv), for running the agent off Windows.
 * Printers are the folders under $WINSPOOL_DIR; each document is written as a new file in its
 * printer's folder. Only the functions the agent calls. Strings are UTF-16, as .NET passes them.
 * Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { char carpeta[4096]; FILE *documento; } Impresora;

static const char *raiz(void) { const char *r = getenv("WINSPOOL_DIR"); return r ? r : "."; }

/* UTF-16 (BMP) to UTF-8. */
static void a_utf8(const uint16_t *w, char *s, size_t n) {
    size_t i = 0;
    for (; *w && i + 4 < n; w++) {
        if (*w < 0x80) s[i++] = (char)*w;
        else if (*w < 0x800) { s[i++] = 0xC0 | *w >> 6; s[i++] = 0x80 | (*w & 0x3F); }
        else { s[i++] = 0xE0 | *w >> 12; s[i++] = 0x80 | (*w >> 6 & 0x3F); s[i++] = 0x80 | (*w & 0x3F); }
    }
    s[i] = 0;
}

/* UTF-8 (BMP) to UTF-16; returns the units written, the final zero included. Null w only counts. */
static size_t a_utf16(const unsigned char *s, uint16_t *w) {
    size_t n = 0;
    while (*s) {
        uint16_t c = *s < 0x80 ? *s++ : *s < 0xE0 ? (s += 2, (s[-2] & 0x1F) << 6 | (s[-1] & 0x3F))
            : (s += 3, (s[-3] & 0x0F) << 12 | (s[-2] & 0x3F) << 6 | (s[-1] & 0x3F));
        if (w) w[n] = c;
        n++;
    }
    if (w) w[n] = 0;
    return n + 1;
}

static int es_impresora(const char *nombre, char *ruta) {
    struct stat st;
    snprintf(ruta, 4096, "%s/%s", raiz(), nombre);
    return nombre[0] && nombre[0] != '.' && !strchr(nombre, '/') && stat(ruta, &st) == 0 && S_ISDIR(st.st_mode);
}

int OpenPrinterW(const uint16_t *nombre, void **manejador, void *predeterminados) {
    char utf8[1024];
    Impresora *p = calloc(1, sizeof *p);
    (void)predeterminados;
    a_utf8(nombre, utf8, sizeof utf8);
    if (!es_impresora(utf8, p->carpeta)) { free(p); errno = ENOENT; return 0; }
    *manejador = p;
    return 1;
}

int StartDocPrinterW(Impresora *p, uint32_t nivel, void *info) {
    char ruta[4200];
    int fd;
    (void)nivel; (void)info;
    snprintf(ruta, sizeof ruta, "%s/documento-XXXXXX", p->carpeta);
    if ((fd = mkstemp(ruta)) < 0) return 0;
    p->documento = fdopen(fd, "wb");
    return fd + 1;
}

int StartPagePrinter(Impresora *p) { return p->documento != NULL; }
int EndPagePrinter(Impresora *p) { return p->documento != NULL; }

int WritePrinter(Impresora *p, const void *datos, uint32_t cantidad, uint32_t *escritos) {
    *escritos = (uint32_t)fwrite(datos, 1, cantidad, p->documento);
    return *escritos == cantidad;
}

int EndDocPrinter(Impresora *p) {
    int ok = p->documento && fclose(p->documento) == 0;
    p->documento = NULL;
    return ok;
}

int ClosePrinter(Impresora *p) {
    if (p->documento) fclose(p->documento);
    free(p);
    return 1;
}

/* Level 4 only: PRINTER_INFO_4W { name, server name, attributes } with the names after the array. */
typedef struct { uint16_t *pPrinterName; uint16_t *pServerName; uint32_t Attributes; } PrinterInfo4;

int EnumPrintersW(uint32_t flags, const uint16_t *nombre, uint32_t nivel, unsigned char *buffer, uint32_t tamano,
                  uint32_t *necesario, uint32_t *devueltos) {
    char ruta[4096];
    struct dirent *e;
    size_t cantidad = 0, bytes = 0;
    uint16_t *texto;
    DIR *d = opendir(raiz());
    (void)flags; (void)nombre; (void)nivel;
    *devueltos = 0;
    if (!d) return 0;
    while ((e = readdir(d))) if (es_impresora(e->d_name, ruta)) { cantidad++; bytes += 2 * a_utf16((unsigned char *)e->d_name, NULL); }
    *necesario = (uint32_t)(cantidad * sizeof(PrinterInfo4) + bytes);
    if (*necesario > tamano) { closedir(d); errno = ENOBUFS; return 0; }
    rewinddir(d);
    texto = (uint16_t *)(buffer + cantidad * sizeof(PrinterInfo4));
    while ((e = readdir(d)) && *devueltos < cantidad) {
        if (!es_impresora(e->d_name, ruta)) continue;
        PrinterInfo4 *info = (PrinterInfo4 *)buffer + (*devueltos)++;
        info->pPrinterName = texto;
        info->pServerName = NULL;
        info->Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
        texto += a_utf16((unsigned char *)e->d_name, texto);
    }
    closedir(d);
    return 1;
}
