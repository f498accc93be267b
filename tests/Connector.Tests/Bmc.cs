/*
 * Runs the node BMC script with an address and credentials, takes its first line of output as the
 * sign that it is up, and kills it on Dispose. patch changes a resource on a running instance, so
 * a test can shape what the connector reads later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using com.Eldeto.Log;

namespace Connector.Tests
{
    //-- the BMC stand-in (stubs/bmc) listening on port 443 of a loopback address
    public class Bmc : IDisposable
    {
        Process process;

        public Bmc(string ip, string user = "admin", string password = "secret")
        {
            process = Process.Start(new ProcessStartInfo("node", Path.Combine(MyLog.InstallPath, "bmc", "bmc.js") + " " + ip + " " + user + " " + password)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the script writes its first line, so the constructor returns only after
            // that point.
            process.StandardOutput.ReadLine();
        }

        //-- merges a JSON body into one of the stand-in's resources
        public static void patch(string ip, string oid, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + ip + oid);
            request.Method = "PATCH";
            // Always signs in as admin:secret, the constructor's default pair, so patch works only
            // on instances started with the default user and password.
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:secret")));
            // Accepts the certificate for this request alone and leaves ServicePointManager's
            // global callback unset.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            // GetResponse throws WebException on an error status, so a refused patch fails the
            // test; Close frees the connection.
            request.GetResponse().Close();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
