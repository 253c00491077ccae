using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace NetSleep_Client_CLI
{
    class Program
    {
        static void Main(string[] args)
        {
            // Three arguments run without a password and a fourth supplies one; any other count
            // prints usage and exits.
            if (args == null || (args.Length != 3 && args.Length != 4))
            {
                Console.WriteLine("NetSleep Client CLI Windows v1.3.0 - Copyright (c) 2026 Example Software | example-software.example | Coded By: John Doe");
                Console.WriteLine("Usage: IP, Port, Command, Password (if you have)");
                Console.WriteLine("Command list: SHUTDOWN, RESTART, LOCK, SLEEP, HIBERNATE, LOGOFF, EXIT, REMOVEPASS, CHANGEPASS:newpassword, MESSAGE:messagetosend");
                return;
            }

            Console.WriteLine("NetSleep Client CLI Windows v1.3.0 - Copyright (c) 2026 Example Software | example-software.example | Coded By: John Doe");
            string password = "";
            string targetHost = args[0];
            string command = args[2];

            if (args.Length == 4)
            {
                password = args[3];
            }

            try
            {
                int port = int.Parse(args[1]);

                // One socket serves both exchanges, so both replies arrive on the local port that
                // the first send bound.
                using (UdpClient client = new UdpClient())
                {
                    // Set timeout for receiving token
                    client.Client.ReceiveTimeout = 5000;
                    client.Client.SendTimeout = 5000;

                    // Get token from server
                    string tokenRequest = "GET_TOKEN";
                    byte[] tokenReqData = Encoding.UTF8.GetBytes(tokenRequest);
                    client.Send(tokenReqData, tokenReqData.Length, targetHost, port);

                    IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                    byte[] tokenRespData = client.Receive(ref remoteEp);
                    string tokenResp = Encoding.UTF8.GetString(tokenRespData);

                    if (!tokenResp.StartsWith("TOKEN:"))
                    {
                        Console.WriteLine("Token grab failure: " + tokenResp);
                        return;
                    }

                    // This strips the six-character "TOKEN:" prefix, so "TOKEN:ab12" gives "ab12".
                    string token = tokenResp.Substring(6);

                    // Removing the password is sent as a change to an empty password
                    if (command.Equals("REMOVEPASS", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only REMOVEPASS itself, in any letter case, is sent as this, so a
                        // MESSAGE that contains the word is sent as it is.
                        command = "CHANGEPASS:";
                    }

                    // Sign message using client password with token for replay protection
                    string signature = ComputeHmac(password, command + token);

                    // Format: COMMAND|TOKEN|SIGNATURE
                    string finalMessage = command + "|" + token + "|" + signature;

                    // The signature covers command and token joined with no separator, while the
                    // wire format adds '|' between the parts.
                    byte[] data = Encoding.UTF8.GetBytes(finalMessage);
                    client.Send(data, data.Length, targetHost, port);

                    // Wait for server response
                    byte[] responseData = client.Receive(ref remoteEp);
                    string response = Encoding.UTF8.GetString(responseData);
                    Console.WriteLine("Server Response: " + response);
                }
            }
            catch (Exception ex)
            {
                // A port that is no number, receive timeouts after 5 seconds and socket errors
                // end here, and nothing is retried.
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        static string ComputeHmac(string key, string data)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(dataBytes);
                // This is uppercase hex with the dashes removed, 64 characters for the 32-byte
                // hash.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
