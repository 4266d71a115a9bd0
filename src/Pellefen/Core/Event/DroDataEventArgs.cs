/*
 * Carries one status snapshot to NewDroData handlers; they cannot replace it.
 */
namespace Pellefen.Core;

public class DroDataEventArgs : EventArgs
{
    public DroData DroData { get; private set; }

    public DroDataEventArgs(DroData droData)
    {
        DroData = droData;
    }
}
