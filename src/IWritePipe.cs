/*
 * Writing end of a pipe: await a connection, write asynchronously from a buffer, disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

public interface IWritePipe : IDisposable
{
    Task WaitForConnectionAsync(CancellationToken cancellationToken = default);
    Task WriteAsync(byte[] buf, int start, int length, CancellationToken cancellationToken = default);
    void Disconnect();
}
