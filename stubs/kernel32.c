/* 替身: Windows kernel32 中 Tool 导入的两个 INI 函数, 编译成 libkernel32.so 放在 ToolDll.dll 旁边, 供 Mono 的 DllImport("kernel32") 载入。
 * 在真实的 INI 文本文件上工作: "[节]" 行与 "键=值" 行, 节名与键名不分大小写, 两边空白不计。
 * WritePrivateProfileString: 按需创建文件、节或键, 已有的键替换其值。
 * GetPrivateProfileString: 把值 (找不到时为缺省值) 拷入缓冲区, 在 size 之内以 NUL 结尾, 返回拷入的长度。 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = (size_t)ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(*len + 1);
    *len = fread(buf, 1, *len, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* 去掉 [*s, *s + *n) 两边的空白 */
static void trim(const char **s, size_t *n)
{
    while (*n && isspace((unsigned char)**s)) { (*s)++; (*n)--; }
    while (*n && isspace((unsigned char)(*s)[*n - 1])) (*n)--;
}

static int same(const char *s, size_t n, const char *name)
{
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/* 一行的内容: 节头时 kind = 1, 名字在 name; "键=值" 时 kind = 2, 键在 name, 值在 value; 其他 kind = 0 */
struct line { int kind; const char *name, *value; size_t name_n, value_n; };

static struct line parse(const char *s, size_t n)
{
    struct line l = {0, NULL, NULL, 0, 0};
    trim(&s, &n);
    const char *close = n ? memchr(s, ']', n) : NULL;
    const char *eq = n ? memchr(s, '=', n) : NULL;
    if (n && s[0] == '[' && close) {
        l.kind = 1; l.name = s + 1; l.name_n = (size_t)(close - s - 1);
    } else if (eq) {
        l.kind = 2; l.name = s; l.name_n = (size_t)(eq - s);
        l.value = eq + 1; l.value_n = n - (size_t)(eq - s) - 1;
        trim(&l.name, &l.name_n);
        trim(&l.value, &l.value_n);
    }
    if (l.kind == 1) trim(&l.name, &l.name_n);
    return l;
}

/* 在 data 中找 section 节的 key 行: 找到返回 1, 该行在 *lv;
 * 否则 *sec 表示节是否存在, *ins 为节内最后一个非空行之后的位置 */
static int find(const char *data, size_t len, const char *section, const char *key,
                struct line *lv, int *sec, size_t *ins)
{
    int in = 0;
    *sec = 0;
    for (size_t pos = 0; pos < len;) {
        size_t end = pos;
        while (end < len && data[end] != '\n') end++;
        size_t next = end < len ? end + 1 : len, ce = end;
        if (ce > pos && data[ce - 1] == '\r') ce--;
        struct line l = parse(data + pos, ce - pos);
        if (l.kind == 1) {
            in = same(l.name, l.name_n, section);
            if (in) { *sec = 1; *ins = next; }
        } else if (in && l.kind == 2 && same(l.name, l.name_n, key)) {
            *lv = l;
            return 1;
        } else if (in && l.kind == 2) {
            *ins = next;
        }
        pos = next;
    }
    return 0;
}

int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    size_t len = 0, ins = 0;
    struct line l;
    int sec;
    char *data = read_file(path, &len);
    if (!data) { data = calloc(1, 1); len = 0; }
    int hit = find(data, len, section, key, &l, &sec, &ins);
    FILE *f = fopen(path, "wb");
    if (!f) { free(data); return 0; }
    if (hit) {
        size_t vs = (size_t)(l.value - data);
        fwrite(data, 1, vs, f);
        fputs(val, f);
        fwrite(data + vs + l.value_n, 1, len - vs - l.value_n, f);
    } else if (sec) {
        fwrite(data, 1, ins, f);
        if (ins > 0 && data[ins - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "%s=%s\r\n", key, val);
        fwrite(data + ins, 1, len - ins, f);
    } else {
        fwrite(data, 1, len, f);
        if (len > 0 && data[len - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, val);
    }
    free(data);
    return fclose(f) == 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    size_t len = 0, ins, n = def ? strlen(def) : 0;
    const char *value = def ? def : "";
    struct line l;
    int sec;
    char *data = read_file(path, &len);
    if (data && find(data, len, section, key, &l, &sec, &ins)) {
        value = l.value;
        n = l.value_n;
    }
    if (size <= 0) { free(data); return 0; }
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(buf, value, n);
    buf[n] = 0;
    free(data);
    return (int)n;
}
