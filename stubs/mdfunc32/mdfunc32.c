/*
 * Stand-in for the CC-Link board driver mdfunc32.dll that CclManager P/Invokes (a device: the
 * board and its link memory are not rebuilt). One link memory per device code, kept in this
 * process, whatever the network and station: bit devices (X, Y, L, M, B, LB) are addressed by
 * bit number and packed eight points a byte, lowest bit first; word devices by word number,
 * two bytes a word. Mono maps mdfunc32.dll to this library through Selvirel.dll.config.
 */
#include <stdlib.h>
#include <string.h>

#define MEM_SIZE 131072
static unsigned char *mem[256];

static int is_bit_device(int device)
{
    return device == 0x01 || device == 0x02 || device == 0x03 || device == 0x04 || device == 0x17 || device == 0xE6;
}

/* The bytes of device from addr, or NULL when size bytes from there leave the memory. */
static unsigned char *at(int device, int addr, int size)
{
    int offset = is_bit_device(device) ? addr / 8 : addr * 2;
    if (device < 0 || device > 255 || addr < 0 || size < 0 || offset + size > MEM_SIZE) return NULL;
    if (!mem[device]) mem[device] = calloc(MEM_SIZE, 1);
    return mem[device] + offset;
}

short mdOpen(short channel, short mode, int *path) { (void)channel; (void)mode; *path = 1; return 0; }

short mdClose(int path) { (void)path; return 0; }

int mdSendEx(int path, int network, int station, int device, int addr, int *size, unsigned char *buf)
{
    unsigned char *p = at(device, addr, *size);
    (void)path; (void)network; (void)station;
    if (!p) return -1;
    memcpy(p, buf, *size);
    return 0;
}

int mdReceiveEx(int path, int network, int station, int device, int addr, int *size, unsigned char *buf)
{
    unsigned char *p = at(device, addr, *size);
    (void)path; (void)network; (void)station;
    if (!p) return -1;
    memcpy(buf, p, *size);
    return 0;
}

static int set_bit(int device, int addr, int on)
{
    unsigned char *p = at(device, addr, 1);
    if (!p || !is_bit_device(device)) return -1;
    if (on) *p |= 1 << addr % 8; else *p &= ~(1 << addr % 8);
    return 0;
}

int mdDevSetEx(int path, int network, int station, int device, int addr) { (void)path; (void)network; (void)station; return set_bit(device, addr, 1); }

int mdDevRstEx(int path, int network, int station, int device, int addr) { (void)path; (void)network; (void)station; return set_bit(device, addr, 0); }

/* No LED is lit. */
int mdBdLedRead(int path, short *buf) { (void)path; buf[0] = buf[1] = 0; return 0; }
