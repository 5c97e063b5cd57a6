using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Api;

namespace common_agent
{
    /// <summary>
    /// Token interface describes a simple object that can notify when a message has been communicated to a remote thread
    /// and has responded to it.
    /// This is basically a synchronization object for go routines.
    /// </summary>
    public interface WaitToken
    {
        /// <summary>
        /// Blocks until something gets notification that the message was processed by the remote thread.
        /// An error though is returned if the operation timed out.
        /// </summary>
        /// <param name="timeout">Time to wait for the response</param>

        /// <returns>An ack message if the transaction was completed and no error present.</returns>
        public Task<Ack> Wait(TimeSpan timeout);
    }

    /// <summary>
    /// Token is element that allows agents to Wait for a acknowledge message to arrive from the core.
    /// Thegoroutine that sends the data locks until a response has bee received or an error is forwared.
    /// </summary>
    public class Token : WaitToken
    {
        // channel containing the signal of the response from the core
        private Channel<bool> _completed;

        // if the token is completed this object holds the Ack received
        private Ack _ack;

        // context used to cancel the token wait
        private CancellationTokenSource _ctx;

        /// <summary>
        /// Creates a new token
        /// </summary>
        /// <param name="grpcContext">The gRPC context to cancel the ongoing token request when the gRPC context is cancelled </param>
        public Token(CancellationToken grpcContext)
        {
            _ctx = CancellationTokenSource.CreateLinkedTokenSource(grpcContext);
            _ack = new Ack();
            _completed = Channel.CreateBounded<bool>(1);
        }

        /// <summary>
        /// Blocks until something gets notification that the message was processed by the remote thread.
        /// An error though is returned if the operation timed out.
        /// </summary>
        /// <param name="timeout">Time to wait for the response</param>
        public async Task<Ack> Wait(TimeSpan timeout)
        {
            Task<bool> task = IsComplete();
            if (await Task.WhenAny(task, Task.Delay(timeout, _ctx.Token)) == task)
            {
                // Task completed within timeout.
            }
            else
            {
                // timeout may occurred, notify the rest of the app
                Done(null, Defaults.ErrTimedOut);
            }

            return _ack;
        }

        private async Task<bool> IsComplete() => await _completed.Reader.ReadAsync();

        /// <summary>
        /// Notifies the token that the message has been completed (either with or without error).
        /// </summary>
        /// <param name="ack">The ack message.</param>
        /// <param name="error">The error received by the core.</param>
        public async void Done(Ack ack, Exception error)
        {
            if (_ctx.IsCancellationRequested) return;
            if (error != null)
            {
                _ack.Msg = error.Message;
                if (ack == null || ack.Status == ResponseStatus.ResponseOk ||
                    ack.Status == ResponseStatus.ResponseUnknown)
                {
                    _ack.Status = ResponseStatus.ResponseError;
                }
                else
                {
                    _ack.Status = ack.Status;
                }
            }
            else if (ack != null)
            {
                _ack = ack;
            }

            await _completed.Writer.WriteAsync(true);
            _completed.Writer.Complete();
            _ctx.Cancel();
        }
    }
}
