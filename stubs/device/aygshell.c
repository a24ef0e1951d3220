/* Stand-in for the Windows Mobile shell library aygshell.dll: the SndPlaySync call that makes
   the phone vibrate ("*vibrate*"). Mono maps aygshell.dll to this library (a dllmap in the
   plugin's .dll.config) and passes the sound name as a UTF-8 string. It records each call, as
   the device would play it; a test reads the record with aygshell_played. */
#include <string.h>

static int calls;
static char last[260];

unsigned int SndPlaySync(const char *sound, int flags)
{
	strncpy(last, sound ? sound : "", sizeof(last) - 1);
	calls++;
	return 0;
}

/* The number of SndPlaySync calls so far; the last sound name is copied to name. */
int aygshell_played(char *name, int size)
{
	strncpy(name, last, size - 1);
	name[size - 1] = 0;
	return calls;
}
