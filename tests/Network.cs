using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HideAndSeekMonster.Tests
{
    /// <summary>A second game over the loopback socket: a room member that raises raw events.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Session _session;

        public Peer(string name, int port) { _session = Session.Join("127.0.0.1", port, name); }

        public int ViewId => _session.LocalActor * PhotonNetwork.MAX_VIEW_IDS + 1;

        public void Raise(byte code, object data, ReceiverGroup to = ReceiverGroup.All) => _session.Raise(code, to, Wire.Pack(data));

        /// <summary>Sends an avatar's place and death as the game does (this peer's avatar unless another view id is given).</summary>
        public void Avatar(Vector3 position, bool dead = false, int viewId = 0) =>
            Raise(PlayerAvatar.SyncEventCode, new object[] { viewId == 0 ? ViewId : viewId, position, 0f, dead }, ReceiverGroup.Others);

        public void Dispose() => _session.Close();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>Another game: the example host in its own process, joined to the room and driven through its input.</summary>
    internal sealed class OtherGame : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private int _marks;

        public OtherGame(string name, int port)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" --name {name} --join 127.0.0.1:{port}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.CreateTempSubdirectory("hnsm-game").FullName,
            };
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            Until("loaded");
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Do(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>Lets this test's game run until the other game printed the text.</summary>
        public void Until(string text) => Host.Until(() => Output.Contains(text), text);

        /// <summary>What the other game's `screen` prints now.</summary>
        public string Screen()
        {
            string mark = "# " + ++_marks;
            Do("screen");
            Do("wait 0 " + mark);
            Until("> wait 0 " + mark);
            var output = Output;
            int end = output.LastIndexOf("> wait 0 " + mark);
            int start = output.LastIndexOf("> screen", end);
            return output.Substring(start, end - start);
        }

        /// <summary>Lets this test's game run until the other game's screen shows the text.</summary>
        public void UntilScreen(string text) => Host.Until(() => Screen().Contains(text), "the other game's screen: " + text);

        public void Dispose()
        {
            Do("quit");
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
    }
}
