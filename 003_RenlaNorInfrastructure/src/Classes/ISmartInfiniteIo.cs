/*
 * Disposable contract that reads into and writes from caller-supplied byte buffers.
 */
namespace RenlaNor.Infrastructure.Classes
{
    internal interface ISmartInfiniteIo : IDisposable
    {
        int Read(byte[] buffer);
        void Write(byte[] buffer);
    }
}
