/*
 * Drives a motion card through the static PCI8158Wrapper calls and presents it as a MotionDevice.
 * CardInitial opens the card, loads its config file and marks the device active. Release closes
 * the card and drops the per-axis settings, and Dispose stops the poll thread before calling
 * Release. Most axis methods cast their arguments to the card's types and store the returned code
 * in _lastMessage, so callers should read GetLastMessage after a call. Motion, jog, homing and
 * soft-limit calls take their speeds and limits from m_Velocity[AxisNo]. A background thread polls
 * each axis's I/O status and passes it to m_DelegateOnGetAxisStatus while a setup form exists.
 */
using System;
using DRAVALIN.Diagnostics;
using DRAVALIN.Device;

namespace DRAVALIN.Device
{
    public class PCI8158 : MotionDevice
    {
        /// <summary>
        /// True only between a successful CardInitial and the next Release. Release closes the card
        /// only while this is set, so a repeated Release or Dispose does not close it twice.
        /// </summary>
        private bool m_bActive;
        /// <summary>
        /// Set by Dispose. The poll loop checks it both before and after each wait, so it leaves
        /// without doing another pass.
        /// </summary>
        private bool m_IsTerminate;
        private System.Threading.Thread m_Thread;
        /// <summary>
        /// Auto-reset event that the poll loop waits on with a 50 ms timeout. Dispose sets it so
        /// the loop wakes at once instead of sleeping out the timeout.
        /// </summary>
        private System.Threading.EventWaitHandle m_ReadWaitHandle;
        /// <summary>
        /// The poll loop signals this as its last step, which lets Dispose tell a thread that has
        /// left its loop from one that must be aborted.
        /// </summary>
        private System.Threading.AutoResetEvent m_ReadWaitHandleExit;
        /// <summary>
        /// Besides being the form GetSetupForm hands out, its presence gates the status callback in
        /// ThreadProc.
        /// </summary>
        private MotionSetupForm m_SetupForm;

        public PCI8158()
        {
            this.m_bActive = false;
            this.m_IsTerminate = false;
            // The card number stays 0 until CardInitial stores the number the card reports.
            this.m_CardNum = 0;
            this.m_ReadWaitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
            this.m_ReadWaitHandleExit = new System.Threading.AutoResetEvent(false);
            // The poll thread starts from the constructor, before CardInitial has run. Until the
            // card is open, it reads status for m_AxisNum axes from a card that may not be
            // initialised yet. It is a background thread, so it does not keep the process alive.
            this.m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
            this.m_Thread.IsBackground = true;
            this.m_Thread.Start();
        }

        ~PCI8158()
        {
            // Finalizer path. It runs the full Dispose, including the thread join and the card
            // release, which closes the card only if this device still has it open.
            this.Dispose();
        }

        public override void Dispose()
        {
            // The flag is set before the signal, so the loop wakes, re-checks the flag and leaves.
            this.m_IsTerminate = true;
            if (this.m_ReadWaitHandle != null)
            {
                this.m_ReadWaitHandle.Set();
            }
            if (this.m_Thread != null)
            {
                // Waits up to 500 ms for the loop's exit signal; a thread that has not signalled by
                // then is aborted before the join.
                if (!this.m_ReadWaitHandleExit.WaitOne(500))
                {
                    this.m_Thread.Abort();
                }
                this.m_Thread.Join();
            }
            // Clearing these references makes a second Dispose, such as the finalizer after an
            // explicit call, skip the thread shutdown and reach only Release.
            this.m_ReadWaitHandle = null;
            this.m_ReadWaitHandleExit = null;
            this.m_Thread = null;
            Release();
        }

        public override int AxisNum { get { return m_AxisNum; } }

        /// <summary>
        /// Initiate, GetParameter and SetParameter only forward to MotionDevice and add nothing to
        /// its behaviour.
        /// </summary>
        public override bool Initiate()
        {
            return base.Initiate();
        }

        public override bool GetParameter(string aParameter, ref object aValue)
        {
            return base.GetParameter(aParameter, ref aValue);
        }

        public override bool SetParameter(string aParameter, object aValue)
        {
            return base.SetParameter(aParameter, aValue);
        }

        public override DRAVALIN.CommonUtility.iSetupForm GetSetupForm()
        {
            // Each call disposes any earlier form and builds a new one bound to this device, so
            // the null check below is always true.
            if (this.m_SetupForm != null)
                this.m_SetupForm.Dispose();
            this.m_SetupForm = null;
            if (this.m_SetupForm == null)
            {
                this.m_SetupForm = new MotionSetupForm();
                this.m_SetupForm.SetMotionStage(this);
            }
            return this.m_SetupForm;
        }

        public override bool CardInitial(ref int CardID_InBit, int Manual_ID = 0)
        {
            // CardID_InBit is in/out. Its value is cast to ushort for the card call, which may
            // rewrite it through ref, and the final number is stored in m_CardNum and written back
            // to the caller. Manual_ID is passed as a short.
            this.m_CardNum = CardID_InBit;
            ushort CardId = (ushort)this.m_CardNum;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_initial(ref CardId, (short)Manual_ID);
            // The config file is loaded only when initial() succeeded, so an initial() error stays.
            if (this._lastMessage == 0)
                this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_config_from_file2(this.m_FilePath);
            this.m_CardNum = CardId;
            CardID_InBit = this.m_CardNum;

            // On failure the device stays inactive, so Release will not close the card. The error
            // code is logged and also kept for GetLastMessage.
            if (this._lastMessage == 0)
            {
                this.m_bActive = true;
                return true;
            }
            DRAVALIN.Diagnostics.UtLogHandler.Instance().HandleError(new DRAVALIN.Diagnostics.UtException("MotionCard create fail. Error code:" + this._lastMessage.ToString()), null);
            return false;
        }

        public override bool Release()
        {
            // Interrupt control is set with 0 before the card is closed. Both results go to
            // _lastMessage, and the close result overwrites the first.
            if (this.m_bActive)
            {
                IntCcontrol(this.m_CardNum, 0);
                this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_close();
                this.m_bActive = false;
            }
            // Elements are reset before the reference is dropped. After this, every method that
            // reads m_Velocity[AxisNo] needs the array to be set again.
            if (this.m_Velocity != null)
                Array.Clear(this.m_Velocity, 0, this.m_Velocity.Length);
            this.m_Velocity = null;
            // The result follows _lastMessage. When the card was not active, that holds whatever
            // code the last wrapper call left, so an earlier failure makes this return false.
            if (this._lastMessage != 0)
                return false;
            return true;
        }

        public override int GetLastMessage() { return _lastMessage; }

        /// <summary>
        /// Unlike most methods here, PulseOutMode, PulseInpMode and FeedbackSource return the
        /// card's code directly and leave _lastMessage unchanged.
        /// </summary>
        public override int PulseOutMode(int AxisNo, PLS_OUTMODE pls_outmode)
        {
            return DRAVALIN.Device.PCI8158Wrapper._8158_set_pls_outmode((short)AxisNo, (short)pls_outmode);
        }

        public override int PulseInpMode(int AxisNo, PLS_INPMODE pls_iptmode, int pls_logic)
        {
            return DRAVALIN.Device.PCI8158Wrapper._8158_set_pls_iptmode((short)AxisNo, (short)pls_iptmode, (short)pls_logic);
        }

        public override int FeedbackSource(int AxisNo, int Src)
        {
            return DRAVALIN.Device.PCI8158Wrapper._8158_set_feedback_src((short)AxisNo, (short)Src);
        }

        public override void SetPosition(int AxisNo, double value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_position((short)AxisNo, value);
        }

        public override void SetCommand(int AxisNo, int value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_command((short)AxisNo, value);
        }

        /// <summary>
        /// The getters return the local's starting value of 0 unless the card call fills it.
        /// Because 0 can be a real reading, check GetLastMessage to detect a failure.
        /// </summary>
        public override double GetPosition(int AxisNo)
        {
            double pos = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_position((short)AxisNo, ref pos);
            return pos;
        }

        public override int GetCommand(int AxisNo)
        {
            int command = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_command((short)AxisNo, ref command);
            return command;
        }

        public override int GetPosErrCounter(int AxisNo)
        {
            // The card reports a 16-bit counter, which is widened to int on return.
            short ErrCounter = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_error_counter((short)AxisNo, ref ErrCounter);
            return ErrCounter;
        }

        public override double GetPosTarget(int AxisNo)
        {
            double target = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_target_pos((short)AxisNo, ref target);
            return target;
        }

        public override void ResetPosErrCounter(int AxisNo)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_reset_error_counter((short)AxisNo);
        }

        public override void ResetPosTarget(int AxisNo, double value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_reset_target_pos((short)AxisNo, value);
        }

        /// <summary>
        /// Disables the limit, loads the stored limits and then enables it with the caller's
        /// Action. The limits are cast to int, so a fractional limit such as 1000.9 becomes 1000.
        /// Only the enable result survives in _lastMessage, because each step overwrites it.
        /// </summary>
        public override void EnableSoftLimit(int AxisNo, short Action)
        {
            this.DisableSoftLimit(AxisNo);
            this.SetSoftLimit(AxisNo, (int)this.m_Velocity[AxisNo].PositiveLimit, (int)this.m_Velocity[AxisNo].NegativeLimit);
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_enable_soft_limit((short)AxisNo, Action);
        }

        public override void DisableSoftLimit(int AxisNo)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_disable_soft_limit((short)AxisNo);
        }

        public override void SetSoftLimit(int AxisNo, int PlusLimit, int MinusLimit)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_soft_limit((short)AxisNo, PlusLimit, MinusLimit);
        }

        /// <summary>
        /// Uses the same disable, set and enable order with explicit limits and Action fixed at 1.
        /// Only the last call's code remains in _lastMessage.
        /// </summary>
        public override void EnableSoftLimit(int AxisNo, int PlusLimit, int MinusLimit)
        {
            short SAxisNo = (short)AxisNo;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_disable_soft_limit(SAxisNo);
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_soft_limit(SAxisNo, PlusLimit, MinusLimit);
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_enable_soft_limit(SAxisNo, 1);
        }

        /// <summary>
        /// Decelerates with the axis's stored Decel rather than a value from the caller.
        /// </summary>
        public override void StopMove(int AxisNo)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_sd_stop((short)AxisNo, this.m_Velocity[AxisNo].Decel);
        }

        /// <summary>
        /// Direction picks only the sign of the max velocity. With JogMaxVel 5000, POSITIVE sends
        /// 5000 and any other MOVE_DIR value sends -5000. The start velocity keeps its sign.
        /// </summary>
        public override void Jog(int AxisNo, MOVE_DIR Direction)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_tv_move((short)AxisNo,
                                                                       this.m_Velocity[AxisNo].JogStartVel,
                                                                       (Direction == MOVE_DIR.POSITIVE) ? this.m_Velocity[AxisNo].JogMaxVel : -1 * this.m_Velocity[AxisNo].JogMaxVel,
                                                                       this.m_Velocity[AxisNo].Accel);
        }

        /// <summary>
        /// The profile comes from the axis's stored StartVel, MaxVel, Accel and Decel. The overload
        /// below takes all four from the caller instead.
        /// </summary>
        public override void AbsMove(int AxisNo, double value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_start_ta_move((short)AxisNo,
                                                                              value,
                                                                              this.m_Velocity[AxisNo].StartVel,
                                                                              this.m_Velocity[AxisNo].MaxVel,
                                                                              this.m_Velocity[AxisNo].Accel,
                                                                              this.m_Velocity[AxisNo].Decel);
        }

        public override void AbsMove(int AxisNo, double value, double StartVel, double MaxVel, double Acc, double Dec)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_start_ta_move((short)AxisNo,
                                                                              value,
                                                                              StartVel,
                                                                              MaxVel,
                                                                              Acc,
                                                                              Dec);
        }

        /// <summary>
        /// Same stored-profile rule as AbsMove. The overload below takes the profile from the
        /// caller.
        /// </summary>
        public override void RelMove(int AxisNo, double value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_start_tr_move((short)AxisNo,
                                                                              value,
                                                                              this.m_Velocity[AxisNo].StartVel,
                                                                              this.m_Velocity[AxisNo].MaxVel,
                                                                              this.m_Velocity[AxisNo].Accel,
                                                                              this.m_Velocity[AxisNo].Decel);
        }

        public override void RelMove(int AxisNo, double value, double StartVel, double MaxVel, double Acc, double Dec)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_start_tr_move((short)AxisNo,
                                                                              value,
                                                                              StartVel,
                                                                              MaxVel,
                                                                              Acc,
                                                                              Dec);
        }

        public override void AxisMoveRatio(int AxisNo, double value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_move_ratio((short)AxisNo, value);
        }

        public override bool MotionDone(int AxisNo)
        {
            // The card answers 0 once the axis has stopped. _lastMessage is not updated.
            if (DRAVALIN.Device.PCI8158Wrapper._8158_motion_done((short)AxisNo) != 0)
                return false;
            return true;
        }

        public override void AxisLimitLogic(int AxisNo, int value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_limit_logic((short)AxisNo, (short)value);
        }

        public override void AxisLimitMode(int AxisNo, int value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_limit_mode((short)AxisNo, (short)value);
        }

        public override void AxisSetAlarm(int AxisNo, int alm_logic, int alm_mode)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_alm((short)AxisNo, (short)alm_logic, (short)alm_mode);
        }

        /// <summary>
        /// Only DataArray[0] reaches the card, and an empty array throws IndexOutOfRangeException
        /// before any card call. StopCompareTrigger calls the same function with the third argument
        /// 0 and a value of 0.
        /// </summary>
        public override void StartCompareTrigger(int AxisNo, int[] DataArray)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_trigger_comparator((short)AxisNo, 1, 1, DataArray[0]);
        }

        public override void StopCompareTrigger(int AxisNo)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_trigger_comparator((short)AxisNo, 1, 0, 0);
        }

        /// <summary>
        /// Each argument is cast to short, and the card's code is both stored and returned.
        /// </summary>
        public override int HomeConfig(int AxisNo, int Mode, int Org_logic, int Ez_logic, int Ez_count, int Erc_out)
        {
            return this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_home_config((short)AxisNo,
                                                                                (short)Mode,
                                                                                (short)Org_logic,
                                                                                (short)Ez_logic,
                                                                                (short)Ez_count,
                                                                                (short)Erc_out);
        }

        /// <summary>
        /// Uses the same sign rule as Jog: HomeMaxVel 2000 becomes -2000 for any direction but
        /// POSITIVE. Homing uses the shared Accel, not a separate homing value.
        /// </summary>
        public override int HomeMove(int AxisNo, MOVE_DIR Dir)
        {
            return this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_home_move((short)AxisNo,
                                                                          this.m_Velocity[AxisNo].HomeStartVel,
                                                                          (Dir == MOVE_DIR.POSITIVE) ? this.m_Velocity[AxisNo].HomeMaxVel : -this.m_Velocity[AxisNo].HomeMaxVel,
                                                                          this.m_Velocity[AxisNo].Accel);
        }

        public override double GetVelocity(int AxisNo)
        {
            double velocity = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_current_speed((short)AxisNo, ref velocity);
            return velocity;
        }

        /// <summary>
        /// The poll thread makes the same call for each axis, but this method also records the code
        /// in _lastMessage.
        /// </summary>
        public override ushort GetAxisStatus(int AxisNo)
        {
            ushort status = 0;
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_get_io_status((short)AxisNo, ref status);
            return status;
        }

        public override int ServoON(int AxisNo, int value)
        {
            return this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_servo((short)AxisNo, (short)value);
        }

        /// <summary>
        /// Both I/O members return 0 without touching the card or _lastMessage.
        /// </summary>
        public override int IOOutput(int aPIN, bool value)
        {
            return 0;
        }

        public override int GetIOStatus()
        {
            return 0;
        }

        /// <summary>
        /// Takes a card number rather than an axis. Release passes m_CardNum and 0 before closing.
        /// </summary>
        public override void IntCcontrol(int CardID, int value)
        {
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_int_control((short)CardID, (short)value);
        }

        public override void MotionIntFactor(int AxisNo, int value)
        {
            // value is cast to uint, so a negative input wraps; for example, -1 becomes
            // 4294967295.
            this._lastMessage = DRAVALIN.Device.PCI8158Wrapper._8158_set_motion_int_factor((short)AxisNo, (uint)value);
        }

        private void ThreadProc()
        {
            // Each pass waits up to 50 ms, or less when Dispose sets the handle, then reads
            // m_AxisNum axes under lock(this). Any other code that locks on this instance delays
            // the pass.
            while (!this.m_IsTerminate)
            {
                this.m_ReadWaitHandle.WaitOne(50);
                if (this.m_IsTerminate)
                    break;
                lock (this)
                {
                    UInt16 Status = 0;
                    for (int i = 0; i < this.m_AxisNum; i++)
                    {
                        // Reads the card directly, so _lastMessage, which other threads read
                        // through GetLastMessage, is left alone.
                        Status = 0;
                        DRAVALIN.Device.PCI8158Wrapper._8158_get_io_status((short)i, ref Status);
                        // The callback fires only when a delegate is attached and GetSetupForm has
                        // created a form. It runs on this background thread, inside both locks.
                        if (this.m_DelegateOnGetAxisStatus != null && this.m_SetupForm != null)
                        {
                            lock (this.m_DelegateOnGetAxisStatus)
                            {
                                this.m_DelegateOnGetAxisStatus(i, Status);
                            }
                        }
                    }
                }
            }
            // Lets the 500 ms wait in Dispose end early. If the thread is aborted, this line is
            // not reached.
            this.m_ReadWaitHandleExit.Set();
        }
    }
}
