/* Stand-in for the Windows Mobile system library coredll.dll: the clipboard calls of the
   PassChng plugin's Clipboard class (011_mChatPluginsPassChng/src/Clipboard.cs) and the
   LocalAlloc that makes the blocks it hands over. Mono maps Coredll.dll / coredll to this
   library (a dllmap in the plugin's .dll.config). The clipboard is kept in this library's
   memory: one block per format, owned by the clipboard once set, as on the device. */
#include <stdlib.h>
#include <stdint.h>

#define LMEM_ZEROINIT 0x0040
#define FORMATS 32

static void *data[FORMATS];
static int opened;

void *LocalAlloc(int flags, int bytes)
{
	if (bytes < 0)
		return 0;
	return (flags & LMEM_ZEROINIT) ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

int OpenClipboard(void *owner)
{
	if (opened)
		return 0;
	opened = 1;
	return 1;
}

int CloseClipboard(void)
{
	if (!opened)
		return 0;
	opened = 0;
	return 1;
}

/* Frees what the clipboard holds; only while it is open. */
int EmptyClipboard(void)
{
	int i;
	if (!opened)
		return 0;
	for (i = 0; i < FORMATS; i++)
	{
		free(data[i]);
		data[i] = 0;
	}
	return 1;
}

int IsClipboardFormatAvailable(unsigned int format)
{
	return format < FORMATS && data[format] != 0;
}

/* The block set for the format, or 0; only while the clipboard is open. */
void *GetClipboardData(unsigned int format)
{
	if (!opened || format >= FORMATS)
		return 0;
	return data[format];
}

/* The clipboard takes the block (a LocalAlloc one) and gives it back; 0 if it is not open. */
void *SetClipboardData(unsigned int format, void *mem)
{
	if (!opened || format >= FORMATS)
		return 0;
	if (data[format] != mem)
		free(data[format]);
	data[format] = mem;
	return mem;
}
