/* Stand-in for the game client l2.exe (a Windows program, not in this repository):
   a native process that the system lists as "l2", stays a few seconds and prints nothing. */
#include <unistd.h>

int main(void)
{
    sleep(5);
    return 0;
}
