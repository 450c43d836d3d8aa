/*
 * Declares the entry points into the native 8158.dll that the device class calls. They open and
 * close the card, set up each axis's pulse, limit, alarm and home signals, read and reset its
 * counters, and start or stop moves. Nothing is checked here: card and axis numbers go to the
 * driver as shorts. The native library is looked up only when the first call is made, so a missing
 * DLL shows up then as a DllNotFoundException, not when the assembly loads.
 */
using System.Runtime.InteropServices;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Native calls of the PCI-8158 driver library. Each returns the card's result code, 0 on success.
    /// </summary>
    public static class PCI8158Wrapper
    {
        /// <summary>
        /// The platform loader resolves this by name, so the native library must sit beside the
        /// application or on its search path.
        /// </summary>
        private const string Dll = "8158.dll";

        /// <summary>
        /// CardId is passed by reference so the driver can write into it. A test passes 5 in
        /// through CardInitial and expects 0 back.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_initial(ref ushort CardId, short Manual_ID);
        /// <summary>
        /// The path is marshaled as an ANSI string, the DllImport default on Windows, so characters
        /// outside the system code page may not survive.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_config_from_file2(string FilePath);
        [DllImport(Dll)] public static extern short _8158_close();
        [DllImport(Dll)] public static extern short _8158_int_control(short CardId, short Value);
        [DllImport(Dll)] public static extern short _8158_set_pls_outmode(short AxisNo, short Mode);
        [DllImport(Dll)] public static extern short _8158_set_pls_iptmode(short AxisNo, short Mode, short Logic);
        [DllImport(Dll)] public static extern short _8158_set_feedback_src(short AxisNo, short Src);
        [DllImport(Dll)] public static extern short _8158_set_position(short AxisNo, double Pos);
        /// <summary>
        /// The value comes back only through the ref argument. Check the returned code before
        /// trusting it.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_get_position(short AxisNo, ref double Pos);
        [DllImport(Dll)] public static extern short _8158_set_command(short AxisNo, int Cmd);
        [DllImport(Dll)] public static extern short _8158_get_command(short AxisNo, ref int Cmd);
        /// <summary>
        /// The error counter comes back as a short, which limits it to -32768..32767.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_get_error_counter(short AxisNo, ref short ErrCounter);
        [DllImport(Dll)] public static extern short _8158_reset_error_counter(short AxisNo);
        [DllImport(Dll)] public static extern short _8158_get_target_pos(short AxisNo, ref double Target);
        [DllImport(Dll)] public static extern short _8158_reset_target_pos(short AxisNo, double Target);
        [DllImport(Dll)] public static extern short _8158_get_current_speed(short AxisNo, ref double Speed);
        [DllImport(Dll)] public static extern short _8158_get_io_status(short AxisNo, ref ushort Status);
        [DllImport(Dll)] public static extern short _8158_set_servo(short AxisNo, short On);
        /// <summary>
        /// The limits are ints, so a profile's double limits have to be converted before this call.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_set_soft_limit(short AxisNo, int PlusLimit, int MinusLimit);
        [DllImport(Dll)] public static extern short _8158_enable_soft_limit(short AxisNo, short Action);
        [DllImport(Dll)] public static extern short _8158_disable_soft_limit(short AxisNo);
        /// <summary>
        /// The ta form takes an absolute Pos and the tr form a Dist. Both take a start and a
        /// maximum velocity plus separate Tacc and Tdec.
        /// </summary>
        [DllImport(Dll)] public static extern short _8158_start_ta_move(short AxisNo, double Pos, double StrVel, double MaxVel, double Tacc, double Tdec);
        [DllImport(Dll)] public static extern short _8158_start_tr_move(short AxisNo, double Dist, double StrVel, double MaxVel, double Tacc, double Tdec);
        [DllImport(Dll)] public static extern short _8158_tv_move(short AxisNo, double StrVel, double MaxVel, double Tacc);
        [DllImport(Dll)] public static extern short _8158_sd_stop(short AxisNo, double Tdec);
        [DllImport(Dll)] public static extern short _8158_motion_done(short AxisNo);
        [DllImport(Dll)] public static extern short _8158_home_move(short AxisNo, double StrVel, double MaxVel, double Tacc);
        [DllImport(Dll)] public static extern short _8158_set_home_config(short AxisNo, short Mode, short OrgLogic, short EzLogic, short EzCount, short ErcOut);
        [DllImport(Dll)] public static extern short _8158_set_move_ratio(short AxisNo, double Ratio);
        [DllImport(Dll)] public static extern short _8158_set_limit_logic(short AxisNo, short Logic);
        [DllImport(Dll)] public static extern short _8158_set_limit_mode(short AxisNo, short Mode);
        [DllImport(Dll)] public static extern short _8158_set_alm(short AxisNo, short Logic, short Mode);
        [DllImport(Dll)] public static extern short _8158_set_trigger_comparator(short AxisNo, short CmpSrc, short Enable, int Data);
        [DllImport(Dll)] public static extern short _8158_set_motion_int_factor(short AxisNo, uint Factor);
    }
}
