/*
 * Stand-in for the native tracing library "oboe_4_0_0" and its hosted collector.
 *
 * The managed core (src/oboe.managed.core/Instrumentation/AbstractOboeManaged.cs) calls the
 * native library through DllImport; neither that library nor the collector it reports to can be
 * had here. This file builds liboboe_4_0_0.so with the clr_oboe_* functions that the agent
 * calls, with the signatures of those DllImports. It does the work for real, small:
 *
 * - an X-Trace id is "2B" + 40 hex task id + 16 hex op id + 2 hex flags ("01" sampled, "00" not);
 *   new ids are random;
 * - one context per thread;
 * - events and metrics are appended, one JSON line each, to the collector file: the reporter must
 *   be "file" and its path is the host given to clr_oboe_init (VALVAVIO_REPORTER / VALVAVIO_COLLECTOR);
 * - sampling decisions follow the mode and rate set or passed in (rate out of 1,000,000).
 */
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/time.h>
#include <unistd.h>

#define OK 0
#define FAIL -1
#define TASK_LEN 40
#define OP_LEN 16
#define ID_LEN 60
#define MAX_RATE 1000000

/* ValvaVioServerResponse values */
enum { READY_UNKNOWN = 0, READY_OK = 1, READY_INVALID_API_KEY = 4, READY_CONNECT_ERROR = 5 };

typedef struct {
    int valid;
    int sampled;
    int has_edge;                 /* the current op belongs to an event or an incoming edge */
    char trace[ID_LEN + 1];       /* the id the context was started or set from */
    char task[TASK_LEN + 1];
    char op[OP_LEN + 1];
} context_t;

static __thread context_t ctx;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int collector_fd = -1;
static int init_failed_key = 0;
static int tracing_mode = 1;      /* TracingModes: 0 disabled, 1 enabled */
static int sample_rate = MAX_RATE;
static int trigger_mode = 1;      /* TriggerTraceModes: 0 disabled, 1 enabled */

/* ---------- ids ---------- */

static void random_hex(char *out, int len)
{
    static const char digits[] = "0123456789ABCDEF";
    unsigned char bytes[32];
    if (getrandom(bytes, (size_t)(len + 1) / 2, 0) < 0) {
        for (int i = 0; i < (len + 1) / 2; i++)
            bytes[i] = (unsigned char)rand();
    }
    for (int i = 0; i < len; i++)
        out[i] = digits[(bytes[i / 2] >> ((i % 2) ? 0 : 4)) & 0xF];
    out[len] = '\0';
}

static int random_below(int bound)
{
    uint32_t value;
    if (getrandom(&value, sizeof(value), 0) < 0)
        value = (uint32_t)rand();
    return (int)(value % (uint32_t)bound);
}

static int is_hex(const char *s, int len)
{
    for (int i = 0; i < len; i++)
        if (!isxdigit((unsigned char)s[i]))
            return 0;
    return 1;
}

static int valid_id(const char *id)
{
    return id != NULL && strlen(id) == ID_LEN && strncmp(id, "2B", 2) == 0 && is_hex(id, ID_LEN)
        && strncmp(id + 2, "0000000000000000000000000000000000000000", TASK_LEN) != 0;
}

static void format_id(char *out, const char *task, const char *op, int sampled)
{
    snprintf(out, ID_LEN + 1, "2B%s%s%s", task, op, sampled ? "01" : "00");
}

static int copy_out(char *buffer, int length, const char *value)
{
    if (buffer == NULL || length <= (int)strlen(value))
        return FAIL;
    strcpy(buffer, value);
    return OK;
}

/* ---------- collector file ---------- */

typedef struct {
    char *text;
    size_t length, capacity;
} line_t;

static void put(line_t *line, const char *s, size_t n)
{
    if (line->length + n + 1 > line->capacity) {
        line->capacity = (line->length + n + 1) * 2;
        line->text = realloc(line->text, line->capacity);
    }
    memcpy(line->text + line->length, s, n);
    line->length += n;
    line->text[line->length] = '\0';
}

static void put_string(line_t *line, const char *s, size_t n)
{
    put(line, "\"", 1);
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)s[i];
        char escaped[8];
        if (c == '"' || c == '\\') {
            escaped[0] = '\\';
            escaped[1] = (char)c;
            put(line, escaped, 2);
        } else if (c < 0x20) {
            snprintf(escaped, sizeof(escaped), "\\u%04x", c);
            put(line, escaped, 6);
        } else {
            put(line, (const char *)&s[i], 1);
        }
    }
    put(line, "\"", 1);
}

static void put_field(line_t *line, const char *key, const char *value)
{
    put(line, line->length > 1 ? "," : "", line->length > 1 ? 1 : 0);
    put_string(line, key, strlen(key));
    put(line, ":", 1);
    put_string(line, value ? value : "", value ? strlen(value) : 0);
}

static void __attribute__((format(printf, 3, 4))) put_number(line_t *line, const char *key, const char *format, ...)
{
    char number[64];
    va_list args;
    va_start(args, format);
    vsnprintf(number, sizeof(number), format, args);
    va_end(args);
    put(line, line->length > 1 ? "," : "", line->length > 1 ? 1 : 0);
    put_string(line, key, strlen(key));
    put(line, ":", 1);
    put(line, number, strlen(number));
}

static long long now_micros(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return (long long)tv.tv_sec * 1000000LL + tv.tv_usec;
}

/* Appends the line, closed with "}\n", to the collector file in one write. */
static int emit(line_t *line)
{
    int result = FAIL;
    put(line, "}\n", 2);
    pthread_mutex_lock(&lock);
    if (collector_fd >= 0 && write(collector_fd, line->text, line->length) == (ssize_t)line->length)
        result = OK;
    pthread_mutex_unlock(&lock);
    free(line->text);
    return result;
}

/* ---------- events ---------- */

/*
 * Writes one event of the current context with a new op id (or the op of exit_op_id). Parameters
 * are "key:value" strings; an "Edge" parameter adds an edge to the event's own.
 */
static int report_event(const char *label, const char *layer, char **parameters, long count, const char *exit_op_id)
{
    if (!ctx.valid)
        return FAIL;

    char op[OP_LEN + 1];
    if (exit_op_id != NULL && strlen(exit_op_id) == ID_LEN && is_hex(exit_op_id, ID_LEN))
        snprintf(op, sizeof(op), "%.*s", OP_LEN, exit_op_id + 2 + TASK_LEN);
    else if (exit_op_id != NULL && strlen(exit_op_id) == OP_LEN && is_hex(exit_op_id, OP_LEN))
        strcpy(op, exit_op_id);
    else
        random_hex(op, OP_LEN);

    int result = OK;
    if (ctx.sampled) {
        char id[ID_LEN + 1];
        format_id(id, ctx.task, op, 1);

        line_t line = { 0 };
        put(&line, "{", 1);
        put_field(&line, "X-Trace", id);
        put_field(&line, "Label", label);
        put_field(&line, "Layer", layer);
        put_number(&line, "Timestamp_u", "%lld", now_micros());

        line_t edges = { 0 };
        int edge_count = 0;
        if (ctx.has_edge) {
            put_string(&edges, ctx.op, OP_LEN);
            edge_count++;
        }
        for (long i = 0; i < count; i++) {
            const char *parameter = parameters[i];
            const char *colon = parameter ? strchr(parameter, ':') : NULL;
            if (colon == NULL)
                continue;
            size_t key_length = (size_t)(colon - parameter);
            if (key_length == 4 && strncmp(parameter, "Edge", 4) == 0) {
                put(&edges, edge_count ? "," : "", edge_count ? 1 : 0);
                put_string(&edges, colon + 1, strlen(colon + 1));
                edge_count++;
                continue;
            }
            put(&line, ",", 1);
            put_string(&line, parameter, key_length);
            put(&line, ":", 1);
            put_string(&line, colon + 1, strlen(colon + 1));
        }
        if (edge_count > 0) {
            put(&line, ",\"Edge\":", 8);
            put(&line, edge_count > 1 ? "[" : "", edge_count > 1 ? 1 : 0);
            put(&line, edges.text, edges.length);
            put(&line, edge_count > 1 ? "]" : "", edge_count > 1 ? 1 : 0);
        }
        free(edges.text);
        result = emit(&line);
    }

    strcpy(ctx.op, op);
    ctx.has_edge = 1;
    return result;
}

int clr_oboe_enter(const char *label, const char *layer, char **parameters, intptr_t count)
{
    return report_event(label, layer, parameters, (long)count, NULL);
}

int clr_oboe_leave(const char *label, const char *layer, char **parameters, intptr_t count, const char *exit_op_id)
{
    return report_event(label, layer, parameters, (long)count, exit_op_id);
}

int clr_oboe_report_info(const char *layer, char **parameters, int count)
{
    return report_event("info", layer, parameters, count, NULL);
}

int clr_oboe_report_error(const char *layer, char **parameters, int count)
{
    return report_event("error", layer, parameters, count, NULL);
}

/* ---------- context ---------- */

int clr_oboe_context_init(void)
{
    random_hex(ctx.task, TASK_LEN);
    random_hex(ctx.op, OP_LEN);
    ctx.sampled = 1;
    ctx.has_edge = 0;
    ctx.valid = 1;
    format_id(ctx.trace, ctx.task, ctx.op, ctx.sampled);
    return OK;
}

int clr_oboe_context_set(const char *context_as_string, const char *edge_as_string)
{
    if (!valid_id(context_as_string))
        return FAIL;
    strcpy(ctx.trace, context_as_string);
    snprintf(ctx.task, sizeof(ctx.task), "%.*s", TASK_LEN, context_as_string + 2);
    ctx.sampled = strcmp(context_as_string + 2 + TASK_LEN + OP_LEN, "00") != 0;
    if (edge_as_string != NULL && strlen(edge_as_string) == ID_LEN && is_hex(edge_as_string, ID_LEN))
        snprintf(ctx.op, sizeof(ctx.op), "%.*s", OP_LEN, edge_as_string + 2 + TASK_LEN);
    else if (edge_as_string != NULL && strlen(edge_as_string) == OP_LEN && is_hex(edge_as_string, OP_LEN))
        strcpy(ctx.op, edge_as_string);
    else
        snprintf(ctx.op, sizeof(ctx.op), "%.*s", OP_LEN, context_as_string + 2 + TASK_LEN);
    ctx.has_edge = 1;
    ctx.valid = 1;
    return OK;
}

int clr_oboe_context_reset(void)
{
    memset(&ctx, 0, sizeof(ctx));
    return OK;
}

int clr_oboe_context_as_string(const char *layer, char *buffer, int length)
{
    (void)layer;
    if (!ctx.valid)
        return FAIL;
    char id[ID_LEN + 1];
    format_id(id, ctx.task, ctx.op, ctx.sampled);
    return copy_out(buffer, length, id);
}

/* Gives the id the context was set from and the X-Trace of its current op; 1 when there is none. */
int clr_oboe_composite_context_as_string(const char *layer, char *xtrace, int xtrace_length, char *edge, int edge_length)
{
    (void)layer;
    if (!ctx.valid)
        return 1;
    char id[ID_LEN + 1];
    format_id(id, ctx.task, ctx.op, ctx.sampled);
    if (copy_out(xtrace, xtrace_length, ctx.trace) != OK || copy_out(edge, edge_length, id) != OK)
        return FAIL;
    return OK;
}

/* The X-Trace of a new op in the trace of the given id. */
int clr_oboe_context_generate_event_id(const char *context_as_string, char *buffer, int length)
{
    if (!valid_id(context_as_string))
        return FAIL;
    char task[TASK_LEN + 1], op[OP_LEN + 1], id[ID_LEN + 1];
    snprintf(task, sizeof(task), "%.*s", TASK_LEN, context_as_string + 2);
    random_hex(op, OP_LEN);
    format_id(id, task, op, strcmp(context_as_string + 2 + TASK_LEN + OP_LEN, "00") != 0);
    return copy_out(buffer, length, id);
}

/* ---------- settings ---------- */

int clr_oboe_settings_mode_set(int new_mode)
{
    if (new_mode != 0 && new_mode != 1)
        return FAIL;
    tracing_mode = new_mode;
    return OK;
}

int clr_oboe_settings_rate_set(int new_rate)
{
    if (new_rate < 0 || new_rate > MAX_RATE)
        return FAIL;
    sample_rate = new_rate;
    return OK;
}

int clr_oboe_settings_trigger_set(int new_mode)
{
    if (new_mode != 0 && new_mode != 1)
        return FAIL;
    trigger_mode = new_mode;
    return OK;
}

/* ---------- sampling decisions ---------- */

static int decide(int destroy_context, const char *xtrace, int custom_rate, int custom_mode,
                  char *buffer, int length, int trigger, int custom_trigger_mode,
                  int *rate, int *source, int *do_sample, int *do_metrics, int *provisioned,
                  const char **status)
{
    if (destroy_context)
        clr_oboe_context_reset();

    int mode = custom_mode >= 0 ? custom_mode : tracing_mode;
    *rate = custom_rate >= 0 ? custom_rate : sample_rate;
    *source = (custom_rate >= 0 || custom_mode >= 0) ? 1 : 2;
    *do_metrics = mode != 0;
    *provisioned = 0;
    *status = "ok";

    char id[ID_LEN + 1];
    if (valid_id(xtrace)) {
        /* continue the incoming trace with its own sampled flag */
        strcpy(id, xtrace);
        *do_sample = strcmp(xtrace + 2 + TASK_LEN + OP_LEN, "00") != 0;
    } else {
        char task[TASK_LEN + 1], op[OP_LEN + 1];
        random_hex(task, TASK_LEN);
        random_hex(op, OP_LEN);
        if (trigger) {
            int triggers = custom_trigger_mode >= 0 ? custom_trigger_mode : trigger_mode;
            if (mode == 0)
                *status = "tracing-disabled";
            else if (triggers == 0)
                *status = "trigger-tracing-disabled";
            else
                *provisioned = 1;
            *do_sample = *provisioned;
        } else {
            *do_sample = mode != 0 && random_below(MAX_RATE) < *rate;
        }
        format_id(id, task, op, *do_sample);
    }
    return copy_out(buffer, length, id);
}

int clr_oboe_tracing_decisions(const char *service_name, int destroy_context, const char *xtrace,
                               int custom_sample_rate, int custom_tracing_mode, char *xtraceid_buffer, int xtraceid_buffer_len,
                               int custom_trigger_mode, int request_type, const char *header_options,
                               const char *header_signature, long long header_timestamp,
                               int *sample_rate_out, int *sample_source, int *do_sample, int *do_metrics,
                               int *request_provisioned, char *status_message, int status_message_len,
                               int *auth_status, char *auth_message, int auth_message_len)
{
    (void)service_name;
    (void)header_options;
    (void)header_timestamp;
    const char *status;
    int result = decide(destroy_context, xtrace, custom_sample_rate, custom_tracing_mode, xtraceid_buffer,
                        xtraceid_buffer_len, request_type == 1, custom_trigger_mode, sample_rate_out,
                        sample_source, do_sample, do_metrics, request_provisioned, &status);
    /* The stand-in holds no signing key, so a signature is never checked. */
    *auth_status = -2;
    copy_out(auth_message, auth_message_len, "");
    (void)header_signature;
    copy_out(status_message, status_message_len, status);
    return result;
}

int clr_oboe_tracing_decisions_no_options(const char *service_name, int destroy_context, const char *xtrace,
                                          int custom_sample_rate, int custom_tracing_mode, char *xtraceid_buffer,
                                          int xtraceid_buffer_len, int *sample_rate_out, int *sample_source,
                                          int *do_sample, int *do_metrics)
{
    (void)service_name;
    int provisioned;
    const char *status;
    return decide(destroy_context, xtrace, custom_sample_rate, custom_tracing_mode, xtraceid_buffer,
                  xtraceid_buffer_len, 0, -1, sample_rate_out, sample_source, do_sample, do_metrics,
                  &provisioned, &status);
}

/* ---------- metrics ---------- */

/* Copies the transaction name (or the url's path when it is empty) with unsafe characters replaced. */
static int transaction_name(const char *transaction, const char *url, const char *domain, char *out, int length)
{
    char name[256] = "";
    const char *source = transaction;
    if (source == NULL || *source == '\0') {
        source = url ? url : "";
        const char *scheme = strstr(source, "://");
        if (scheme != NULL)
            source = strchr(scheme + 3, '/') ? strchr(scheme + 3, '/') : "/";
        size_t end = strcspn(source, "?#");
        snprintf(name, sizeof(name), "%s%.*s", domain ? domain : "", (int)end, source);
    } else {
        snprintf(name, sizeof(name), "%s%s%s", domain && *domain ? domain : "", domain && *domain ? "/" : "", source);
    }
    if (name[0] == '\0')
        strcpy(name, "unknown");
    for (char *c = name; *c; c++)
        if (!isalnum((unsigned char)*c) && strchr("-.:_/\\", *c) == NULL)
            *c = '_';
    return copy_out(out, length, name);
}

int clr_oboe_settings_timing_metric(const char *transaction, long long duration, const char *method, const char *url,
                                    int status, int has_error, const char *service_name, const char *domain,
                                    char *updated_transaction, int updated_length)
{
    if (collector_fd < 0 || transaction_name(transaction, url, domain, updated_transaction, updated_length) != OK)
        return FAIL;
    line_t line = { 0 };
    put(&line, "{", 1);
    put_field(&line, "Metric", "HttpSpan");
    put_field(&line, "TransactionName", updated_transaction);
    put_number(&line, "Duration", "%lld", duration);
    put_field(&line, "Method", method);
    put_number(&line, "Status", "%d", status);
    put(&line, has_error ? ",\"HasError\":true" : ",\"HasError\":false", has_error ? 16 : 17);
    if (service_name && *service_name)
        put_field(&line, "ServiceName", service_name);
    put_number(&line, "Timestamp_u", "%lld", now_micros());
    return emit(&line);
}

static int custom_metric(const char *kind, const char *name, double value, int count, int host_tag,
                         const char *service_name, int tag_count, const char **tags)
{
    if (collector_fd < 0 || name == NULL || *name == '\0' || count < 1)
        return FAIL;
    line_t line = { 0 };
    put(&line, "{", 1);
    put_field(&line, "Metric", kind);
    put_field(&line, "Name", name);
    if (strcmp(kind, "Summary") == 0)
        put_number(&line, "Value", "%.17g", value);
    put_number(&line, "Count", "%d", count);
    put(&line, host_tag ? ",\"HostTag\":true" : ",\"HostTag\":false", host_tag ? 15 : 16);
    if (service_name && *service_name)
        put_field(&line, "ServiceName", service_name);
    put(&line, ",\"Tags\":{", 9);
    for (int i = 0, written = 0; i < 10 && i < tag_count; i++) {
        if (tags[2 * i] == NULL)
            continue;
        if (written++ > 0)
            put(&line, ",", 1);
        put_string(&line, tags[2 * i], strlen(tags[2 * i]));
        put(&line, ":", 1);
        put_string(&line, tags[2 * i + 1] ? tags[2 * i + 1] : "", tags[2 * i + 1] ? strlen(tags[2 * i + 1]) : 0);
    }
    put(&line, "}", 1);
    put_number(&line, "Timestamp_u", "%lld", now_micros());
    return emit(&line);
}

#define TAG_PARAMETERS const char *k1, const char *v1, const char *k2, const char *v2, const char *k3, const char *v3, \
    const char *k4, const char *v4, const char *k5, const char *v5, const char *k6, const char *v6, const char *k7, \
    const char *v7, const char *k8, const char *v8, const char *k9, const char *v9, const char *k10, const char *v10
#define TAG_ARRAY { k1, v1, k2, v2, k3, v3, k4, v4, k5, v5, k6, v6, k7, v7, k8, v8, k9, v9, k10, v10 }

int clr_oboe_custom_metric_summary(const char *name, double value, int count, int host_tag, const char *service_name,
                                   int tag_count, TAG_PARAMETERS)
{
    const char *tags[] = TAG_ARRAY;
    return custom_metric("Summary", name, value, count, host_tag, service_name, tag_count, tags);
}

int clr_oboe_custom_metric_increment(const char *name, int count, int host_tag, const char *service_name,
                                     int tag_count, TAG_PARAMETERS)
{
    const char *tags[] = TAG_ARRAY;
    return custom_metric("Increment", name, 0, count, host_tag, service_name, tag_count, tags);
}

/* ---------- init, readiness, service key ---------- */

/* A service key is "token:service-name", both parts non-empty. */
static int valid_service_key(const char *key)
{
    const char *colon = key ? strchr(key, ':') : NULL;
    return colon != NULL && colon != key && colon[1] != '\0';
}

int clr_oboe_init(const char *access_key, const char *hostname_alias, int log_level, const char *log_file_path,
                  int max_transactions, int max_flush_wait_time, int events_flush_interval,
                  int events_flush_batch_size, const char *reporter, const char *host, const char *trusted_path,
                  int buffer_size, int trace_metrics, int histogram_precision, int token_bucket_capacity,
                  int token_bucket_rate, int file_single, int ec2_metadata_timeout, const char *layer,
                  char **parameters, int count, const char *proxy)
{
    (void)hostname_alias; (void)log_level; (void)log_file_path; (void)max_transactions;
    (void)max_flush_wait_time; (void)events_flush_interval; (void)events_flush_batch_size;
    (void)trusted_path; (void)buffer_size; (void)trace_metrics; (void)histogram_precision;
    (void)token_bucket_capacity; (void)token_bucket_rate; (void)file_single; (void)ec2_metadata_timeout;
    (void)layer; (void)parameters; (void)count; (void)proxy;

    if (!valid_service_key(access_key)) {
        init_failed_key = 1;
        return FAIL;
    }
    if (reporter == NULL || strcmp(reporter, "file") != 0 || host == NULL || *host == '\0')
        return FAIL;

    pthread_mutex_lock(&lock);
    if (collector_fd < 0)
        collector_fd = open(host, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0644);
    int result = collector_fd >= 0 ? OK : FAIL;
    pthread_mutex_unlock(&lock);
    init_failed_key = 0;
    return result;
}

int clr_oboe_is_ready(unsigned int timeout)
{
    (void)timeout;
    if (collector_fd >= 0)
        return READY_OK;
    return init_failed_key ? READY_INVALID_API_KEY : READY_UNKNOWN;
}

int clr_oboe_shutdown(void)
{
    pthread_mutex_lock(&lock);
    if (collector_fd >= 0)
        close(collector_fd);
    collector_fd = -1;
    pthread_mutex_unlock(&lock);
    return OK;
}

/* Lower-cases the service name of "token:service-name" and replaces unsafe characters; 1 when changed. */
int clr_oboe_validate_transform_service_name(char *service_key, int length)
{
    if (service_key == NULL || (int)strlen(service_key) < length || !valid_service_key(service_key))
        return FAIL;
    int changed = 0;
    for (char *c = strchr(service_key, ':') + 1; *c; c++) {
        char replaced = (char)tolower((unsigned char)*c);
        if (!isalnum((unsigned char)replaced) && replaced != '.' && replaced != '_' && replaced != '-')
            replaced = '-';
        if (replaced != *c) {
            *c = replaced;
            changed = 1;
        }
    }
    return changed;
}
