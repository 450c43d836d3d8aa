/* Plain stand-in for the PCI-8158 motion card and its driver library, built into lib8158.so.
 * One card (id 0) with 8 axes, kept in memory. Moves end at once; a continuous move runs until
 * it is stopped. Result codes: 0 success, -1 card not open, -2 no such axis, -3 value not taken,
 * -4 config file not opened.
 * Status word of an axis (_8158_get_io_status):
 *   bit 0  servo on
 *   bit 1  continuous move running
 *   bit 2  last move stopped at the positive soft limit
 *   bit 3  last move stopped at the negative soft limit */
#include <stdio.h>
#include <string.h>

#define AXES 8
#define ST_SVON 1
#define ST_RUN 2
#define ST_PSL 4
#define ST_NSL 8

typedef struct {
    double pos, target, speed, ratio;
    int cmd, plus, minus, sl_on, status;
    short err;
    short out_mode, in_mode, in_logic, src, lim_logic, lim_mode, alm_logic, alm_mode;
    short home[5], cmp_src, cmp_on, sl_action;
    int cmp_data;
    unsigned int int_factor;
} axis_t;

static int open_card;
static short int_on;
static axis_t ax[AXES];

#define CHECK_AXIS(a) if (!open_card) return -1; if ((a) < 0 || (a) >= AXES) return -2
#define RANGE(v, lo, hi) if ((v) < (lo) || (v) > (hi)) return -3

static short end_at(short a, double target)
{
    axis_t *x = &ax[a];
    x->status &= ~(ST_RUN | ST_PSL | ST_NSL);
    x->speed = 0;
    if (x->sl_on && target > x->plus) { target = x->plus; x->status |= ST_PSL; }
    if (x->sl_on && target < x->minus) { target = x->minus; x->status |= ST_NSL; }
    x->target = target;
    x->pos = target;
    x->cmd = (int)target;
    x->err = 0;
    return 0;
}

short _8158_initial(unsigned short *card_id, short manual_id)
{
    RANGE(manual_id, 0, 1);
    memset(ax, 0, sizeof ax);
    open_card = 1;
    *card_id = 0;
    return 0;
}

short _8158_config_from_file2(const char *path)
{
    if (!open_card) return -1;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return -4;
    fclose(f);
    return 0;
}

short _8158_close(void)
{
    if (!open_card) return -1;
    open_card = 0;
    return 0;
}

short _8158_int_control(short card_id, short value)
{
    if (!open_card) return -1;
    RANGE(card_id, 0, 0); RANGE(value, 0, 1);
    int_on = value;
    return 0;
}

short _8158_set_pls_outmode(short a, short mode)
{ CHECK_AXIS(a); RANGE(mode, 0, 2); ax[a].out_mode = mode; return 0; }

short _8158_set_pls_iptmode(short a, short mode, short logic)
{ CHECK_AXIS(a); RANGE(mode, 0, 3); RANGE(logic, 0, 1); ax[a].in_mode = mode; ax[a].in_logic = logic; return 0; }

short _8158_set_feedback_src(short a, short src)
{ CHECK_AXIS(a); RANGE(src, 0, 1); ax[a].src = src; return 0; }

short _8158_set_position(short a, double pos)
{ CHECK_AXIS(a); ax[a].pos = pos; ax[a].err = (short)(ax[a].cmd - pos); return 0; }

short _8158_get_position(short a, double *pos)
{ CHECK_AXIS(a); *pos = ax[a].pos; return 0; }

short _8158_set_command(short a, int cmd)
{ CHECK_AXIS(a); ax[a].cmd = cmd; ax[a].err = (short)(cmd - ax[a].pos); return 0; }

short _8158_get_command(short a, int *cmd)
{ CHECK_AXIS(a); *cmd = ax[a].cmd; return 0; }

short _8158_get_error_counter(short a, short *err)
{ CHECK_AXIS(a); *err = ax[a].err; return 0; }

short _8158_reset_error_counter(short a)
{ CHECK_AXIS(a); ax[a].err = 0; return 0; }

short _8158_get_target_pos(short a, double *target)
{ CHECK_AXIS(a); *target = ax[a].target; return 0; }

short _8158_reset_target_pos(short a, double target)
{ CHECK_AXIS(a); ax[a].target = target; return 0; }

short _8158_get_current_speed(short a, double *speed)
{ CHECK_AXIS(a); *speed = ax[a].speed; return 0; }

short _8158_get_io_status(short a, unsigned short *status)
{ CHECK_AXIS(a); *status = (unsigned short)ax[a].status; return 0; }

short _8158_set_servo(short a, short on)
{
    CHECK_AXIS(a); RANGE(on, 0, 1);
    ax[a].status = on ? (ax[a].status | ST_SVON) : (ax[a].status & ~ST_SVON);
    return 0;
}

short _8158_set_soft_limit(short a, int plus, int minus)
{ CHECK_AXIS(a); if (minus > plus) return -3; ax[a].plus = plus; ax[a].minus = minus; return 0; }

short _8158_enable_soft_limit(short a, short action)
{ CHECK_AXIS(a); RANGE(action, 0, 1); ax[a].sl_action = action; ax[a].sl_on = 1; return 0; }

short _8158_disable_soft_limit(short a)
{ CHECK_AXIS(a); ax[a].sl_on = 0; return 0; }

short _8158_start_ta_move(short a, double pos, double str_vel, double max_vel, double tacc, double tdec)
{ CHECK_AXIS(a); if (max_vel <= 0 || str_vel < 0) return -3; return end_at(a, pos); }

short _8158_start_tr_move(short a, double dist, double str_vel, double max_vel, double tacc, double tdec)
{ CHECK_AXIS(a); if (max_vel <= 0 || str_vel < 0) return -3; return end_at(a, ax[a].pos + dist); }

short _8158_tv_move(short a, double str_vel, double max_vel, double tacc)
{
    CHECK_AXIS(a);
    if (max_vel == 0 || str_vel < 0) return -3;
    ax[a].status = (ax[a].status & ~(ST_PSL | ST_NSL)) | ST_RUN;
    ax[a].speed = max_vel;
    return 0;
}

short _8158_sd_stop(short a, double tdec)
{ CHECK_AXIS(a); ax[a].speed = 0; ax[a].status &= ~ST_RUN; return 0; }

short _8158_motion_done(short a)
{ CHECK_AXIS(a); return (ax[a].status & ST_RUN) != 0; }

short _8158_home_move(short a, double str_vel, double max_vel, double tacc)
{ CHECK_AXIS(a); if (max_vel == 0 || str_vel < 0) return -3; return end_at(a, 0); }

short _8158_set_home_config(short a, short mode, short org_logic, short ez_logic, short ez_count, short erc_out)
{
    CHECK_AXIS(a); RANGE(mode, 0, 2); RANGE(org_logic, 0, 1); RANGE(ez_logic, 0, 1);
    RANGE(ez_count, 0, 15); RANGE(erc_out, 0, 1);
    short h[5] = { mode, org_logic, ez_logic, ez_count, erc_out };
    memcpy(ax[a].home, h, sizeof h);
    return 0;
}

short _8158_set_move_ratio(short a, double ratio)
{ CHECK_AXIS(a); if (ratio <= 0) return -3; ax[a].ratio = ratio; return 0; }

short _8158_set_limit_logic(short a, short logic)
{ CHECK_AXIS(a); RANGE(logic, 0, 1); ax[a].lim_logic = logic; return 0; }

short _8158_set_limit_mode(short a, short mode)
{ CHECK_AXIS(a); RANGE(mode, 0, 1); ax[a].lim_mode = mode; return 0; }

short _8158_set_alm(short a, short logic, short mode)
{ CHECK_AXIS(a); RANGE(logic, 0, 1); RANGE(mode, 0, 1); ax[a].alm_logic = logic; ax[a].alm_mode = mode; return 0; }

short _8158_set_trigger_comparator(short a, short cmp_src, short enable, int data)
{ CHECK_AXIS(a); RANGE(cmp_src, 0, 1); RANGE(enable, 0, 1); ax[a].cmp_src = cmp_src; ax[a].cmp_on = enable; ax[a].cmp_data = data; return 0; }

short _8158_set_motion_int_factor(short a, unsigned int factor)
{ CHECK_AXIS(a); if (factor > 0xFFFF) return -3; ax[a].int_factor = factor; return 0; }
