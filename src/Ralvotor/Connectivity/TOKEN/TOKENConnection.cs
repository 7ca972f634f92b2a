/*
 * Requests key data for a serial and product ID from the TOKEN server over the base class's TLS
 * stream.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

namespace Ralvotor.Connectivity.TOKEN
{
    public class TOKENConnection : RalvotorConnection
    {
        protected override string ServerName { get { return "token.connect.example"; } }

        public TOKENConnection() { }

        public async Task<string[]> GetRijndaelKeyData(string cnSerial, uint productID)
        {
            if (sslStream == null)
                throw new InvalidOperationException();

            string response = await SendMessage(string.Format("$PRODID,{0},{1}\n", cnSerial, productID));

            if (!response.StartsWith("$EXPIRATION,"))
            {
                // A refused request returns a one-element message array on a device limit,
                // otherwise null.
                if(response.Contains("Device limit"))
                    return new string[] { "Device limit exceeded" };
                return null;
            }

            string b64KeyData = response.Split(',', '\n')[1];
            // Example: "$EXPIRATION,a,b,c,d\n" splits into "$EXPIRATION", a, b, c, d and "", so
            // the four fields after the tag are returned.
            return response.Split(',', '\n').Skip(1).Take(4).ToArray<string>();
        }
    }
}
