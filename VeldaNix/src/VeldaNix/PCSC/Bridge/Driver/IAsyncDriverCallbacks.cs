namespace VeldaNix.PCSC.Bridge.Driver
{
    /// <summary>
    /// What a driver channel reports: a message received on a slot, or the driver gone.
    /// </summary>
    public interface IAsyncDriverCallbacks
    {
        void OnDriverDisconnected();

        void OnDriverRecv(byte slot, byte[] buffer);
    }
}
