/*
 * Tests the PCI-8158 plug-in through the same route a host takes. The creator is found by its
 * GUID, each device is given eight axes, a config file and identical velocity profiles, and Open
 * then opens the card. Calls that return no code are checked through Result. One test starts this
 * assembly as a separate process whose Main drops a device without disposing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DRAVALIN.Device;
using Xunit;

public class PCI8158Tests
{
    /// <summary>
    /// The config file is expected beside the test binaries. ErrorsAreReported appends .missing to
    /// the name so that opening fails.
    /// </summary>
    static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "8158.cfg");

    // The host's path: the creator found by its GUID in the plug-in assembly.
    static UTDeviceCreatorInterface Creator()
    {
        // This must match the GUID on the plug-in's creator type. Single throws if no type, or
        // more than one, carries it.
        var guid = new Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB");
        var type = typeof(PCI8158Creator).Assembly.GetTypes().Single(t => t.GUID == guid);
        return (UTDeviceCreatorInterface)Activator.CreateInstance(type);
    }

    static MotionDevice Create(string configFile)
    {
        // Each call makes a fresh device, so tests share no device state.
        var device = (MotionDevice)Creator().CreateInstance();
        device.SetParameter("AxisNum", 8);
        device.SetParameter("FilePath", configFile);
        // The fractional limits 1000.7 and -5.9 let SoftLimitsStopMoves check that they become
        // 1000 and -5. JogMaxVel 50 is the speed the jog test reads back.
        device.SetParameter("Velocity", Enumerable.Range(0, 8).Select(i => new VelocityProfile
        {
            StartVel = 10, MaxVel = 100, Accel = 0.1, Decel = 0.1, JogStartVel = 5, JogMaxVel = 50,
            HomeStartVel = 5, HomeMaxVel = 20, PositiveLimit = 1000.7, NegativeLimit = -5.9
        }).ToArray());
        return device;
    }

    static MotionDevice Open()
    {
        var device = Create(ConfigFile);
        // Initiate works from the settings already made, so it must come after Create's
        // SetParameter calls.
        Assert.True(device.Initiate());
        return device;
    }

    // Runs a call and reads its result code, with the poll thread held off.
    static int Result(MotionDevice device, Action call)
    {
        lock (device)
        {
            call();
            // The code is read inside the same lock because outside it the poll thread could
            // replace it between the call and the read.
            return device.GetLastMessage();
        }
    }

    // A host that drops its device without Dispose, run as its own process.
    static void Main() { Creator().CreateInstance(); }

    [Fact]
    public void CreatorGivesNewDevicesThatOpenAndCloseTheCard()
    {
        var creator = Creator();
        using (var first = (MotionDevice)creator.CreateInstance())
        using (var second = (MotionDevice)creator.CreateInstance())
        {
            Assert.NotSame(first, second);
            first.SetParameter("FilePath", ConfigFile);
            int cardId = 5;
            // CardInitial overwrites the ref id: 5 goes in and 0 comes back.
            Assert.True(first.CardInitial(ref cardId));
            Assert.Equal(0, cardId);
            // After Release, the first device's calls give a nonzero code, yet the second device
            // can still open the card.
            Assert.True(first.Release());
            Assert.NotEqual(0, Result(first, () => first.GetPosition(0)));
            second.SetParameter("FilePath", ConfigFile);
            Assert.True(second.Initiate());
            Assert.Equal(0, Result(second, () => second.GetPosition(0)));
            int badId = 0;
            Assert.False(first.CardInitial(ref badId, 2));
        }
        // This runs the assembly's Main, which never disposes its device. The process must still
        // exit within 10000 ms; otherwise it is killed and the test fails.
        var host = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(PCI8158Tests).Assembly.Location + "\"") { UseShellExecute = false });
        bool exited = host.WaitForExit(10000);
        if (!exited)
            host.Kill();
        Assert.True(exited);
    }

    [Fact]
    public void SettingsAreSetAndReadBackByName()
    {
        using (var device = Open())
        {
            // AxisNum can change after Initiate, and the AxisNum property follows at once.
            Assert.True(device.SetParameter("AxisNum", 4));
            object value = null;
            Assert.True(device.GetParameter("AxisNum", ref value));
            Assert.Equal(4, value);
            Assert.Equal(4, device.AxisNum);
            Assert.True(device.GetParameter("FilePath", ref value));
            Assert.Equal(ConfigFile, value);
            Assert.True(device.GetParameter("Velocity", ref value));
            Assert.Equal(50, ((VelocityProfile[])value)[7].JogMaxVel);
            Assert.False(device.SetParameter("NoSuchSetting", 1));
            Assert.False(device.GetParameter("NoSuchSetting", ref value));
            Assert.Equal(0, Result(device, () => device.SetCommand(0, 1)));
        }
    }

    [Fact]
    public void AxisSignalsAreSetUp()
    {
        using (var device = Open())
        {
            Assert.Equal(0, device.PulseOutMode(1, PLS_OUTMODE.CW_CCW));
            Assert.Equal(0, device.PulseInpMode(1, PLS_INPMODE.AB_4X, 1));
            Assert.Equal(0, device.FeedbackSource(1, 1));
            // A source of 7 is expected to come back as a nonzero code.
            Assert.NotEqual(0, device.FeedbackSource(1, 7));
            Assert.Equal(0, Result(device, () => device.AxisLimitLogic(1, 1)));
            Assert.Equal(0, Result(device, () => device.AxisLimitMode(1, 1)));
            Assert.NotEqual(0, Result(device, () => device.AxisLimitMode(1, 3)));
            Assert.Equal(0, Result(device, () => device.AxisSetAlarm(1, 1, 0)));
            Assert.Equal(0, Result(device, () => device.IntCcontrol(0, 1)));
            Assert.Equal(0, Result(device, () => device.MotionIntFactor(1, 0x10)));
            Assert.Equal(0, Result(device, () => device.AxisMoveRatio(1, 2.5)));
            Assert.NotEqual(0, Result(device, () => device.AxisMoveRatio(1, 0)));
            Assert.Equal(0, device.ServoON(1, 1));
            // Bit 0 of the status word follows the servo: 1 after ServoON(1, 1) and 0 after
            // ServoON(1, 0).
            Assert.Equal(1, device.GetAxisStatus(1) & 1);
            Assert.Equal(0, device.ServoON(1, 0));
            Assert.Equal(0, device.GetAxisStatus(1) & 1);
        }
    }

    [Fact]
    public void CountersAreReadAndReset()
    {
        using (var device = Open())
        {
            device.SetCommand(2, 100);
            device.SetPosition(2, 40);
            Assert.Equal(100, device.GetCommand(2));
            Assert.Equal(40, device.GetPosition(2));
            // The error counter is command minus position: 100 - 40 = 60.
            Assert.Equal(60, device.GetPosErrCounter(2));
            device.ResetPosErrCounter(2);
            Assert.Equal(0, device.GetPosErrCounter(2));
            device.ResetPosTarget(2, 7);
            Assert.Equal(7, device.GetPosTarget(2));
            Assert.Equal(0, device.GetVelocity(2));
        }
    }

    [Fact]
    public void PointToPointMovesEndAtTheirTarget()
    {
        using (var device = Open())
        {
            // The position is read straight after the call, so the move must already be finished
            // when AbsMove returns.
            device.AbsMove(3, 250);
            Assert.Equal(250, device.GetPosition(3));
            Assert.Equal(250, device.GetPosTarget(3));
            Assert.True(device.MotionDone(3));
            // The move is relative to the current 250: 250 - 50 = 200. Later, 10 + 5 = 15.
            device.RelMove(3, -50);
            Assert.Equal(200, device.GetPosition(3));
            device.AbsMove(3, 10, 1, 2, 3, 4);
            Assert.Equal(10, device.GetPosition(3));
            device.RelMove(3, 5, 1, 2, 3, 4);
            Assert.Equal(15, device.GetPosition(3));
            // A maximum velocity of 0 is expected to be refused with a nonzero code.
            Assert.NotEqual(0, Result(device, () => device.AbsMove(3, 20, 1, 0, 3, 4)));
            Assert.Equal(0, Result(device, () => device.StopMove(3)));
            Assert.True(device.MotionDone(3));
        }
    }

    [Fact]
    public void JogRunsBothWaysUntilStopped()
    {
        using (var device = Open())
        {
            device.Jog(4, MOVE_DIR.POSITIVE);
            // A jog runs at the profile's JogMaxVel, signed by direction (+50 or -50), until
            // StopMove.
            Assert.Equal(50, device.GetVelocity(4));
            Assert.False(device.MotionDone(4));
            device.StopMove(4);
            Assert.Equal(0, device.GetVelocity(4));
            Assert.True(device.MotionDone(4));
            device.Jog(4, MOVE_DIR.NEGATIVE);
            Assert.Equal(-50, device.GetVelocity(4));
            device.StopMove(4);
        }
    }

    [Fact]
    public void HomeMoveEndsAtZero()
    {
        using (var device = Open())
        {
            Assert.Equal(0, device.HomeConfig(5, 1, 0, 1, 2, 0));
            Assert.NotEqual(0, device.HomeConfig(5, 9, 0, 1, 2, 0));
            device.AbsMove(5, 30);
            Assert.Equal(0, device.HomeMove(5, MOVE_DIR.NEGATIVE));
            Assert.Equal(0, device.GetPosition(5));
        }
    }

    [Fact]
    public void SoftLimitsStopMoves()
    {
        using (var device = Open())
        {
            // This overload takes the profile's limits, so moves stop at 1000 and -5. Status bit
            // value 4 flags the positive limit and 8 the negative one.
            device.EnableSoftLimit(6, (short)0);
            device.AbsMove(6, 2000);
            Assert.Equal(1000, device.GetPosition(6));
            Assert.Equal(4, device.GetAxisStatus(6) & 4);
            device.AbsMove(6, -10);
            Assert.Equal(-5, device.GetPosition(6));
            Assert.Equal(8, device.GetAxisStatus(6) & 8);
            device.DisableSoftLimit(6);
            device.AbsMove(6, 2000);
            Assert.Equal(2000, device.GetPosition(6));
            // The int overload sets and enables new limits in one call. SetSoftLimit then narrows
            // them while they stay enabled.
            device.EnableSoftLimit(6, 100, -100);
            device.AbsMove(6, 500);
            Assert.Equal(100, device.GetPosition(6));
            device.SetSoftLimit(6, 50, -50);
            device.AbsMove(6, 500);
            Assert.Equal(50, device.GetPosition(6));
        }
    }

    [Fact]
    public void CompareTriggerStartsAndStops()
    {
        using (var device = Open())
        {
            Assert.Equal(0, Result(device, () => device.StartCompareTrigger(7, new[] { 123 })));
            Assert.Equal(0, Result(device, () => device.StopCompareTrigger(7)));
        }
    }

    [Fact]
    public void StatusReachesTheSetupForm()
    {
        using (var device = Open())
        {
            device.ServoON(2, 1);
            // A second GetSetupForm call disposes the form it returned before.
            var old = (Form)device.GetSetupForm();
            old.Show();
            var form = (Form)device.GetSetupForm();
            Assert.True(old.IsDisposed);
            form.Show();
            // Waits up to 100 × 20 ms for axis 2's status 0x0001 (servo bit set). DoEvents lets
            // the form's BeginInvoke updates run.
            for (int i = 0; i < 100 && !form.Controls[0].Text.Contains("Axis 2: 0x0001"); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Contains("Axis 2: 0x0001", form.Controls[0].Text);
            form.Dispose();
        }
    }

    [Fact]
    public void DisposeStopsPollingAndReleasesTheCard()
    {
        var first = Open();
        first.Dispose();
        // If polling still ran after Dispose, its calls on the closed card would leave a nonzero
        // code. 200 ms gives that time to appear.
        Thread.Sleep(200);
        Assert.Equal(0, first.GetLastMessage());
        double position = 0;
        // A direct driver call fails, showing that Dispose closed the card.
        Assert.NotEqual(0, PCI8158Wrapper._8158_get_position(0, ref position));
        using (var second = Open())
        {
            // Releasing the disposed device again must not close the card that the second device
            // opened.
            first.Release();
            Assert.Equal(0, Result(second, () => second.GetPosition(0)));
        }
    }

    [Fact]
    public void ErrorsAreReported()
    {
        var log = new StringWriter();
        Console.SetError(log);
        using (var device = Create(ConfigFile + ".missing"))
            Assert.False(device.Initiate());
        // Initiate's failure, with driver code -4, is written to standard error, which the test
        // captures here.
        Assert.Contains("Error code:-4", log.ToString());
        using (var device = Open())
        {
            lock (device)
            {
                // Axis 99 leaves -2 as the last message, and MotionDone does not replace it.
                device.GetPosition(99);
                Assert.Equal(-2, device.GetLastMessage());
                Assert.True(device.MotionDone(0));
            }
            // Outside the lock, 150 ms of polling must not replace the -2 either.
            device.GetPosition(99);
            Thread.Sleep(150);
            Assert.Equal(-2, device.GetLastMessage());
        }
    }
}
