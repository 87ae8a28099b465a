/* Stand-in for the host program's C runtime, which can't be had here. The host supplies the
 * runtime to every program it builds, so generated C calls these without including anything:
 * build with cc -std=c11 -include stubs/runtime/rb_runtime.h prog.c stubs/runtime/rb_runtime.c */
#ifndef RB_RUNTIME_H
#define RB_RUNTIME_H

#include <stddef.h>

void rb_console_write_text(const char *text);
void rb_console_write_number(double value);
void rb_console_newline(void);
/* The line readers return non-zero while a line was read; the line ending is dropped. */
int rb_console_read_line(char *buffer, size_t size);
int rb_file_read_line(int slot, char *buffer, size_t size);
/* Mode "I" opens the file for reading; returns non-zero on success. */
int rb_file_open(int slot, const char *path, const char *mode);
int rb_file_close(int slot);

#endif
