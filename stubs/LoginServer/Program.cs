// Stand-in for the login API, a server that can't be had here. Each POST carries the USB key's
// CaSite, Cert, SignData and PlainData as JSON; SignData must be the signature of PlainData's UTF-8
// bytes under Cert's public key (RSA, SHA-256, PKCS#1). 200 names the certificate's holder,
// 403 is a signature that doesn't verify, 400 a body that doesn't parse.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LoginServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer = "";
                try
                {
                    JObject body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String((string)body["Cert"]));
                    if (cert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes((string)body["PlainData"]),
                        Convert.FromBase64String((string)body["SignData"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        answer = new JObject { ["holder"] = cert.GetNameInfo(X509NameType.SimpleName, false) }.ToString();
                    }
                    else
                    {
                        context.Response.StatusCode = 403;
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
