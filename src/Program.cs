/*
 * Command-line entry point that checks its arguments, builds Computer, User and Meta snapshots,
 * serializes them to JSON and POSTs them with a Token header. The talroza flag picks the mode: the
 * token either comes from a second argument or is chosen from the first three octets of the local
 * IPv4 address. Main returns 1 on bad input or an unknown network, and 0 otherwise, because
 * ApiPost logs and swallows its own errors.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalneVan
{
    class Program
    {
        /// <summary>
        /// When false, two arguments are required and the token comes from the command line; when
        /// true, the token comes from the network table below.
        /// </summary>
        private static readonly bool talroza = false;

        /// <summary>
        /// The environment variable, when set, replaces the built-in endpoint; ?? falls back only
        /// when the variable is absent.
        /// </summary>
        private static readonly string postUrl = System.Environment.GetEnvironmentVariable("ZALNEVAN_POST_URL") ?? "https://www.veltenor.example/ad";


        static int Main(string[] args)
        {
            Meta meta = new Meta();
            string uso;

            if (talroza == false)
            {
                Logger.Log("Iniciando BriraRen versao " + meta.MyVersion + " arquivo " + meta.MyFile);
                uso = "Uso: " + AppDomain.CurrentDomain.FriendlyName + " { logon | logoff | startup | shutdown } { token }";

                // Both the operation and the token are required; any extra arguments are ignored.
                if (args.Length < 2)
                {
                    Logger.Log("Erro: nao foram informados 2 parametros.");
                    Logger.Log(uso);
                    return 1;
                }
            }
            else
            {
                Logger.Log("Iniciando ZalneVan versao " + meta.MyVersion + " arquivo " + meta.MyFile);
                uso = "Uso: " + AppDomain.CurrentDomain.FriendlyName + " { logon | logoff | startup | shutdown }";

                if (args.Length<1)
                {
                    Logger.Log("Erro: nao foi informado parametro.");
                    Logger.Log(uso);
                    return 1;
                }
            }

            if (!string.Equals(args[0], "logon", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(args[0], "logoff", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(args[0], "startup", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(args[0], "shutdown", StringComparison.OrdinalIgnoreCase)
                )
            {
                Logger.Log("Erro: primeiro parametro nao e uma operacao valida: '" + args[0] + "'");
                Logger.Log(uso);
                return 1;
            }

            string operation = args[0].ToLower();
            string token;


            // Both snapshots are built before the token is checked, so their log output appears
            // even when the token is then rejected.
            Computer thisComputer = new Computer(operation);
            User thisUser = new User();

            if (talroza == false)
            {
                // The token must be exactly 32 ASCII letters or digits. A 32-character hex string
                // passes; 31 characters, or any '-', fails.
                if (!(Regex.IsMatch(args[1], @"^[a-zA-Z0-9]+$") && args[1].Length == 32))
                {
                    Logger.Log("Erro: segundo parametro nao e um token valido: '" + args[1] + "'");
                    Logger.Log(uso);
                    return 1;
                }
                token = args[1];
            }
            else
            {
                string myip = Regex.Replace(thisComputer.NetIfIpAddresses["Address"], "([0-9]+).([0-9]+).([0-9]+).([0-9]+)", "$1.$2.$3");

                // Some prefixes share a token, such as 192.168.40 and 192.168.41. A prefix missing
                // from the table is logged and ends the run with 1 before anything is sent.
                switch (myip)
                {
                    case "192.168.0":
                        token = "TOKEN_PLACEHOLDER_01";
                        break;
                    case "192.168.2":
                        token = "TOKEN_PLACEHOLDER_02";
                        break;
                    case "192.168.4":
                        token = "TOKEN_PLACEHOLDER_03";
                        break;
                    case "192.168.5":
                        token = "TOKEN_PLACEHOLDER_04";
                        break;
                    case "192.168.40":
                        token = "TOKEN_PLACEHOLDER_05";
                        break;
                    case "192.168.41":
                        token = "TOKEN_PLACEHOLDER_05";
                        break;
                    case "192.168.42":
                        token = "TOKEN_PLACEHOLDER_06";
                        break;
                    case "192.168.43":
                        token = "TOKEN_PLACEHOLDER_06";
                        break;
                    case "192.168.44":
                        token = "TOKEN_PLACEHOLDER_04";
                        break;
                    case "192.168.45":
                        token = "TOKEN_PLACEHOLDER_04";
                        break;
                    case "192.168.9":
                        token = "TOKEN_PLACEHOLDER_07";
                        break;
                    case "192.168.10":
                        token = "TOKEN_PLACEHOLDER_08";
                        break;
                    case "192.168.20":
                        token = "TOKEN_PLACEHOLDER_09";
                        break;
                    case "192.168.21":
                        token = "TOKEN_PLACEHOLDER_10";
                        break;
                    case "192.168.22":
                        token = "TOKEN_PLACEHOLDER_11";
                        break;
                    case "192.168.23":
                        token = "TOKEN_PLACEHOLDER_12";
                        break;
                    case "192.168.25":
                        token = "TOKEN_PLACEHOLDER_13";
                        break;
                    case "192.168.26":
                        token = "TOKEN_PLACEHOLDER_14";
                        break;
                    case "192.168.47":
                        token = "TOKEN_PLACEHOLDER_15";
                        break;
                    case "192.168.48":
                        token = "TOKEN_PLACEHOLDER_16";
                        break;
                    case "192.168.49":
                        token = "TOKEN_PLACEHOLDER_17";
                        break;
                    case "192.168.62":
                        token = "TOKEN_PLACEHOLDER_18";
                        break;
                    case "192.168.89":
                        token = "TOKEN_PLACEHOLDER_19";
                        break;
                    case "192.168.11":
                        token = "TOKEN_PLACEHOLDER_20";
                        break;
                    case "192.168.12":
                        token = "TOKEN_PLACEHOLDER_21";
                        break;
                    case "192.168.13":
                        token = "TOKEN_PLACEHOLDER_22";
                        break;
                    case "192.168.15":
                        token = "TOKEN_PLACEHOLDER_23";
                        break;
                    case "192.168.91":
                        token = "TOKEN_PLACEHOLDER_24";
                        break;
                    default:
                        Logger.Log("Erro: rede desconhecida: " + myip);
                        return 1;
                }
            }

            // The token lives in Meta, so it travels in the JSON body as well as in the request
            // header.
            meta.Token = token;

            AgentReport<Computer, User, Meta> thisReport = new AgentReport<Computer, User, Meta>(thisComputer, thisUser, meta);
            string jsonData = new JavaScriptSerializer().Serialize(thisReport);
            // Every occurrence of the token in the logged JSON is replaced by asterisks. The body
            // actually posted still contains it.
            Logger.Log(string.IsNullOrEmpty(token) ? jsonData : jsonData.Replace(token, "********"));

            ApiPost(postUrl, token, jsonData);

            return 0;
        }

        private static void IpconfigAll()
        {
            Process proc = new Process();
            proc.StartInfo.FileName = "cmd.exe";
            proc.StartInfo.Arguments = "/C ipconfig /all";
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            Logger.Log(output);
        }

        /// <summary>
        /// Sends the JSON as UTF-8 with a Token header. ContentLength is the byte count, not the
        /// character count; for example, "ã" counts as 2. Any failure is logged and not rethrown,
        /// including a non-success status, which GetResponse raises as WebException.
        /// </summary>
        private static void ApiPost(string postUrl, string token, string postData)
        {
            try
            {
                // Make the request
                WebRequest request = WebRequest.Create(postUrl);
                request.Headers.Add("Token", token);
                request.Method = "POST";
                byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                request.ContentType = "application/json";
                request.ContentLength = postBytes.Length;
                Stream requestStream = request.GetRequestStream();

                // Send the POST data we set above
                using (requestStream)
                {
                    // The body must be written and its stream closed before GetResponse, which
                    // completes the request and waits for the reply.
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                // Get a response
                using (var response = request.GetResponse())
                {
                    Logger.Log("HTTP Response Status: " + ((HttpWebResponse)response).StatusCode + " " + ((HttpWebResponse)response).StatusDescription);

                    // Get the response stream
                    Stream responseStream = response.GetResponseStream();
                    StreamReader responseReader = new StreamReader(responseStream);
                    string responseData = responseReader.ReadToEnd();
                    Logger.Log("HTTP Response Content: " + responseData);

                    responseReader.Close();
                    responseStream.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("Exception caught: {0}", e));
            }
        }
    }
}
