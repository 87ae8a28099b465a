/* Stand-in for the host program's C runtime, which can't be had here: console and file slots over
 * stdio. */
#include <stdio.h>
#include <string.h>

#include "rb_runtime.h"

#define RB_FILE_SLOTS 8

static FILE *rb_files[RB_FILE_SLOTS];

void rb_console_write_text(const char *text)
{
    fputs(text, stdout);
}

void rb_console_write_number(double value)
{
    printf("%.15g", value);
}

void rb_console_newline(void)
{
    putchar('\n');
}

/* A line longer than the buffer is cut to fit, and the rest of it is skipped. */
static int rb_read_line(FILE *file, char *buffer, size_t size)
{
    if (file == NULL || size == 0 || fgets(buffer, (int)size, file) == NULL)
    {
        return 0;
    }
    size_t length = strlen(buffer);
    if (length > 0 && buffer[length - 1] == '\n')
    {
        buffer[--length] = '\0';
    }
    else
    {
        int character;
        while ((character = fgetc(file)) != EOF && character != '\n')
        {
        }
    }
    return 1;
}

int rb_console_read_line(char *buffer, size_t size)
{
    return rb_read_line(stdin, buffer, size);
}

int rb_file_read_line(int slot, char *buffer, size_t size)
{
    return slot >= 0 && slot < RB_FILE_SLOTS && rb_read_line(rb_files[slot], buffer, size);
}

int rb_file_open(int slot, const char *path, const char *mode)
{
    if (slot < 0 || slot >= RB_FILE_SLOTS || strcmp(mode, "I") != 0)
    {
        return 0;
    }
    rb_file_close(slot);
    rb_files[slot] = fopen(path, "r");
    return rb_files[slot] != NULL;
}

int rb_file_close(int slot)
{
    if (slot < 0 || slot >= RB_FILE_SLOTS || rb_files[slot] == NULL)
    {
        return 0;
    }
    int closed = fclose(rb_files[slot]) == 0;
    rb_files[slot] = NULL;
    return closed;
}
