/*
 * Logs a user in to the DAD server and then asks it for a product access level, over the base
 * class's TLS stream, which Setup must have opened first or each method throws
 * InvalidOperationException. ValidateCredentials trades the email for a salt, sends the salted
 * hash and returns that hash on success, and GetProductAccessLevel takes it and disposes the
 * stream when done.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Android.OS;
using System.Net.NetworkInformation;
using System.Linq;

namespace Ralvotor.Connectivity.DAD
{
    public class InvalidCredentialException : Exception
    {
        public InvalidCredentialException() : base("Invalid credentials") { }
    }

    public class DADConnection : RalvotorConnection
    {
        protected override string ServerName { get { return "dads.connect.example"; } }

        /// <summary>
        /// Reset at the start of every ValidateCredentials call and set only from a parsed
        /// $AUTHENTICATED reply.
        /// </summary>
        bool userDidLogin = false;

        public DADConnection() { }

        public async Task<string> ValidateCredentials(string email, string password, bool isHash)
        {
            if (sslStream == null)
                throw new InvalidOperationException();

            userDidLogin = false;

            string response = await SendMessage(string.Format("$USER,{0}\n", email));

            if (!response.StartsWith("$SALT,"))
            {
                return string.Empty;
            }

            // Example: "$SALT,abc\n" splits on both commas and newlines into "$SALT", "abc" and
            // "", so the salt is "abc" without the newline.
            string salt = response.Split(',', '\n')[1];
            string passwordHash;

            // With isHash true the password is sent as given, so a hash returned earlier can log
            // in again.
            if (!isHash)
                passwordHash = ComputeHash(password, salt);
            else
                passwordHash = password;

            response = await SendMessage(string.Format("$CREDENTIALS,{0}\n", passwordHash));

            if (!response.StartsWith("$AUTHENTICATED,"))
            {
                return string.Empty;
            }

            bool credentialsValidated;

            // Only commas split here, so "true\n" reaches bool.TryParse, which ignores surrounding
            // white space; an unparsable value leaves userDidLogin false.
            if(bool.TryParse(response.Split(',')[1], out credentialsValidated))
                userDidLogin = credentialsValidated;

            return userDidLogin ? passwordHash : string.Empty;
        }

        public async Task<int> GetProductAccessLevel(string productType, string hashedPassword)
        {
            if (sslStream == null)
                throw new InvalidOperationException();

            if (hashedPassword == string.Empty)
                throw new InvalidCredentialException();

            // The using block disposes the stream on return, so no further messages go over it
            // until the connection is closed and set up again.
            using (sslStream)
            {
                string deviceHash = GetUDID();
                string osName = GetOSFriendlyName();

                string response = await SendMessage(string.Format("$PRODUCT,{0},{1},{2}\n", deviceHash, osName, productType));

                if (!response.StartsWith("$ACCESS,"))
                {
                    // A refused request returns -1 when the reply mentions the device limit and 0
                    // otherwise.
                    if (response.Contains("Device limit"))
                        return -1;
                    return 0;
                }

                int accessLevel;
                // Example: "$ACCESS,3\n" gives 3, as int.TryParse allows trailing white space; a
                // failed parse leaves 0, which maps to "Invalid".
                bool parseSuccessful = int.TryParse(response.Split(',')[1], out accessLevel);
                return accessLevel;
            }
        }

        public async Task<bool> SendDataSetToDB(string dataSet)
        {
            if (sslStream == null)
                throw new InvalidOperationException();

            try
            {
                string response = await SendMessage(dataSet);
                // True only for an exact "$ACK\n" reply; any exception from sending or reading
                // yields false.
                return response == "$ACK\n";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string ComputeHash(string password, string salt)
        {
            string toHash = password + salt;

            byte[] passInfo = Encoding.UTF8.GetBytes(toHash);
            HashAlgorithm hash = new SHA512Managed();

            // SHA-512 of the UTF-8 bytes of the password followed by the salt; the 64-byte digest
            // becomes an 88-character Base64 string.
            byte[] hashRaw = hash.ComputeHash(passInfo);
            return Convert.ToBase64String(hashRaw);
        }

        public override string AccessLevelToString(int accessLevel)
        {
            switch (accessLevel)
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
    }
}
