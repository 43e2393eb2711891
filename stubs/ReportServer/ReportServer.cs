// Stand-in for the report API that ZalneVan posts to: listens on the prefix given (127.0.0.1 only),
// accepts the one token given and appends each report it accepts as one line to the file given.
// Usage: ReportServer.exe <prefix> <token> <file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalneVan.Stubs
{
    class ReportServer
    {
        static void Main(string[] args)
        {
            string prefix = args[0], token = args[1], file = args[2];
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Ouvindo em " + prefix);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                string answer;
                if (context.Request.Headers["Token"] != token)
                {
                    status = 401;
                    answer = "Token invalido";
                }
                else
                {
                    try
                    {
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        var report = serializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(body);
                        answer = string.Format("Registrado: {0} de {1} em {2}",
                            report["Computer"]["Operation"], report["User"]["Username"], report["Computer"]["Computername"]);
                        File.AppendAllText(file, serializer.Serialize(report) + Environment.NewLine);
                        status = 200;
                    }
                    catch (Exception e)
                    {
                        status = 400;
                        answer = "Relatorio invalido: " + e.Message;
                    }
                }

                byte[] answerBytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(answerBytes, 0, answerBytes.Length);
                context.Response.Close();
            }
        }
    }
}
