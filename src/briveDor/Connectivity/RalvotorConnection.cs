/*
 * Holds the TCP and TLS plumbing shared by the server connections. Setup opens a TcpClient to
 * ServerName and ServerPort and wraps it in an SslStream that must authenticate, and subclasses
 * then call SendMessage, which writes one request and reads until a newline arrives. Both objects
 * live in fields, so an instance carries one connection at a time; CloseConnection or Dispose
 * releases them so a later Setup can reconnect.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xamarin.Forms;
using System.Collections;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;

namespace briveDor.Connectivity
{
    public class ConnectionException : Exception
    {
        public ConnectionException() : base("Connection failed.") { }
        public ConnectionException(string msg) : base(msg) { }
        public ConnectionException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}

namespace Ralvotor.Connectivity
{
    public abstract class RalvotorConnection : IDisposable
    {
        protected SslStream sslStream;
        protected TcpClient client;

        protected virtual string ServerName { get { return "connect.example"; } }
        protected virtual int ServerPort { get { return 2424; } }

        /// <summary>
        /// Milliseconds, applied to the stream's read and write timeouts on each SendMessage and to
        /// the probe client in DoesHaveInternetAccess.
        /// </summary>
        public int TimeoutRXTX { get { return 10000; } }

        protected Hashtable certificateErrors = new Hashtable();

        public RalvotorConnection() { }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~RalvotorConnection()
        {
            Dispose(false);
        }
        /// <summary>
        /// Only an explicit Dispose closes the connection; the finalizer path returns at once
        /// without touching the client or stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            if (disposing)
            {
                CloseConnection();
            }
        }

        public virtual void Setup()
        {
            // Existing objects are kept, so calling Setup again on an open connection does
            // nothing.
            if (client == null)
            {
                client = new TcpClient(ServerName, ServerPort);
            }
            if (sslStream == null)
            {
                sslStream = new SslStream(
                client.GetStream(), false,
                new RemoteCertificateValidationCallback(ValidateServerCertificate),
                null);
                // Blocks until the handshake ends. The server certificate is checked against
                // ServerName by ValidateServerCertificate. A failed handshake closes the link, so
                // a later Setup starts afresh.
                try
                {
                    sslStream.AuthenticateAsClient(ServerName);
                }
                catch
                {
                    CloseConnection();
                    throw;
                }
            }
        }

        /// <summary>
        /// Each field is released and nulled only if set, so repeated calls do nothing more; the
        /// null stream then makes subclass methods throw InvalidOperationException.
        /// </summary>
        public void CloseConnection()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
            if (sslStream != null)
            {
                sslStream.Dispose();
                sslStream = null;
            }
        }

        protected static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Only a chain with no policy errors is accepted; a missing server certificate becomes
            // a TimeoutException, and any other error returns false, which makes
            // AuthenticateAsClient fail.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            else if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNotAvailable)
                throw new TimeoutException("The server did not respond with a valid certificate. It is most likely due to the server timing out.");
            else
                return false;
        }

        protected async Task<string> SendMessage(string message)
        {
            try
            {
                byte[] messageBytes = Encoding.UTF8.GetBytes(message);
                string readString = "";
                sslStream.ReadTimeout = TimeoutRXTX;
                sslStream.WriteTimeout = TimeoutRXTX;

                await sslStream.WriteAsync(messageBytes, 0, messageBytes.Length);
                await sslStream.FlushAsync();

                readString = await ReadMessage(sslStream);

                return readString;
            }
            catch (Exception ex)
            {
                // When the outer message does not already contain the inner one, the inner
                // exception is thrown instead; otherwise the original is rethrown unchanged.
                if (ex.InnerException != null)
                    if (!ex.Message.Contains(ex.InnerException.Message))
                        throw ex.InnerException;
                throw; // re-throw the exception
            }
        }

        protected async Task<string> ReadMessage(SslStream sslStream)
        {
            // Read the message sent by the server.
            // The server signals the end of the message with a newline.
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();

            int bytes = -1;
            // One Decoder class for the whole message converts from bytes to UTF8, keeping a
            // character split across two reads
            Decoder decoder = Encoding.UTF8.GetDecoder();
            do
            {
                // A failed read makes t.Result throw inside the continuation, so the awaited task
                // faults and the error reaches SendMessage wrapped in an AggregateException.
                await sslStream.ReadAsync(buffer, 0, buffer.Length)
                    .ContinueWith(t =>
                {
                    bytes = t.Result;

                    char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                    decoder.GetChars(buffer, 0, bytes, chars, 0);
                    messageData.Append(chars);
                });

                // Check for a newline and exit if so.
                if (messageData.ToString().IndexOf("\n") == -1)
                    continue;
                break;
            }
            while (bytes != 0);

            // The returned text keeps the newline and any bytes that arrived after it in the same
            // read.
            return messageData.ToString();
        }

        public string GetOSFriendlyName()
        {
            string os = string.Empty;
            // Friendly OS name
            os = string.Format("{0} {1}", Device.RuntimePlatform, Build.VERSION.Release);
            return os;
        }

        public string GetUDID()
        {
            // Picks the first interface that is up and has a non-empty hardware address, given as
            // hex digits without separators; with none, macAddress is null and ToString throws.
            PhysicalAddress macAddress = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                                          where nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().ToString() != ""
                                          select nic.GetPhysicalAddress()).FirstOrDefault();
            string udid = macAddress.ToString();

            return udid;
        }

        public virtual string AccessLevelToString(int accessLevel)
        {
            // Levels 0 to 4 have names; any other value, negatives included, maps to "Unknown".
            switch(accessLevel)
            {
                case 0:
                    return "Invalid";
                case 1:
                    return "'User Level 1'";
                case 2:
                    return "'User Level 2'";
                case 3:
                    return "'User Level 3'";
                case 4:
                    return "'User Level 4'";
                default:
                    return "Unknown";
            }
        }

        public bool DoesHaveInternetAccess()
        {
            try
            {
                // Uses a separate local TcpClient and leaves the fields untouched; a successful
                // connect alone gives true, and any exception, such as a failed lookup or refused
                // connection, gives false.
                using (TcpClient client = new TcpClient(ServerName, ServerPort))
                {
                    client.ReceiveTimeout = TimeoutRXTX;
                    client.SendTimeout = TimeoutRXTX;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
