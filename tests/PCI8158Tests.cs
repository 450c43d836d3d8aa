using System;
using System.IO;
using System.Linq;
using DRAVALIN.Device;
using Xunit;

public class PCI8158Tests
{
    static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "8158.cfg");

    // The host's path: the creator found by its GUID in the plug-in assembly.
    static UTDeviceCreatorInterface Creator()
    {
        var guid = new Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB");
        var type = typeof(PCI8158Creator).Assembly.GetTypes().Single(t => t.GUID == guid);
        return (UTDeviceCreatorInterface)Activator.CreateInstance(type);
    }

    static VelocityProfile[] Profiles()
    {
        return Enumerable.Range(0, 8).Select(i => new VelocityProfile
        {
            StartVel = 10, MaxVel = 100, Accel = 0.1, Decel = 0.1, JogStartVel = 5, JogMaxVel = 50,
            HomeStartVel = 5, HomeMaxVel = 20, PositiveLimit = 1000.7, NegativeLimit = -5.9
        }).ToArray();
    }

    static MotionDevice Open(UTDeviceCreatorInterface creator = null)
    {
        var device = (MotionDevice)(creator ?? Creator()).CreateInstance();
        device.SetParameter("AxisNum", 8);
        device.SetParameter("FilePath", ConfigFile);
        device.SetParameter("Velocity", Profiles());
        Assert.True(device.Initiate());
        return device;
    }

    // Runs a call and reads its result code, with the poll thread held off.
    static int Result(MotionDevice device, Action call)
    {
        lock (device)
        {
            call();
            return device.GetLastMessage();
        }
    }

    [Fact]
    public void CreatorGivesNewDevicesThatOpenAndCloseTheCard()
    {
        var creator = Creator();
        using (var first = Open(creator))
        {
            int cardId = 5;
            Assert.True(first.CardInitial(ref cardId));
            Assert.Equal(0, cardId);
            Assert.True(first.Release());
        }
        using (var second = Open(creator))
        {
            Assert.Equal(0, Result(second, () => second.GetPosition(0)));
        }
    }
}
