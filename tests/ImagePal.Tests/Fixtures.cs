/*
 * Shared test support. AppState puts the settings, CfgSettings and AppParam statics back before a
 * test and hands out fresh temp folders under one root, which is removed when the app domain
 * unloads. TestServer answers HTTP requests from a fixed map of paths on a loopback port. It takes
 * one connection at a time on a background thread: it reads and records the request head, then
 * replies with the file or a 404 and closes the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace ImagePal.Tests
{
    /// <summary>Puts the settings and AppParam's statics back to their start values between tests.</summary>
    internal static class AppState
    {
        public static void Reset()
        {
            // Reload drops values set by earlier tests and reads the stored ones again.
            Settings.Default.Reload();
            // load every value now: on a value not loaded yet Mono reloads them all (over values CfgSettings
            // put in), where .NET only adds the missing ones
            Settings.Default.Silent.ToString();
            // A new CfgSettings replaces the shared one, so no custom config file from an earlier
            // test stays in effect.
            CfgSettings.Default = new CfgSettings();
            // Every public static AppParam property that has a setter, public or not, goes back to
            // its type's default: 0 or false for value types, null for the rest.
            foreach (var p in typeof(AppParam).GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                if (p.GetSetMethod(true) != null)
                    p.SetValue(null, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null);
            }
        }

        /// <summary>
        /// One root per run, named with a GUID so that separate runs never share folders.
        /// </summary>
        private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "imagepal-tests-" + Guid.NewGuid().ToString("N"));

        static AppState()
        {
            // An IOException while deleting, such as from a file still open, is ignored; other
            // exceptions are not caught.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(TempRoot, true); } catch (IOException) { } };
        }

        public static string TempDir()
        {
            // Each call gives a new empty folder, so tests that write the same file name don't
            // collide.
            string dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// A plain HTTP/1.1 server on 127.0.0.1 (any free port) that serves a map of paths and records each request's
    /// request line and headers. It also answers proxied requests (absolute url in the request line).
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back from LocalEndpoint once
        /// the listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, byte[]> _files;
        public readonly ConcurrentQueue<string[]> Requests = new ConcurrentQueue<string[]>();

        public TestServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            _listener.Start();
            // A background thread does not keep the process alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var lines = new List<string>();
                        string line;
                        // Header lines are read up to the blank line that ends the head; any
                        // request body is not read.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            lines.Add(line);
                        // A connection that closes before sending anything is skipped and not
                        // recorded.
                        if (lines.Count == 0)
                            continue;
                        Requests.Enqueue(lines.ToArray());

                        string target = lines[0].Split(' ')[1];
                        string path = target.StartsWith("/") ? target.Split('?')[0] : new Uri(target).AbsolutePath;
                        byte[] body;
                        bool found = _files.TryGetValue(path, out body);
                        // A 404 still carries a short body, and Content-Length is set to its
                        // length.
                        body = body ?? Encoding.ASCII.GetBytes("not found");
                        byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                            found ? "200 OK" : "404 Not Found", body.Length));
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the serve loop through
            // its catch.
            _listener.Stop();
        }
    }
}
