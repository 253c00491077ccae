// Stand-in for the server on the target PC: it checks tokens and signatures and answers as that
// server does, and only prints what the PC would do.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace Server_Stub
{
    /// <summary>
    /// Answers UDP datagrams on the loopback port named by the first argument, one at a time. A
    /// client first fetches a one-time token, then sends the command, that token and an uppercase
    /// hex HMAC-SHA256 of command plus token keyed by the password. EXIT ends the loop after its
    /// reply is sent.
    /// </summary>
    class Server
    {
        static string password = "";
        static HashSet<string> tokens = new HashSet<string>();
        static bool running = true;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            if (args.Length > 1)
            {
                password = args[1];
            }

            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                Console.WriteLine("Listening on 127.0.0.1:" + port);
                while (running)
                {
                    IPEndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                    string request = Encoding.UTF8.GetString(server.Receive(ref remoteEp));

                    // Every reply goes back to the endpoint that sent the request
                    byte[] data = Encoding.UTF8.GetBytes(Handle(request));
                    server.Send(data, data.Length, remoteEp);
                }
            }
        }

        static string Handle(string request)
        {
            if (request == "GET_TOKEN")
            {
                string newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                tokens.Add(newToken);
                return "TOKEN:" + newToken;
            }

            // Format: COMMAND|TOKEN|SIGNATURE, split at the last two '|' as a message may hold '|'
            int signatureAt = request.LastIndexOf('|');
            int tokenAt = signatureAt > 0 ? request.LastIndexOf('|', signatureAt - 1) : -1;
            if (tokenAt < 0)
            {
                return "ERROR: Bad request";
            }

            string command = request.Substring(0, tokenAt);
            string token = request.Substring(tokenAt + 1, signatureAt - tokenAt - 1);

            // Each token is used once, for replay protection
            if (!tokens.Remove(token))
            {
                return "ERROR: Unknown or used token";
            }

            if (request.Substring(signatureAt + 1) != ComputeHmac(password, command + token))
            {
                return "ERROR: Bad signature";
            }

            switch (command)
            {
                case "SHUTDOWN":
                case "RESTART":
                case "LOCK":
                case "SLEEP":
                case "HIBERNATE":
                case "LOGOFF":
                    Console.WriteLine("The PC would now do: " + command);
                    return "OK: " + command;
                case "EXIT":
                    running = false;
                    return "OK: EXIT";
            }

            if (command.StartsWith("MESSAGE:"))
            {
                Console.WriteLine("Message: " + command.Substring(8));
                return "OK: MESSAGE";
            }

            // An empty new password removes it
            if (command.StartsWith("CHANGEPASS:"))
            {
                password = command.Substring(11);
                return password == "" ? "OK: Password removed" : "OK: Password changed";
            }

            return "ERROR: Unknown command " + command;
        }

        static string ComputeHmac(string key, string data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }
}
