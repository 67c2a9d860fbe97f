// A small working replacement of the Tcp.NET.Client library (and the PHS.Networking types it
// uses), which NuGet here does not serve. It holds only the members that WelteMex calls: a TCP
// client whose messages are framed by an end-of-line string.
using System.Net.Sockets;
using System.Text;
using PHS.Networking.Enums;
using Tcp.NET.Client.Events.Args;
using Tcp.NET.Client.Models;

namespace PHS.Networking.Enums
{
    public enum MessageEventType { Receive }

    public enum ConnectionEventType { Connected, Disconnected }
}

namespace Tcp.NET.Client.Models
{
    /// <summary>
    /// Where to connect and how messages end. Only host, port and end of line are used here.
    /// </summary>
    public class ParamsTcpClient
    {
        /// <summary>
        /// isSsl and the other extra arguments are dropped, so with isSsl true this client still
        /// speaks plain TCP, where the library would open TLS.
        /// </summary>
        public ParamsTcpClient(string host, int port, string endOfLineCharacters, string token, bool isSsl,
            bool onlyEmitBytes, bool usePingPong, string pingCharacters, string pongCharacters,
            bool useDisconnectBytes, byte[] disconnectBytes)
        {
            Host = host;
            Port = port;
            EndOfLineCharacters = endOfLineCharacters;
        }

        public string Host { get; }
        public int Port { get; }
        public string EndOfLineCharacters { get; }
    }

    /// <summary>
    /// The open connection of a client.
    /// </summary>
    public class ConnectionTcpClient
    {
        public ConnectionTcpClient(TcpClient tcpClient)
        {
            TcpClient = tcpClient;
        }

        public TcpClient TcpClient { get; }
    }
}

namespace Tcp.NET.Client.Events.Args
{
    public class TcpMessageClientEventArgs : EventArgs
    {
        public MessageEventType MessageEventType { get; init; }
        public string Message { get; init; }
    }

    public class TcpConnectionClientEventArgs : EventArgs
    {
        public ConnectionEventType ConnectionEventType { get; init; }
    }

    public class TcpErrorClientEventArgs : EventArgs
    {
        public Exception Exception { get; init; }
    }
}

namespace Tcp.NET.Client
{
    public interface ITcpNETClient : IDisposable
    {
        event EventHandler<TcpMessageClientEventArgs> MessageEvent;
        event EventHandler<TcpConnectionClientEventArgs> ConnectionEvent;
        event EventHandler<TcpErrorClientEventArgs> ErrorEvent;
        bool IsRunning { get; }
        ConnectionTcpClient Connection { get; }
        Task ConnectAsync();
        Task DisconnectAsync();
        Task SendAsync(byte[] message);
    }

    /// <summary>
    /// Connected is raised before any message of that connection; the far end closing raises
    /// Disconnected, a failed read or write raises ErrorEvent. A refused connect throws.
    /// </summary>
    public class TcpNETClient : ITcpNETClient
    {
        private readonly ParamsTcpClient _parameters;
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private ConnectionTcpClient _connection;

        public TcpNETClient(ParamsTcpClient parameters)
        {
            _parameters = parameters;
        }

        public event EventHandler<TcpMessageClientEventArgs> MessageEvent;
        public event EventHandler<TcpConnectionClientEventArgs> ConnectionEvent;
        public event EventHandler<TcpErrorClientEventArgs> ErrorEvent;

        public bool IsRunning => _connection != null;
        public ConnectionTcpClient Connection => _connection;

        public async Task ConnectAsync()
        {
            var tcpClient = new TcpClient();
            try
            {
                await tcpClient.ConnectAsync(_parameters.Host, _parameters.Port);
            }
            catch
            {
                tcpClient.Dispose();
                throw;
            }

            var connection = new ConnectionTcpClient(tcpClient);
            var previous = Interlocked.Exchange(ref _connection, connection);
            previous?.TcpClient.Dispose();
            ConnectionEvent?.Invoke(this, new TcpConnectionClientEventArgs { ConnectionEventType = ConnectionEventType.Connected });
            _ = Task.Run(() => ReceiveAsync(connection));
        }

        public Task DisconnectAsync()
        {
            Close(_connection, null);
            return Task.CompletedTask;
        }

        public async Task SendAsync(byte[] message)
        {
            var connection = _connection ?? throw new InvalidOperationException("Not connected");
            var endOfLine = Encoding.UTF8.GetBytes(_parameters.EndOfLineCharacters);
            var frame = new byte[message.Length + endOfLine.Length];
            message.CopyTo(frame, 0);
            endOfLine.CopyTo(frame, message.Length);
            await _sendLock.WaitAsync();
            try
            {
                await connection.TcpClient.GetStream().WriteAsync(frame);
            }
            catch (Exception e)
            {
                Close(connection, e);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Dispose()
        {
            Close(_connection, null);
        }

        private async Task ReceiveAsync(ConnectionTcpClient connection)
        {
            var endOfLine = _parameters.EndOfLineCharacters;
            var decoder = Encoding.UTF8.GetDecoder();
            var pending = new StringBuilder();
            var bytes = new byte[8192];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            try
            {
                var stream = connection.TcpClient.GetStream();
                int read;
                while ((read = await stream.ReadAsync(bytes)) > 0)
                {
                    pending.Append(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0));
                    var text = pending.ToString();
                    int end;
                    while ((end = text.IndexOf(endOfLine, StringComparison.Ordinal)) >= 0)
                    {
                        var message = text[..end];
                        text = text[(end + endOfLine.Length)..];
                        MessageEvent?.Invoke(this, new TcpMessageClientEventArgs { MessageEventType = MessageEventType.Receive, Message = message });
                    }
                    pending.Clear().Append(text);
                }
                Close(connection, null);
            }
            catch (Exception e)
            {
                Close(connection, e);
            }
        }

        /// <summary>
        /// Only the current connection is closed, and only once; a local close is reported as
        /// Disconnected too.
        /// </summary>
        private void Close(ConnectionTcpClient connection, Exception error)
        {
            if (connection == null || Interlocked.CompareExchange(ref _connection, null, connection) != connection)
                return;
            connection.TcpClient.Dispose();
            if (error != null)
                ErrorEvent?.Invoke(this, new TcpErrorClientEventArgs { Exception = error });
            else
                ConnectionEvent?.Invoke(this, new TcpConnectionClientEventArgs { ConnectionEventType = ConnectionEventType.Disconnected });
        }
    }
}
