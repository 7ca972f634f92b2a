// Stand-in for the dealer server (DAD, dads.connect.example) and the licence server (TOKEN,
// token.connect.example) that Ralvotor.Connectivity.DAD.DADConnection and
// Ralvotor.Connectivity.TOKEN.TOKENConnection talk to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Server
{
    /// <summary>
    /// One TLS server on 127.0.0.1:2424 answering newline-framed requests. The host name the client
    /// asked for in the handshake (SNI) picks the server: dads.connect.example is DAD,
    /// token.connect.example is TOKEN.
    /// </summary>
    public class DealerServer
    {
        public const string DadHost = "dads.connect.example";
        public const string TokenHost = "token.connect.example";
        public const int Port = 2424;

        class Account
        {
            public string Password;
            public string Level;
            public string Salt;
        }

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly string datasetsFile;
        readonly object fileLock = new object();
        X509Certificate2 certificate;
        TcpListener listener;
        CancellationTokenSource stop;

        /// <summary>
        /// Each account is "email:password:level"; every account gets a random salt here.
        /// </summary>
        public DealerServer(IEnumerable<string> accounts, string datasetsFile)
        {
            foreach (string text in accounts)
            {
                int first = text.IndexOf(':');
                int last = text.LastIndexOf(':');
                if (first <= 0 || last == first)
                    throw new ArgumentException("Account must be email:password:level: " + text);
                this.accounts[text.Substring(0, first)] = new Account
                {
                    Password = text.Substring(first + 1, last - first - 1),
                    Level = text.Substring(last + 1),
                    Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
                };
            }
            this.datasetsFile = datasetsFile;
        }

        /// <summary>
        /// Makes a self-signed certificate for both host names (once: a restart keeps it, so clients
        /// that trust it go on trusting it), listens on 127.0.0.1:2424 and then writes the certificate
        /// (PEM, no key) to certPemPath.
        /// </summary>
        public void Start(string certPemPath)
        {
            certificate ??= CreateCertificate();
            stop = new CancellationTokenSource();
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            File.WriteAllText(certPemPath, certificate.ExportCertificatePem() + "\n");
            _ = AcceptLoop(listener, stop.Token);
        }

        public void Stop()
        {
            stop?.Cancel();
            listener?.Stop();
            listener = null;
        }

        static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + DadHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(DadHost);
                names.AddDnsName(TokenHost);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
            }
        }

        async Task AcceptLoop(TcpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client, token));
            }
        }

        /// <summary>
        /// Runs one connection until the client closes it; any failure just ends the connection.
        /// </summary>
        async Task Serve(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                try
                {
                    using (var ssl = new SslStream(client.GetStream(), false))
                    {
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, token);
                        string host = ssl.TargetHostName;
                        if (host != DadHost && host != TokenHost)
                            return;

                        var reader = new StreamReader(ssl, new UTF8Encoding(false));
                        Account user = null;
                        bool authenticated = false;
                        string line;
                        while ((line = await reader.ReadLineAsync(token)) != null)
                        {
                            string reply;
                            if (host == TokenHost)
                                reply = "$ERROR,Licence refused";
                            else
                                reply = AnswerDad(line, ref user, ref authenticated);
                            byte[] bytes = Encoding.UTF8.GetBytes(reply + "\n");
                            await ssl.WriteAsync(bytes, 0, bytes.Length, token);
                            await ssl.FlushAsync(token);
                        }
                    }
                }
                catch (Exception)
                {
                    // Early close, failed handshake or Stop.
                }
            }
        }

        string AnswerDad(string line, ref Account user, ref bool authenticated)
        {
            string[] fields = line.Split(',');
            switch (fields[0])
            {
                case "$USER":
                    authenticated = false;
                    Account account;
                    user = fields.Length > 1 && accounts.TryGetValue(fields[1], out account) ? account : null;
                    return user != null ? "$SALT," + user.Salt : "$ERROR,Unknown user";
                case "$CREDENTIALS":
                    authenticated = user != null && fields.Length > 1 && fields[1] == Hash(user.Password, user.Salt);
                    return "$AUTHENTICATED," + (authenticated ? "true" : "false");
                case "$PRODUCT":
                    return authenticated ? "$ACCESS," + user.Level : "$ERROR,Not authenticated";
                case "$DATASET":
                    lock (fileLock)
                    {
                        File.AppendAllText(datasetsFile, line + "\n");
                    }
                    return "$ACK";
                default:
                    return "$ERROR,Unknown request";
            }
        }

        /// <summary>
        /// Base64 of SHA-512 over UTF-8 of password followed by salt, as DADConnection.ComputeHash.
        /// </summary>
        static string Hash(string password, string salt)
        {
            return Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(password + salt)));
        }
    }
}
