// Plain stand-in for the nine-axis acquisition of a standalone device, which the program's files
// name but do not hold: UpdateSerial only awaits the request of the device's nine-axis
// functionality and, 500 ms later, the read of the value the device gave. No request, parameter
// or reply of it is in the protocol the files use, and nothing reads what it gets, so here both
// steps end at once.
using System.Threading.Tasks;

namespace EvteMex
{
    public static class NineAxisAcquisition
    {
        public static Task getNineEulerOnlyProductID()
        {
            return Task.CompletedTask;
        }

        public static Task getNineEulerAngleOnly()
        {
            return Task.CompletedTask;
        }
    }
}
