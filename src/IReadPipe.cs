/*
 * Reading end of a pipe: await a connection, read asynchronously into a buffer, disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

public interface IReadPipe : IDisposable
{
    Task WaitForConnectionAsync(CancellationToken cancellationToken = default);
    Task<int> ReadAsync(byte[] buf, int start, int length, CancellationToken cancellationToken = default);
    void Disconnect();
}
