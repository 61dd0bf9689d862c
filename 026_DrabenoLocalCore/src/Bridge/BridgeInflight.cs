/*
 * Tracks one bridged request: an optional Pipe that carries the request body from incoming chunks
 * to the local HTTP call, and a cancellation source linked to the session token. AcceptChunk feeds
 * the pipe and enforces the byte cap. Abort and CancelFromCloud complete the pipe with an error
 * and cancel the token. The pipe-completing paths run under one lock and set _bodyCompleted, so
 * the writer is completed at most once.
 */
using System.Buffers;
using System.IO.Pipelines;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Köprü üzerinden yürüyen tek bir isteğin gövde borusu ve iptal durumu.</summary>
internal sealed class BridgeInflight : IDisposable
{
    private readonly long _maxBodyBytes;
    /// <summary>
    /// Running total of body bytes accepted, compared against _maxBodyBytes.
    /// </summary>
    private long _received;
    /// <summary>
    /// Set once the pipe writer is completed, or from the start when there is no body; later chunks
    /// and aborts then skip the pipe.
    /// </summary>
    private bool _bodyCompleted;
    private readonly object _lock = new();

    public BridgeInflight(string id, bool hasBody, long maxBodyBytes, CancellationToken sessionToken)
    {
        Id = id;
        _maxBodyBytes = maxBodyBytes;
        // Linked to the session token, so the session ending also cancels this request.
        Cancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        Body = hasBody
            ? new Pipe(new PipeOptions(pauseWriterThreshold: 0, resumeWriterThreshold: 0))
            : null;
        if (!hasBody)
        {
            _bodyCompleted = true;
        }
    }

    public string Id { get; }

    public Pipe? Body { get; }

    public CancellationTokenSource Cancellation { get; }

    public bool BodyTooLarge { get; private set; }

    public bool CancelledByCloud { get; private set; }

    /// <summary>Buluttan gelen bir gövde parçasını boruya yazar; üst sınır aşılırsa isteği keser.</summary>
    public void AcceptChunk(byte[]? chunk, bool last)
    {
        lock (_lock)
        {
            // Chunks that arrive after overflow, abort or the last chunk are silently ignored.
            if (Body == null || _bodyCompleted)
            {
                return;
            }

            if (chunk != null && chunk.Length > 0)
            {
                _received += chunk.Length;
                // Example: with a cap of 10, chunks of 6 and 6 give 12 > 10 and trip the limit. A
                // total exactly equal to the cap passes.
                if (_received > _maxBodyBytes)
                {
                    BodyTooLarge = true;
                    _bodyCompleted = true;
                    // Cancels the token before failing the reader, so the local send is aborted
                    // and FailAsync later sees BodyTooLarge.
                    CancelQuietly();
                    Body.Writer.Complete(new IOException("Köprü istek gövdesi üst sınırı aşıldı."));
                    return;
                }

                Body.Writer.Write(new ReadOnlySpan<byte>(chunk));
                // The flush is started but not awaited, which keeps AcceptChunk synchronous inside
                // the lock.
                _ = Body.Writer.FlushAsync();
            }

            if (last)
            {
                _bodyCompleted = true;
                // Completing without an exception gives the reader a normal end of stream.
                Body.Writer.Complete();
            }
        }
    }

    public void CancelFromCloud()
    {
        // The flag is set before Abort, so ForwardAsync's exception filter sees it when the
        // cancellation surfaces.
        CancelledByCloud = true;
        Abort();
    }

    public void Abort()
    {
        lock (_lock)
        {
            if (Body != null && !_bodyCompleted)
            {
                _bodyCompleted = true;
                Body.Writer.Complete(new OperationCanceledException("Köprü isteği iptal edildi."));
            }

            CancelQuietly();
        }
    }

    private void CancelQuietly()
    {
        try
        {
            // ObjectDisposedException is swallowed because Dispose may already have disposed the
            // source.
            Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Disposal is taken under the lock so it cannot interleave with AcceptChunk or Abort.
            Cancellation.Dispose();
        }
    }
}
