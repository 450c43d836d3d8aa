/*
 * A factory registered under a fixed COM GUID that builds a new PCI8158 on each CreateInstance
 * call; it holds no state, so Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace DRAVALIN.Device
{
    [Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB")]
    public class PCI8158Creator : UTDeviceCreatorInterface
    {
        public PCI8158Creator() { }

        public void Dispose() { }

        ~PCI8158Creator()
        {
            this.Dispose();
        }

        public UTBaseDevice CreateInstance()
        {
            return new PCI8158();
        }
    }
}
