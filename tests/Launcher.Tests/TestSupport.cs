/*
 * Shared fixtures for the launcher tests: a local HTTP server that serves bytes held in memory, a
 * signer that pins a fresh RSA key into Config so signed file lists verify, and a temp folder
 * deleted on dispose. TestServer answers requests from one background loop that reads a locked
 * dictionary, so tests can Put files while it serves. Signer's key is made and pinned before Sign
 * first runs, so any list signed here is checked against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Several tests share per-user state (the registry under Mono, State's snapshot file), so none
// run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaTra.Tests
{
    /// <summary>Serves byte arrays over http://127.0.0.1 on a free port; unknown paths get 404.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HashSet<string> _chunked = new HashSet<string>();
        public readonly string Url;

        public TestServer()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop ends when Dispose closes the listener and GetContextAsync throws.
            Task.Run(Serve);
        }

        /// <summary>Chunked answers carry no Content-Length, so only the bytes themselves tell the size.</summary>
        public string Put(string path, byte[] body, bool chunked = false)
        {
            lock (_files)
            {
                // Keys get a leading slash to match Request.Url.AbsolutePath, and putting the same
                // path again replaces the body.
                _files["/" + path] = body;
                if (chunked) _chunked.Add("/" + path);
            }
            return Url + path;
        }

        public string Put(string path, string text)
        {
            return Put(path, new UTF8Encoding(false).GetBytes(text));
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                byte[] body;
                bool chunked;
                lock (_files)
                {
                    // Unknown paths leave body null, which is answered with 404 below.
                    _files.TryGetValue(context.Request.Url.AbsolutePath, out body);
                    chunked = _chunked.Contains(context.Request.Url.AbsolutePath);
                }
                // Errors while answering, such as a client that hung up, are swallowed so the loop
                // keeps serving.
                try
                {
                    if (body == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        // Chunked mode sends no Content-Length, so the client can only count the
                        // bytes; the Net download tests rely on both modes.
                        if (chunked) context.Response.SendChunked = true;
                        else context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Signs file lists with a key made here, pinned in Config.SigningKeys' slot the way a
    /// server's key is; the shipped key stays in the code.
    /// </summary>
    internal static class Signer
    {
        private static readonly RSACryptoServiceProvider Key = Pin();

        /// <summary>
        /// The 2048-bit key is not persisted to the machine's key store. Its public half replaces
        /// slot 0 so lists signed here verify.
        /// </summary>
        private static RSACryptoServiceProvider Pin()
        {
            var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            Config.SigningKeys[0] = rsa.ToXmlString(false);
            return rsa;
        }

        public static string Sign(string text)
        {
            // The signature covers only the BOM-less UTF-8 bytes of text and is appended as a
            // final #sig= line. Editing any earlier byte, as the tampered-list test does, makes
            // verification fail.
            byte[] signature = Key.SignData(new UTF8Encoding(false).GetBytes(text), "SHA256");
            return text + "#sig=" + Convert.ToBase64String(signature) + "\n";
        }
    }

    /// <summary>A fresh folder under the temp path, removed with everything in it.</summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each instance its own folder under the temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drasatra-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Write(string relative, string text)
        {
            string full = System.IO.Path.Combine(Path, relative);
            // Creates the parent folders so a test can write a nested path such as
            // Data/Local/config.ini in one call.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public string Read(string relative)
        {
            return File.ReadAllText(System.IO.Path.Combine(Path, relative));
        }

        public bool Has(string relative)
        {
            return File.Exists(System.IO.Path.Combine(Path, relative));
        }

        public void Dispose()
        {
            // Errors are ignored so a leftover locked file does not fail the test during cleanup.
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
