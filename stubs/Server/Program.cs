// Stand-in for the dealer server (DAD) and the licence server (TOKEN): command-line start of
// DealerServer.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stubs.Server
{
    public static class Program
    {
        /// <summary>
        /// Server --cert FILE --datasets FILE [email:password:level ...]; runs until killed or Ctrl-C.
        /// </summary>
        public static int Main(string[] args)
        {
            string cert = null;
            string datasets = null;
            var accounts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--cert" && i + 1 < args.Length)
                    cert = args[++i];
                else if (args[i] == "--datasets" && i + 1 < args.Length)
                    datasets = args[++i];
                else
                    accounts.Add(args[i]);
            }
            if (cert == null || datasets == null)
            {
                Console.Error.WriteLine("usage: Server --cert FILE --datasets FILE [email:password:level ...]");
                return 2;
            }

            var server = new DealerServer(accounts, datasets);
            server.Start(cert);
            Console.WriteLine("Listening on 127.0.0.1:{0} for {1} and {2}", DealerServer.Port, DealerServer.DadHost, DealerServer.TokenHost);

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
