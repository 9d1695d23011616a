/*
 * Stand-in for ldv32.dll, the OpenLDV driver of a LON network interface. The build compiles it
 * with gcc into libldv32.so beside the binaries; Mono maps DllImport("ldv32.dll") to that file.
 *
 * It is not the driver and talks to no hardware. It simulates one network interface, "LON1",
 * and a few nodes on its channel. Each keeps its own state: Neuron ID and program ID, domain
 * table, address table, configuration block, statistics, application memories, and the
 * interface's queue of uplink messages. Messages written to the interface are handled against
 * that state: immediate commands (reset, flush cancel), network-management requests to the
 * interface itself, and messages to the nodes, which answer network-management and application
 * requests; completion events and responses come back through ldv_read.
 *
 * The sim_* calls are not part of the driver: they let a test or an example make things happen
 * on the channel (a node's service pin, a node's request to the host) and look at what a node
 * shows (winks, resets), or put the devices back in their first state.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

/* Driver return codes. */
enum { LDV_OK = 0, LDV_NOT_FOUND = 1, LDV_ALREADY_OPEN = 2, LDV_NOT_OPEN = 3, LDV_NO_MSG_AVAIL = 6, LDV_INVALID_BUF_LEN = 9 };

/* NI header: command in the high nibble, queue in the low nibble. */
enum { niCOMM = 0x10, niNETMGMT = 0x20, niRESET = 0x50, niFLUSH_CANCEL = 0x60 };
enum { niTQ = 2, niRESPONSE = 6, niINCOMING = 8 };

/* Service types (bits 5-6 of the first message-header byte). */
enum { ACKD = 0, UNACKD_RPT = 1, UNACKD = 2, REQUEST = 3 };

/* Completion codes (bits 4-5 of the second message-header byte). */
enum { MSG_SUCCEEDS = 1, MSG_FAILS = 2 };

/* Statistics counters, in their order in the statistics block. */
enum { XMIT_ERRORS, TX_TIMEOUTS, RCV_TX_FULL, LOST_MSGS, MISSED_MSGS, L2_RX, L3_RX, L3_TX, RETRIES, BACKLOG_OVF, LATE_ACKS,
       COLLISIONS, STATS };

/* Node states and reset causes. */
enum { UNCONFIGURED = 2, CONFIGURED = 4 };
enum { RESET_POWER_UP = 0x01, RESET_SOFTWARE = 0x14 };

#define NODES 4 /* 0 is the network interface, 1 to 3 are the nodes on its channel */
#define MSG_SIZE 257
#define QUEUE_SIZE 64
#define AREA_SIZE 4096
#define CONFIG_SIZE 25
#define RO_SIZE 21
#define NO_DOMAIN 0xFF /* length byte of an unused domain-table entry */

typedef struct
{
    uint8_t ro[RO_SIZE];         /* read-only data: Neuron ID 0-5, model 6, program ID 13-20 */
    uint8_t domain[2][15];       /* ID[6], subnet, node | 0x80, length, key[6] */
    uint8_t address[15][5];      /* address table */
    uint8_t config[CONFIG_SIZE]; /* byte 24 bit 3: authentication enabled */
    uint8_t checksum;            /* of the configuration block */
    uint16_t stats[STATS];
    uint8_t reset_cause, error_log, state, online, selected;
    int winks, resets;
    uint8_t area[8][AREA_SIZE];  /* application memories, by the kind bits 5-7 of an address */
    uint8_t memory[0x10000];     /* memory map of network-management reads and writes (mode 0) */
    int host_tag;                /* tag of this node's request to the host, -1 when none */
    int next_tag;
    uint8_t host_reply[MSG_SIZE];
    int host_reply_length;       /* -1 until the host answers */
} node_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static node_t nodes[NODES];
static int started;
static int is_open;
static int flushing;
static uint8_t queue[QUEUE_SIZE][MSG_SIZE];
static int queue_head, queue_count;

static void count(node_t *n, int counter, int packets)
{
    int value = n->stats[counter] + packets;
    n->stats[counter] = value > 0xFFFF ? 0xFFFF : (uint16_t)value;
}

static void factory(void)
{
    static const uint8_t pid[8] = {0x90, 0x00, 0x01, 0x0A, 0x17, 0x04, 0x04, 0x01};
    memset(nodes, 0, sizeof(nodes));
    for (int i = 0; i < NODES; i++)
    {
        node_t *n = &nodes[i];
        uint8_t nid[6] = {0x04, 0x21, 0x9C, 0x10, 0x00, (uint8_t)(i == 0 ? 0x01 : 0x04 + i)};
        memcpy(n->ro, nid, 6);
        n->ro[6] = i == 0 ? 0x0E : 0x21;
        memcpy(n->ro + 13, pid, 8);
        n->ro[20] = (uint8_t)i;
        for (int d = 0; d < 2; d++)
        {
            memset(n->domain[d] + 9, 0xFF, 6);
            n->domain[d][8] = NO_DOMAIN;
        }
        n->reset_cause = RESET_POWER_UP;
        n->online = 1;
        n->host_tag = -1;
        if (i == 0)
        {
            /* The interface comes with an empty domain (length 0), subnet 1, node 127. */
            n->domain[0][6] = 1;
            n->domain[0][7] = 0x80 | 127;
            n->domain[0][8] = 0;
            n->state = CONFIGURED;
        }
        else
        {
            /* The nodes are installed in the one-byte domain 01, subnet 1, nodes 5 to 7. */
            n->domain[0][0] = 0x01;
            n->domain[0][6] = 1;
            n->domain[0][7] = (uint8_t)(0x80 | (4 + i));
            n->domain[0][8] = 1;
            n->state = CONFIGURED;
        }
    }
}

static void start(void)
{
    if (!started)
    {
        factory();
        started = 1;
    }
}

/* Queues one uplink message (its length byte says how long it is). */
static void uplink(const uint8_t *msg)
{
    if (queue_count == QUEUE_SIZE)
    {
        count(&nodes[0], LOST_MSGS, 1);
        return;
    }
    memcpy(queue[(queue_head + queue_count) % QUEUE_SIZE], msg, (size_t)msg[1] + 2);
    queue_count++;
}

static void uplink_message(uint8_t q, uint8_t hdr0, uint8_t hdr1, const uint8_t *address, const uint8_t *data, int length)
{
    uint8_t msg[MSG_SIZE] = {0};
    msg[0] = q;
    msg[1] = (uint8_t)(3 + 11 + length);
    msg[2] = hdr0;
    msg[3] = hdr1;
    msg[4] = (uint8_t)length;
    if (address != NULL)
        memcpy(msg + 5, address, 11);
    memcpy(msg + 16, data, (size_t)length);
    uplink(msg);
}

/* Address of a message from node n: domain index, source subnet and node, destination. */
static void source_address(const node_t *n, uint8_t *address)
{
    memset(address, 0, 11);
    address[1] = n->domain[0][6];
    address[2] = n->domain[0][7] & 0x7F;
    address[3] = nodes[0].domain[0][6];
    address[4] = nodes[0].domain[0][7] & 0x7F;
}

static void reset(node_t *n, uint8_t cause)
{
    n->reset_cause = cause;
    n->online = 1;
    n->selected = 0;
    n->resets++;
}

static uint8_t config_checksum(const node_t *n)
{
    uint8_t sum = 0;
    for (int i = 0; i < CONFIG_SIZE; i++)
        sum = (uint8_t)(sum + n->config[i]);
    return sum;
}

/* The memory a network-management read or write reaches with this mode; NULL if none. */
static uint8_t *region(node_t *n, int mode, int *size, uint8_t *stats)
{
    switch (mode)
    {
    case 0:
        *size = (int)sizeof(n->memory);
        return n->memory;
    case 1:
        *size = RO_SIZE;
        return n->ro;
    case 2:
        *size = CONFIG_SIZE;
        return n->config;
    case 3:
        for (int i = 0; i < STATS; i++)
        {
            stats[2 * i] = (uint8_t)(n->stats[i] >> 8);
            stats[2 * i + 1] = (uint8_t)n->stats[i];
        }
        *size = 2 * STATS;
        return stats;
    default:
        return NULL;
    }
}

/* An application message; the device answers with the request's code. 0: no answer. */
static int application(node_t *n, const uint8_t *d, int length, uint8_t *r)
{
    if (!n->online || n->state != CONFIGURED)
        return 0;

    int kind = d[1] >> 5;
    int offset = ((d[1] & 0x1F) << 16) | (d[2] << 8) | d[3];
    r[0] = d[0];
    switch (d[0])
    {
    case 0x08: /* reset */
        reset(n, RESET_SOFTWARE);
        return 1;
    case 0x09: /* read: address, size - 1 */
    {
        int size = d[4] + 1;
        if (length < 5 || offset + size > AREA_SIZE)
            return 0;
        memcpy(r + 1, d + 1, 4);
        memcpy(r + 5, n->area[kind] + offset, (size_t)size);
        return 5 + size;
    }
    case 0x0A: /* write: address, bytes; answers the address and a status (bit 0: error) */
    {
        int size = length - 4;
        memcpy(r + 1, d + 1, 3);
        r[4] = length < 4 || offset + size > AREA_SIZE;
        if (!r[4])
            memcpy(n->area[kind] + offset, d + 4, (size_t)size);
        return 5;
    }
    case 0x2E: /* fill: address, size (low byte first), value */
    {
        int size = length < 7 ? 0 : d[4] | (d[5] << 8);
        if (length < 7 || offset + size > AREA_SIZE)
            return 0;
        memset(n->area[kind] + offset, d[6], (size_t)size);
        return 1;
    }
    default: /* other commands are taken as they come and echoed */
        memcpy(r, d, (size_t)length);
        return length;
    }
}

/*
 * Node n handles a message (code d[0], length bytes with the code). Writes the response to r
 * and returns its length; 0 when the node does not answer.
 */
static int handle(node_t *n, const uint8_t *d, int length, uint8_t *r)
{
    uint8_t code = d[0];
    uint8_t local_stats[2 * STATS];
    int size;
    uint8_t *memory;

    if (code < 0x40)
        return application(n, d, length, r);

    r[0] = (uint8_t)((code & ~0x40) | 0x20);
    switch (code)
    {
    case 0x51: /* query status: five counters, reset cause, state, version, error log, model */
        for (int i = 0; i < 5; i++)
        {
            r[1 + 2 * i] = (uint8_t)(n->stats[i] >> 8);
            r[2 + 2 * i] = (uint8_t)n->stats[i];
        }
        r[11] = n->reset_cause;
        r[12] = n->state;
        r[13] = 16;
        r[14] = n->error_log;
        r[15] = n->ro[6];
        return 16;
    case 0x53: /* clear status */
        memset(n->stats, 0, sizeof(n->stats));
        n->reset_cause = 0;
        n->error_log = 0;
        return 1;
    case 0x61: /* query ID: 0 unconfigured, 1 selected, 2 selected and unconfigured; others keep silent */
        if (length < 2 || (d[1] == 0 && n->state == CONFIGURED) || (d[1] == 1 && !n->selected)
            || (d[1] == 2 && (!n->selected || n->state == CONFIGURED)) || d[1] > 2)
            return 0;
        memcpy(r + 1, n->ro, 6);
        memcpy(r + 7, n->ro + 13, 8);
        return 15;
    case 0x62: /* respond to query: on or off */
        if (length < 2)
            break;
        n->selected = d[1] != 0;
        return 1;
    case 0x64: /* leave domain: index; a node in no domain is unconfigured */
        if (length < 2 || d[1] > 1)
            break;
        memset(n->domain[d[1]], 0, 15);
        memset(n->domain[d[1]] + 9, 0xFF, 6);
        n->domain[d[1]][8] = NO_DOMAIN;
        if (n->domain[0][8] == NO_DOMAIN && n->domain[1][8] == NO_DOMAIN)
            n->state = UNCONFIGURED;
        return 1;
    case 0x66: /* update address: index, entry */
        if (length < 7 || d[1] > 14)
            break;
        memcpy(n->address[d[1]], d + 2, 5);
        return 1;
    case 0x6C: /* set node mode: 0 offline, 1 online, 2 reset, 3 state */
        if (length < 2 || d[1] > 3 || (d[1] == 3 && length < 3))
            break;
        if (d[1] == 2)
            reset(n, RESET_SOFTWARE);
        else if (d[1] == 3)
            n->state = d[2];
        else
            n->online = d[1];
        return 1;
    case 0x6F: /* checksum recalculate */
        n->checksum = config_checksum(n);
        return 1;
    case 0x70: /* wink */
        n->winks++;
        return 1;
    case 0x63: /* update domain: index, entry */
        if (length < 17 || d[1] > 1)
            break;
        memcpy(n->domain[d[1]], d + 2, 15);
        n->state = CONFIGURED;
        return 1;
    case 0x6A: /* query domain: index */
        if (length < 2 || d[1] > 1)
            break;
        memcpy(r + 1, n->domain[d[1]], 15);
        return 16;
    case 0x6D: /* read memory: mode, offset (2), count */
        if (length < 5 || (memory = region(n, d[1], &size, local_stats)) == NULL || ((d[2] << 8) | d[3]) + d[4] > size)
            break;
        memcpy(r + 1, memory + ((d[2] << 8) | d[3]), d[4]);
        return 1 + d[4];
    case 0x6E: /* write memory: mode, offset (2), count, form, bytes */
        if (length < 6 + d[4] || (d[1] != 0 && d[1] != 2) || (memory = region(n, d[1], &size, local_stats)) == NULL
            || ((d[2] << 8) | d[3]) + d[4] > size)
            break;
        memcpy(memory + ((d[2] << 8) | d[3]), d + 6, d[4]);
        if (d[5] & 0x05)
            n->checksum = config_checksum(n);
        if (d[5] & 0x08)
            reset(n, RESET_SOFTWARE);
        return 1;
    }
    r[0] = (uint8_t)(code & ~0x60);
    return 1;
}

/* Whether a node's domain-table entry is the domain of the interface's entry. */
static int same_domain(const uint8_t *entry, const uint8_t *ni)
{
    return entry[8] != NO_DOMAIN && entry[8] == ni[8] && memcmp(entry, ni, entry[8] > 6 ? 6 : entry[8]) == 0;
}

/* Whether node n takes a message sent in the interface's domain entry (domain index dom). */
static int in_domain(const node_t *n, int dom, int subnet, int node)
{
    for (int i = 0; i < 2; i++)
    {
        const uint8_t *entry = n->domain[i];
        if (same_domain(entry, nodes[0].domain[dom]) && (subnet < 0 || entry[6] == subnet)
            && (node < 0 || (entry[7] & 0x7F) == node))
            return 1;
    }
    return 0;
}

/* Whether node n is a member of the group (a group entry of its address table) in the domain. */
static int in_group(const node_t *n, int dom, int group)
{
    for (int i = 0; i < 15; i++)
        if ((n->address[i][0] & 0x80) && n->address[i][4] == group)
            return in_domain(n, dom, -1, -1);
    return 0;
}

/*
 * Authentication: an authenticated message passes only when the node's key for the domain (its
 * first entry when it is not in the domain, reached by its Neuron ID) is the interface's; a node
 * with authentication enabled takes network-management messages that change it only when they
 * are authenticated.
 */
static int admitted(const node_t *n, int dom, int authenticated, uint8_t code)
{
    const uint8_t *ni = nodes[0].domain[dom];
    if (authenticated)
    {
        const uint8_t *entry = same_domain(n->domain[1], ni) ? n->domain[1] : n->domain[0];
        return entry[8] != NO_DOMAIN && memcmp(entry + 9, ni + 9, 6) == 0;
    }
    return !(n->config[CONFIG_SIZE - 1] & 0x08)
           || !(code == 0x63 || code == 0x64 || code == 0x66 || code == 0x6C || code == 0x6E || code == 0x6F);
}

/* The nodes an outgoing message reaches, by its address; returns how many. */
static int targets(const uint8_t *address, node_t **found)
{
    int reached = 0;
    for (int i = 1; i < NODES; i++)
    {
        node_t *n = &nodes[i];
        int hit = 0;
        if (address[0] == 1)
            hit = in_domain(n, address[1] >> 7, address[4], address[1] & 0x7F);
        else if (address[0] == 2)
            hit = memcmp(n->ro, address + 5, 6) == 0;
        else if (address[0] & 0x80)
            hit = in_group(n, address[1] >> 7, address[4]);
        if (hit)
            found[reached++] = n;
    }
    return reached;
}

/* A message from the host: to the interface itself, to the channel, or a response. */
static void transmit(const uint8_t *msg)
{
    node_t *ni = &nodes[0];
    uint8_t q = msg[0], hdr0 = msg[2], hdr1 = msg[3];
    int length = msg[4];
    const uint8_t *address = msg + 5;
    const uint8_t *data = msg + 16;
    int tag = hdr0 & 0x0F, service = (hdr0 >> 5) & 0x03;
    uint8_t response[MSG_SIZE];
    uint8_t source[11];
    int answered = 0, acknowledged = 0;

    if ((q & 0x0F) == niRESPONSE)
    {
        /* The host answers a node's request. */
        for (int i = 1; i < NODES; i++)
        {
            if (nodes[i].host_tag == tag)
            {
                memcpy(nodes[i].host_reply, data, (size_t)length);
                nodes[i].host_reply_length = length;
                nodes[i].host_tag = -1;
            }
        }
        return;
    }

    if (length < 1)
        return;

    if ((q & 0xF0) == niNETMGMT)
    {
        /* A network-management request to the interface itself. */
        int n = handle(ni, data, length, response);
        memset(source, 0, sizeof(source));
        if (n > 0 && service == REQUEST)
        {
            uplink_message(niCOMM | niRESPONSE, hdr0, 0x01, source, response, n);
            answered = 1;
        }
        acknowledged = n > 0;
    }
    else if (!flushing)
    {
        node_t *found[NODES];
        int reached = targets(address, found);
        count(ni, L3_TX, 1);
        for (int i = 0; i < reached; i++)
        {
            node_t *n = found[i];
            count(n, L2_RX, 1);
            if (!admitted(n, address[1] >> 7, hdr0 & 0x10, data[0]))
                continue;
            count(n, L3_RX, 1);
            int r = handle(n, data, length, response);
            acknowledged = 1;
            if (r > 0 && service == REQUEST)
            {
                source_address(n, source);
                uplink_message(niCOMM | niRESPONSE, hdr0, 0x01, source, response, r);
                count(n, L3_TX, 1);
                count(ni, L2_RX, 1);
                answered = 1;
            }
        }
    }

    int succeeded = service == UNACKD || service == UNACKD_RPT || (service == ACKD && acknowledged) || answered;
    if (!succeeded)
        count(ni, TX_TIMEOUTS, 1);
    uplink_message(q, hdr0, (uint8_t)((hdr1 & ~0x30) | ((succeeded ? MSG_SUCCEEDS : MSG_FAILS) << 4)), address, data, 1);
}

static int is_interface(const char *id)
{
    return id != NULL && strcasecmp(id, "LON1") == 0;
}

static void close_session(void)
{
    is_open = 0;
    queue_count = 0;
    for (int i = 1; i < NODES; i++)
        nodes[i].host_tag = -1;
}

EXPORT const char *ldv_get_version(void)
{
    return "ldv32 stand-in 1.0";
}

EXPORT short ldv_open(const char *id, short *handle)
{
    short result = LDV_OK;
    pthread_mutex_lock(&lock);
    start();
    if (!is_interface(id))
        result = LDV_NOT_FOUND;
    else if (is_open)
        result = LDV_ALREADY_OPEN;
    else
    {
        /* A newly opened interface holds back outgoing messages until the flush is cancelled. */
        is_open = 1;
        flushing = 1;
        queue_count = 0;
        *handle = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT short ldvx_open(const char *id, short *handle, void *window, int tag)
{
    (void)window;
    (void)tag;
    return ldv_open(id, handle);
}

EXPORT short ldv_close(short handle)
{
    short result = LDV_OK;
    pthread_mutex_lock(&lock);
    if (!is_open || handle != 0)
        result = LDV_NOT_OPEN;
    else
        close_session();
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT short ldv_read(short handle, void *msg, short length)
{
    short result = LDV_OK;
    pthread_mutex_lock(&lock);
    if (!is_open || handle != 0)
        result = LDV_NOT_OPEN;
    else if (queue_count == 0)
        result = LDV_NO_MSG_AVAIL;
    else if (length < queue[queue_head][1] + 2)
        result = LDV_INVALID_BUF_LEN;
    else
    {
        memcpy(msg, queue[queue_head], (size_t)queue[queue_head][1] + 2);
        queue_head = (queue_head + 1) % QUEUE_SIZE;
        queue_count--;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT short ldv_write(short handle, const void *msg, short length)
{
    const uint8_t *m = msg;
    short result = LDV_OK;
    pthread_mutex_lock(&lock);
    if (!is_open || handle != 0)
        result = LDV_NOT_OPEN;
    else if (length < 2 || length < m[1] + 2)
        result = LDV_INVALID_BUF_LEN;
    else if ((m[0] & 0xF0) == niCOMM || (m[0] & 0xF0) == niNETMGMT)
    {
        if (m[1] < 14)
            result = LDV_INVALID_BUF_LEN;
        else
            transmit(m);
    }
    else if (m[0] == niRESET)
    {
        /* The interface restarts: what was queued is lost, and it reports the reset. */
        static const uint8_t reset_msg[2] = {niRESET, 0};
        queue_count = 0;
        nodes[0].reset_cause = RESET_SOFTWARE;
        uplink(reset_msg);
    }
    else if (m[0] == niFLUSH_CANCEL)
        flushing = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT short ldv_register_event(short handle, void *event)
{
    (void)event;
    return is_open && handle == 0 ? LDV_OK : LDV_NOT_OPEN;
}

EXPORT short ldvx_register_window(short handle, void *window, int tag)
{
    (void)window;
    (void)tag;
    return is_open && handle == 0 ? LDV_OK : LDV_NOT_OPEN;
}

EXPORT short ldv_get_debug_info(short handle, void *data, int length)
{
    if (!is_open || handle != 0)
        return LDV_NOT_OPEN;
    memset(data, 0, (size_t)length);
    return LDV_OK;
}

/* Puts the interface and the nodes back in their first state (the session stays as it is). */
EXPORT void sim_restore(void)
{
    pthread_mutex_lock(&lock);
    factory();
    started = 1;
    pthread_mutex_unlock(&lock);
}

/* Node n's service pin is pressed: it broadcasts its Neuron ID and program ID. */
EXPORT int sim_service_pin(int n)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    start();
    if (is_open && n > 0 && n < NODES)
    {
        uint8_t data[15], source[11];
        data[0] = 0x7F;
        memcpy(data + 1, nodes[n].ro, 6);
        memcpy(data + 7, nodes[n].ro + 13, 8);
        source_address(&nodes[n], source);
        uplink_message(niCOMM | niINCOMING, UNACKD << 5, 0, source, data, 15);
        count(&nodes[0], L2_RX, 1);
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Node n sends a message to the host (a request when request is set); returns its tag. */
EXPORT int sim_node_request(int n, int request, const uint8_t *data, int length)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    start();
    if (is_open && n > 0 && n < NODES && length > 0 && length <= 240)
    {
        node_t *node = &nodes[n];
        uint8_t source[11];
        int tag = node->next_tag;
        node->next_tag = (tag + 1) % 15;
        node->host_tag = tag; /* an answer to a message that is not a request is kept too */
        node->host_reply_length = -1;
        source_address(node, source);
        uplink_message(niCOMM | niINCOMING, (uint8_t)(tag | ((request ? REQUEST : UNACKD) << 5)), 0, source, data, length);
        count(&nodes[0], L2_RX, 1);
        result = tag;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The host's answer to node n's last request: its length (copied to reply), or -1. */
EXPORT int sim_node_reply(int n, uint8_t *reply, int size)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    if (n > 0 && n < NODES && nodes[n].host_reply_length >= 0)
    {
        result = nodes[n].host_reply_length;
        memcpy(reply, nodes[n].host_reply, (size_t)(result < size ? result : size));
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* What node n shows: 0 winks, 1 resets, 2 application online, 3 state. */
EXPORT int sim_node_info(int n, int what)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    start();
    if (n >= 0 && n < NODES)
    {
        const node_t *node = &nodes[n];
        int values[4] = {node->winks, node->resets, node->online, node->state};
        result = what >= 0 && what < 4 ? values[what] : -1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Other nodes' traffic on the channel: the interface hears this many packets. */
EXPORT void sim_channel_traffic(int packets)
{
    pthread_mutex_lock(&lock);
    start();
    count(&nodes[0], L2_RX, packets);
    pthread_mutex_unlock(&lock);
}
