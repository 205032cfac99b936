using System;
using System.IO;
using System.Text;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage
{
    /// <summary>
    /// One call over a pipe, in frames of a kind byte and a text. The client sends the request;
    /// the server may ask progress and heartbeat questions, each answered by the client, and ends
    /// with the response.
    /// </summary>
    internal sealed class RpcConnection : IDisposable
    {
        private readonly Stream _pipe;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        private bool _cancelled;

        public RpcConnection(Stream pipe)
        {
            _pipe = pipe;
            _reader = new BinaryReader(pipe, Encoding.UTF8, true);
            _writer = new BinaryWriter(pipe, Encoding.UTF8, true);
        }

        public enum FrameKind : byte
        {
            Request,
            Response,
            Progress,
            HeartBeat,
            Answer
        }

        public void Write(FrameKind kind, string text)
        {
            _writer.Write((byte)kind);
            _writer.Write(text ?? string.Empty);
            _writer.Flush();
        }

        /// <summary>
        /// False once the other side has closed the pipe.
        /// </summary>
        public bool TryRead(out FrameKind kind, out string text)
        {
            try
            {
                kind = (FrameKind)_reader.ReadByte();
                text = _reader.ReadString();
                return true;
            }
            catch (EndOfStreamException)
            {
                kind = FrameKind.Response;
                text = null;
                return false;
            }
        }

        /// <summary>
        /// Server side: asks the client and waits for its answer. A client that has gone, or has
        /// cancelled this call before, answers Cancel.
        /// </summary>
        public RpcCallbackResult Ask(FrameKind kind, string text)
        {
            lock (this)
            {
                if (_cancelled)
                {
                    return RpcCallbackResult.Cancel;
                }
                try
                {
                    Write(kind, text);
                    if (TryRead(out var answerKind, out var answer) && answerKind == FrameKind.Answer
                        && int.TryParse(answer, out var result))
                    {
                        _cancelled = result != (int)RpcCallbackResult.Continue;
                        return (RpcCallbackResult)result;
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
                catch (ObjectDisposedException)
                {
                    // The call has ended.
                }
                _cancelled = true;
                return RpcCallbackResult.Cancel;
            }
        }

        /// <summary>
        /// The reader and writer leave the pipe open and buffer nothing; disposing the writer
        /// would flush a pipe whose client may have gone.
        /// </summary>
        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
