// Plain stand-in for the host framework, the program that loads this plug-in: only the members
// that the plug-in calls. The real framework is not available here.
using System;

namespace DRAVALIN.CommonUtility
{
    /// <summary>What the host holds of a device's setup form.</summary>
    public interface iSetupForm { }
}

namespace DRAVALIN.Diagnostics
{
    public class UtException : Exception
    {
        public UtException(string message) : base(message) { }
    }

    public class UtLogHandler
    {
        private static readonly UtLogHandler instance = new UtLogHandler();

        public static UtLogHandler Instance() { return instance; }

        public void HandleError(Exception exception, object sender)
        {
            Console.Error.WriteLine(exception.Message);
        }
    }
}

namespace DRAVALIN.Device
{
    public interface UTDeviceCreatorInterface : IDisposable
    {
        UTBaseDevice CreateInstance();
    }

    public abstract class UTBaseDevice : IDisposable
    {
        public abstract void Dispose();
        public abstract bool Initiate();
        public abstract bool GetParameter(string aParameter, ref object aValue);
        public abstract bool SetParameter(string aParameter, object aValue);
        public abstract DRAVALIN.CommonUtility.iSetupForm GetSetupForm();
    }

    public enum MOVE_DIR { POSITIVE, NEGATIVE }

    public enum PLS_OUTMODE { OUT_DIR = 0, CW_CCW = 1, AB_PHASE = 2 }

    public enum PLS_INPMODE { AB_1X = 0, AB_2X = 1, AB_4X = 2, CW_CCW = 3 }

    /// <summary>One axis's motion profile and soft limits.</summary>
    public class VelocityProfile
    {
        public double StartVel, MaxVel, Accel, Decel;
        public double JogStartVel, JogMaxVel, HomeStartVel, HomeMaxVel;
        public double PositiveLimit, NegativeLimit;
    }

    public delegate void DelegateOnGetAxisStatus(int axis, ushort status);

    public abstract class MotionDevice : UTBaseDevice
    {
        protected internal int m_CardNum;
        protected internal int m_AxisNum;
        protected internal string m_FilePath;
        protected internal int _lastMessage;
        protected internal VelocityProfile[] m_Velocity;
        protected internal DelegateOnGetAxisStatus m_DelegateOnGetAxisStatus;

        /// <summary>Opens the card given by m_CardNum with the settings made so far.</summary>
        public override bool Initiate()
        {
            int cardId = m_CardNum;
            return CardInitial(ref cardId);
        }

        public override bool GetParameter(string aParameter, ref object aValue)
        {
            switch (aParameter)
            {
                case "AxisNum": aValue = m_AxisNum; return true;
                case "FilePath": aValue = m_FilePath; return true;
                case "Velocity": aValue = m_Velocity; return true;
            }
            return false;
        }

        public override bool SetParameter(string aParameter, object aValue)
        {
            switch (aParameter)
            {
                case "AxisNum": m_AxisNum = (int)aValue; return true;
                case "FilePath": m_FilePath = (string)aValue; return true;
                case "Velocity": m_Velocity = (VelocityProfile[])aValue; return true;
            }
            return false;
        }

        public abstract int AxisNum { get; }
        public abstract bool CardInitial(ref int CardID_InBit, int Manual_ID = 0);
        public abstract bool Release();
        public abstract int GetLastMessage();
        public abstract int PulseOutMode(int AxisNo, PLS_OUTMODE pls_outmode);
        public abstract int PulseInpMode(int AxisNo, PLS_INPMODE pls_iptmode, int pls_logic);
        public abstract int FeedbackSource(int AxisNo, int Src);
        public abstract void SetPosition(int AxisNo, double value);
        public abstract void SetCommand(int AxisNo, int value);
        public abstract double GetPosition(int AxisNo);
        public abstract int GetCommand(int AxisNo);
        public abstract int GetPosErrCounter(int AxisNo);
        public abstract double GetPosTarget(int AxisNo);
        public abstract void ResetPosErrCounter(int AxisNo);
        public abstract void ResetPosTarget(int AxisNo, double value);
        public abstract void EnableSoftLimit(int AxisNo, short Action);
        public abstract void DisableSoftLimit(int AxisNo);
        public abstract void SetSoftLimit(int AxisNo, int PlusLimit, int MinusLimit);
        public abstract void EnableSoftLimit(int AxisNo, int PlusLimit, int MinusLimit);
        public abstract void StopMove(int AxisNo);
        public abstract void Jog(int AxisNo, MOVE_DIR Direction);
        public abstract void AbsMove(int AxisNo, double value);
        public abstract void AbsMove(int AxisNo, double value, double StartVel, double MaxVel, double Acc, double Dec);
        public abstract void RelMove(int AxisNo, double value);
        public abstract void RelMove(int AxisNo, double value, double StartVel, double MaxVel, double Acc, double Dec);
        public abstract void AxisMoveRatio(int AxisNo, double value);
        public abstract bool MotionDone(int AxisNo);
        public abstract void AxisLimitLogic(int AxisNo, int value);
        public abstract void AxisLimitMode(int AxisNo, int value);
        public abstract void AxisSetAlarm(int AxisNo, int alm_logic, int alm_mode);
        public abstract void StartCompareTrigger(int AxisNo, int[] DataArray);
        public abstract void StopCompareTrigger(int AxisNo);
        public abstract int HomeConfig(int AxisNo, int Mode, int Org_logic, int Ez_logic, int Ez_count, int Erc_out);
        public abstract int HomeMove(int AxisNo, MOVE_DIR Dir);
        public abstract double GetVelocity(int AxisNo);
        public abstract ushort GetAxisStatus(int AxisNo);
        public abstract int ServoON(int AxisNo, int value);
        public abstract int IOOutput(int aPIN, bool value);
        public abstract int GetIOStatus();
        public abstract void IntCcontrol(int CardID, int value);
        public abstract void MotionIntFactor(int AxisNo, int value);
    }
}
