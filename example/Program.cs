// Plays the host's part: loads the plug-in, takes its creator by GUID, sets the device up, moves
// axis 0 to the position given on the command line and shows the device's setup form.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DRAVALIN.Device;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var guid = new Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB");
        var type = Assembly.LoadFrom(Path.Combine(dir, "PCI8158.dll")).GetTypes().Single(t => t.GUID == guid);
        var creator = (UTDeviceCreatorInterface)Activator.CreateInstance(type);
        var device = (MotionDevice)creator.CreateInstance();
        var profiles = new VelocityProfile[8];
        for (int i = 0; i < profiles.Length; i++)
            profiles[i] = new VelocityProfile
            {
                StartVel = 100, MaxVel = 1000, Accel = 0.1, Decel = 0.1, JogStartVel = 100, JogMaxVel = 500,
                HomeStartVel = 100, HomeMaxVel = 500, PositiveLimit = 100000, NegativeLimit = -100000
            };
        device.SetParameter("AxisNum", profiles.Length);
        device.SetParameter("FilePath", Path.Combine(dir, "8158.cfg"));
        device.SetParameter("Velocity", profiles);
        if (!device.Initiate())
        {
            device.Dispose();
            return 1;
        }
        device.ServoON(0, 1);
        device.AbsMove(0, double.Parse(args[0]));
        Console.WriteLine("Axis 0 position: " + device.GetPosition(0));
        Application.Run((Form)device.GetSetupForm());
        device.Dispose();
        return 0;
    }
}
